/*
 * Hooks selected vanilla monster AIs into the Blacksite handling in BlacksiteVanillaMonsters
 * through Harmony patches. Two transpilers cut into game methods. One gives the DoAIInterval and
 * Update of capability rows marked LeasedMotor an early return while the monster is owned or
 * capturing. The other feeds soldier observers into SpringManAI's stoppingMovement check. Prefixes
 * and postfixes forward beats, collisions, web contact, hit RPCs and the slime ray, and skip
 * native collision, hurt and pose code while a capture runs. Each transpiler throws when its IL
 * pattern is not found, so a changed game method fails the patch instead of being passed over.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    [HarmonyPatch]
    internal static class BlacksiteVanillaStrategyPatches
    {
        /// <summary>
        /// Yields DoAIInterval for every row with LeasedMotor set, and Update for those types
        /// except the six listed; of those six, ButlerEnemyAI and SpringManAI only get the
        /// AfterUpdate postfix below on Update.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            BlacksiteMonsterCapability[] rows = BlacksiteMonsterCapabilities.Rows;
            for (int index = 0; index < rows.Length; index++)
            {
                BlacksiteMonsterCapability row = rows[index];
                if (!row.LeasedMotor) continue;
                Type type = row.Type;
                yield return AccessTools.Method(type, "DoAIInterval");
                if (type != typeof(ButlerEnemyAI) && type != typeof(ClaySurgeonAI) &&
                    type != typeof(SpringManAI) && type != typeof(JesterAI) &&
                    type != typeof(CadaverBloomAI) && type != typeof(MaskedPlayerEnemy)) yield return AccessTools.Method(type, "Update");
            }
        }
        /// <summary>
        /// Rewrites the target so that, at one boundary instruction, it runs "if (gate(this))
        /// return;" and otherwise carries on unchanged. The gate is IsCapturing for MouthDogAI and
        /// for CentipedeAI.Update, and OwnsStrategy for every other target.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            Type type = __originalMethod.DeclaringType;
            bool update = __originalMethod.Name == "Update";
            // For these four types the gate sits right before the first read of
            // currentBehaviourStateIndex that feeds a local or a switch, so code before that state
            // dispatch still runs.
            bool bodySwitch = type == typeof(SandSpiderAI) || type == typeof(ForestGiantAI) || type == typeof(CrawlerAI) || type == typeof(NutcrackerEnemyAI);
            bool sharedUpdate = type == typeof(MouthDogAI) || (type == typeof(CentipedeAI) && update);
            MethodInfo gate = AccessTools.Method(typeof(BlacksiteVanillaMonsters), sharedUpdate ? nameof(BlacksiteVanillaMonsters.IsCapturing) : nameof(BlacksiteVanillaMonsters.OwnsStrategy));
            MethodInfo baseMethod = AccessTools.Method(typeof(EnemyAI), __originalMethod.Name);
            FieldInfo stateField = AccessTools.Field(typeof(EnemyAI), "currentBehaviourStateIndex");
            int boundary = -1;
            // FlowermanAI.DoAIInterval is gated from its first instruction, so the inserted branch
            // calls EnemyAI.DoAIInterval itself before returning; without that the base interval
            // work would be skipped along with the override.
            bool explicitBase = type == typeof(FlowermanAI) && !update;
            if (explicitBase) boundary = 0;
            else for (int index = 0; index < code.Count; index++)
            {
                if (bodySwitch && index + 2 < code.Count && code[index].opcode == OpCodes.Ldarg_0 &&
                    code[index + 1].LoadsField(stateField) && (code[index + 2].IsStloc() || code[index + 2].opcode == OpCodes.Switch)) { boundary = index; break; }
                // Other targets are gated just after their call to the same-named EnemyAI method,
                // e.g. after base.Update(), so the base work still runs. A base call that is the
                // last instruction gives boundary == Count and is rejected below.
                if (!bodySwitch && code[index].Calls(baseMethod)) { boundary = index + 1; break; }
            }
            if (boundary < 0 || boundary >= code.Count) throw new InvalidOperationException("Blacksite native strategy boundary missing: " + type.Name + "." + __originalMethod.Name);
            Label normal = generator.DefineLabel();
            for (int index = 0; index < code.Count; index++)
            {
                if (index == boundary)
                {
                    // Labels on the boundary instruction move to the new ldarg.0, so any branch
                    // that jumped to the boundary now passes through the gate too; the boundary
                    // instruction then takes the "normal" label as the gate's false target.
                    CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
                    self.labels.AddRange(code[index].labels);
                    code[index].labels.Clear();
                    yield return self;
                    yield return new CodeInstruction(OpCodes.Call, gate);
                    yield return new CodeInstruction(OpCodes.Brfalse, normal);
                    if (explicitBase) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, baseMethod); }
                    yield return new CodeInstruction(OpCodes.Ret);
                    code[index].labels.Add(normal);
                }
                yield return code[index];
            }
        }
    }
    [HarmonyPatch]
    internal static class BlacksiteVanillaUpdatePatches
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(SandSpiderAI), typeof(ForestGiantAI), typeof(FlowermanAI), typeof(ButlerEnemyAI), typeof(CentipedeAI), typeof(SpringManAI), typeof(NutcrackerEnemyAI) }) yield return AccessTools.Method(type, "Update");
        }
        /// <summary>
        /// This runs even when the gate above returned early, because Harmony routes every return
        /// of a patched method through its postfixes.
        /// </summary>
        private static void Postfix(EnemyAI __instance) { BlacksiteVanillaMonsters.AfterUpdate(__instance); }
    }
    [HarmonyPatch(typeof(SpringManAI), "Update")]
    internal static class BlacksiteCoilObservationPatch
    {
        /// <summary>
        /// Finds the first "ldloc X; ldarg.0; ldfld stoppingMovement; conditional branch" in
        /// SpringManAI.Update. Just before it, it inserts "X = AddSoldierObservers(X, this)", so
        /// the branch tests the combined value.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo stopping = AccessTools.Field(typeof(SpringManAI), "stoppingMovement");
            MethodInfo combine = AccessTools.Method(typeof(BlacksiteVanillaMonsters), nameof(BlacksiteVanillaMonsters.AddSoldierObservers));
            bool patched = false;
            for (int index = 0; index < code.Count; index++)
            {
                if (!patched && index + 3 < code.Count && code[index].IsLdloc() && code[index + 1].opcode == OpCodes.Ldarg_0 &&
                    code[index + 2].LoadsField(stopping) && code[index + 3].opcode.FlowControl == FlowControl.Cond_Branch)
                {
                    patched = true;
                    // The copy carries the original's labels; they are reset and moved off the
                    // original so that jumps into the pattern land on the inserted code first.
                    CodeInstruction load = new CodeInstruction(code[index]);
                    load.labels.Clear();
                    load.labels.AddRange(code[index].labels);
                    code[index].labels.Clear();
                    yield return load;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, combine);
                    yield return StoreLocal(code[index]);
                }
                yield return code[index];
            }
            // With no match the transpiler throws, so Harmony reports a failed patch instead of
            // leaving Update untouched.
            if (!patched) throw new InvalidOperationException("Blacksite Coil-Head observer boundary missing.");
        }
        /// <summary>
        /// Mirrors the load's local slot: ldloc.0 to ldloc.3 map to stloc.0 to stloc.3, ldloc.s
        /// maps to stloc.s with the same operand, and anything else maps to the long stloc form.
        /// </summary>
        private static CodeInstruction StoreLocal(CodeInstruction load)
        {
            if (load.opcode == OpCodes.Ldloc_0) return new CodeInstruction(OpCodes.Stloc_0);
            if (load.opcode == OpCodes.Ldloc_1) return new CodeInstruction(OpCodes.Stloc_1);
            if (load.opcode == OpCodes.Ldloc_2) return new CodeInstruction(OpCodes.Stloc_2);
            if (load.opcode == OpCodes.Ldloc_3) return new CodeInstruction(OpCodes.Stloc_3);
            return new CodeInstruction(load.opcode == OpCodes.Ldloc_S ? OpCodes.Stloc_S : OpCodes.Stloc, load.operand);
        }
    }
    [HarmonyPatch(typeof(ClaySurgeonAI), "DanceBeat")]
    internal static class BlacksiteBarberBeatPatch
    {
        private static void Postfix(ClaySurgeonAI __instance) { BlacksiteVanillaMonsters.BarberBeat(__instance); }
    }
    [HarmonyPatch(typeof(JesterAI), "DoAIInterval")]
    internal static class BlacksiteJesterCrankPatch
    {
        private static void Postfix(JesterAI __instance) { BlacksiteVanillaMonsters.JesterInterval(__instance); }
    }
    [HarmonyPatch]
    internal static class BlacksiteCapturedPlayerCollisionPatches
    {
        /// <summary>
        /// Only rows with Attaches get OnCollideWithPlayer patched; the prefix returns false, which
        /// skips the native collision, while the monster is capturing.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            BlacksiteMonsterCapability[] rows = BlacksiteMonsterCapabilities.Rows;
            for (int index = 0; index < rows.Length; index++) if (rows[index].Attaches) yield return AccessTools.Method(rows[index].Type, "OnCollideWithPlayer");
        }
        private static bool Prefix(EnemyAI __instance) { return !BlacksiteVanillaMonsters.IsCapturing(__instance); }
    }
    [HarmonyPatch]
    internal static class BlacksiteNativePlayerCapturePatches
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ForestGiantAI), nameof(ForestGiantAI.GrabPlayerServerRpc));
            yield return AccessTools.Method(typeof(CentipedeAI), nameof(CentipedeAI.ClingToPlayerServerRpc));
        }
        /// <summary>
        /// Before the ForestGiantAI grab or CentipedeAI cling server RPC, an authority ends any
        /// running capture with true. The prefix returns void, so the native RPC always runs
        /// afterwards.
        /// </summary>
        private static void Prefix(EnemyAI __instance) { if (BlacksiteVanillaMonsters.Authority() && BlacksiteVanillaMonsters.IsCapturing(__instance)) BlacksiteVanillaMonsters.EndCapture(__instance, true); }
    }
    [HarmonyPatch(typeof(MouthDogAI), "OnCollideWithEnemy")]
    internal static class BlacksiteDogCollisionPatch
    {
        private static bool Prefix(MouthDogAI __instance, Collider other, EnemyAI collidedEnemy)
        {
            // A soldier matches either as the enemy passed in or as a BlacksiteSoldierAI on a
            // parent of the collider. On a match the contact goes to Contact and the dog's own
            // enemy collision is skipped.
            BlacksiteSoldierAI soldier = collidedEnemy as BlacksiteSoldierAI ?? other?.GetComponentInParent<BlacksiteSoldierAI>();
            if (soldier == null) return true;
            BlacksiteVanillaMonsters.Contact(__instance, soldier);
            return false;
        }
    }
    [HarmonyPatch(typeof(CentipedeAI), "ReactBehaviourToBeingHurt")]
    internal static class BlacksiteFleaRescuePatch
    {
        private static bool Prefix(CentipedeAI __instance)
        {
            // While capturing, damage ends the capture, passing whether this machine has
            // authority, instead of running CentipedeAI's own hurt reaction.
            if (!BlacksiteVanillaMonsters.IsCapturing(__instance)) return true;
            BlacksiteVanillaMonsters.EndCapture(__instance, BlacksiteVanillaMonsters.Authority());
            return false;
        }
    }
    [HarmonyPatch(typeof(CentipedeAI), "LateUpdate")]
    internal static class BlacksiteFleaPosePatch
    {
        /// <summary>
        /// CentipedeAI.LateUpdate is skipped entirely for the length of a capture.
        /// </summary>
        private static bool Prefix(CentipedeAI __instance) { return !BlacksiteVanillaMonsters.IsCapturing(__instance); }
    }
    [HarmonyPatch(typeof(SandSpiderWebTrap), "OnTriggerStay")]
    internal static class BlacksiteSpiderWebPatch
    {
        private static void Postfix(SandSpiderWebTrap __instance, Collider other) { BlacksiteVanillaMonsters.WebContact(__instance, other); }
    }
    [HarmonyPatch]
    internal static class BlacksiteVanillaHitClockPatches
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SandSpiderAI), "HitPlayerClientRpc");
            yield return AccessTools.Method(typeof(ButlerEnemyAI), "StabPlayerClientRpc");
            yield return AccessTools.Method(typeof(CrawlerAI), "HitPlayerClientRpc");
        }
        /// <summary>
        /// After each listed hit RPC, the timeSinceHittingPlayer field on the instance is reset to
        /// 0 by name through Write.
        /// </summary>
        private static void Postfix(EnemyAI __instance) { BlacksiteVanillaMonsters.Write(__instance, "timeSinceHittingPlayer", 0f); }
    }
    [HarmonyPatch(typeof(BlobAI), "RaycastCollisionWithPlayers")]
    internal static class BlacksiteSlimeRayPatch
    {
        /// <summary>
        /// The ___slimeRay parameter is Harmony's injection of BlobAI's private slimeRay field; it
        /// is handed over with maxDistance before the native raycast runs.
        /// </summary>
        private static void Prefix(BlobAI __instance, float maxDistance, Ray ___slimeRay) { BlacksiteVanillaMonsters.SlimeRay(__instance, ___slimeRay, maxDistance); }
    }
}
