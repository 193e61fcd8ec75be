/*
 * Sets up the Bundy enemy at plugin load. It stores the logger and config, then applies Harmony
 * patches one class at a time so that a single binding failure is only logged. It then loads the
 * asset bundle and turns the chainsaw prefab into a registered, network-spawnable enemy. Prefab
 * preparation runs in a fixed order: network hash, EnemyAI field wiring, behaviour states, scan
 * node and collision come first, then the rig, facial, hand IK, prop spin, rumble and blade hitbox
 * components, and only then the EnemyType, terminal entry and LethalLib registration. Each Ensure
 * step reuses a component already on the prefab or adds one, then overwrites its settings, and
 * static fields share the logger, config, bundle and EnemyType with the rest of the mod.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Lifecycle;
using TelviVia.Escalations.Bundy;
using TelviVia.Escalations.Bundy.AI;
using TelviVia.Experience.Scan;

namespace TelviVia.Bootstrap
{
    /// <summary>
    /// Every member is static, so the state here lasts for the whole process and holds whatever the
    /// last Initialize call left.
    /// </summary>
    public static class BundyPlugin
    {
        /// <summary>
        /// Set first in Initialize; every logging helper below dereferences it, so none of them may
        /// run before that assignment.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null if the BundyConfig constructor throws; readers below use null-conditional
        /// access and fall back, so DebugLogsEnabled reads false and the skin guard's hip pinning
        /// defaults to true.
        /// </summary>
        internal static BundyConfig ModConfig;
        /// <summary>
        /// Assigned only after BundyAssetSet.Load succeeds; it stays null when loading fails and
        /// Initialize returns early.
        /// </summary>
        internal static AssetBundle ModAssets;
        /// <summary>
        /// Created by RegisterChainsaw and also written onto the prefab's BundyAIChainsaw, so the
        /// AI and the registration share one instance.
        /// </summary>
        internal static EnemyType ChainsawEnemyType;
        /// <summary>
        /// Used both as the scan node header and as the terminal node's creature name, which keeps
        /// the two in step.
        /// </summary>
        private const string StrangerScanHeader = "The Stranger";
        private const string StrangerScanSubText = "";
        /// <summary>
        /// True only when the config exists, the entry exists and its value is true; a null
        /// anywhere along that chain reads as false.
        /// </summary>
        internal static bool DebugLogsEnabled =>
            ModConfig?.DebugLogs?.Value == true;

        /// <summary>
        /// Carries the informational wiring summaries only; warnings about skipped steps go
        /// straight to Log.LogWarning and are not filtered by this gate.
        /// </summary>
        private static void LogWireUpReceipt(string message)
        {
            // Wire-up receipts go through the Core log category so they can be
            // filtered independently of other Bundy logs.
            if (BundyLogGate.Allows(BundyLogCategory.Core, 1))
            {
                Log.LogInfo(message);
            }
        }

        /// <summary>
        /// The step order matters: the catalogs and the chainsaw prefab need the loaded bundle, and
        /// the door tick and the round-clear patches are set up only after it. Any exception inside
        /// the try stops the remaining steps and is logged as an error instead of being thrown, so
        /// the plugin keeps loading with whatever was already set up.
        /// </summary>
        internal static void Initialize(
            ConfigFile config,
            ManualLogSource logger,
            GameObject hostGameObject,
            Harmony harmony)
        {
            // Assigned before anything else so that TryPatch and the other helpers can log their
            // failures.
            Log = logger;
            // The same logger is also handed to ModuleLog for use by other Bundy code.
            ModuleLog.Bundy = logger;
            // Registered outside the try, so this backstop tick stays in place even if config
            // creation, patching or asset loading fails later.
            ModuleTickRegistry.RegisterTick(
                "com.zenririx.company",
                500,
                "BundyForcedCriticalFinisherBackstop",
                BundyAIBase.TickForcedCriticalFinisherBackstop);
            try
            {
                // Built before any patch is applied, because the debug flag and several prefab
                // settings read from it.
                ModConfig = new BundyConfig(config);
                // Suppressed finisher collider pairs are cleared at round boundaries.
                TryPatch(harmony, typeof(BundyFinisherRoundLifecyclePatches),
                    "[Bundy] Finisher round-lifecycle patch failed to apply; suppressed collider pairs will not be cleared at a round boundary.");
                TryPatch(harmony, typeof(BundyTeleporterRevealPatch),
                    "[Bundy] Teleporter reveal patch failed to apply; the ship teleporter will stay a silent escape from the Stranger hunt.");
                TryPatch(harmony, typeof(BundySpikeTrapPatch),
                    "[Bundy] Spike trap patch failed to apply; a spike roof trap slam will instakill Bundy into a frozen corpse instead of knocking him down.");
                // Fail-safe like every other patch: if Harmony cannot bind it
                // the mod still loads.
                TryPatch(harmony, typeof(BundyDamageBloodPatch),
                    "[Bundy] Damage-blood patch failed to apply; hits will still deal damage but will not mark Bundy's body.");
                // World-noise listeners. Each is independently fail-safe: if one
                // fails, that one event just stays silent to him while the mod
                // still loads.
                TryPatchWorldNoiseHook(harmony, typeof(BundyBreakerNoisePatch), "breaker levers");
                TryPatchWorldNoiseHook(harmony, typeof(BundyBigDoorNoisePatch), "big doors");
                TryPatchWorldNoiseHook(harmony, typeof(BundyShipHornNoisePatch), "ship horn");
                TryPatchWorldNoiseHook(harmony, typeof(BundyTurretNoisePatch), "turret fire");
                TryPatchWorldNoiseHook(harmony, typeof(BundyTerminalNoisePatch), "terminal");
                TryPatchWorldNoiseHook(harmony, typeof(BundyScanPingNoisePatch), "scan ping");
                TryPatchWorldNoiseHook(harmony, typeof(BundyWalkieNoisePatch), "walkie");
                // The three victim-interaction calls run before the asset check, so they happen
                // even when the bundle fails to load.
                BundyVictimInteractionsBridge.TryInitialize();
                BundyVictimInteractionsBridge.TryRegisterVictimPack();
                BundyVictimInteractionsBridge.TryPreloadVictimInteractions();
                // On a failed load the method stops here. No catalogs are registered, no chainsaw
                // enemy is created, no door tick is added, no round-clear patches are applied for
                // chop marks or door leaves, and the loaded message is not logged.
                if (!BundyAssetSet.Load())
                {
                    return;
                }
                ModAssets = BundyAssetSet.MainBundle;
                // Both catalogs receive the main bundle that was just stored, so they must come
                // after ModAssets is set.
                BundyPairedActionCatalog.Register(ModAssets);
                BundyAudioCatalog.Register(ModAssets);
                // Runs after the catalogs and before BundySawFxAssets.Load; an exception while
                // preparing the prefab lands in the catch below and skips everything after it.
                RegisterChainsaw(BundyAssetSet.ChainsawPrefab);
                BundySawFxAssets.Load();
                TryPatch(harmony, typeof(BundySawChopMarkRoundPatches),
                    "[Bundy] Chop mark round-clear patch failed to apply; saw chop marks will fade out on their own but will not be cleared at a round boundary.");

                // Uses the same tick registry as the backstop above, but is added only once the
                // prefab has been registered.
                ModuleTickRegistry.RegisterTick(
                    "com.zenririx.company",
                    500,
                    nameof(BundyDoorBreakaway),
                    BundyDoorBreakaway.Tick);
                TryPatch(harmony, typeof(BundyDoorBreakawayRoundPatches),
                    "[Bundy] Door leaf copy round-clear patch failed to apply; kicked-off door leaves will not be cleared at a round boundary.");
                Log.LogInfo("ZENRIRIX Bundy v0.1.0 scaffold loaded.");
            }
            catch (Exception ex)
            {
                // Interpolating the exception writes its full ToString, stack trace included,
                // unlike TryPatch, which logs only the message.
                Log.LogError($"[ZENRIRIX Bundy] Initialization failed: {ex}");
            }
        }

        // A binding failure of a world-noise hook is non-fatal: that one event
        // stays silent to him rather than the mod failing to load.
        private static void TryPatchWorldNoiseHook(Harmony harmony, Type patchType, string what)
        {
            // Wraps TryPatch with a message that names the event, so each noise hook fails and
            // logs on its own.
            TryPatch(harmony, patchType,
                $"[Bundy] World-noise hook for {what} failed to apply; that event will not reach his perception.");
        }

        /// <summary>
        /// PatchAll(Type) binds only the patches declared on that one type. A failure here
        /// therefore leaves classes that were already applied in place and lets the caller go on to
        /// the next one; only the exception message is logged.
        /// </summary>
        private static void TryPatch(
            Harmony harmony,
            Type patchType,
            string failure)
        {
            try
            {
                harmony.PatchAll(patchType);
            }
            catch (Exception ex)
            {
                Log.LogWarning($"{failure} {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the generic prefab preparation first, then the chainsaw-specific components. The
        /// EnemyType is created only after the prefab is fully wired, then set on the AI component
        /// and registered together with a terminal entry under the keyword "stranger".
        /// </summary>
        private static void RegisterChainsaw(GameObject prefab)
        {
            // "The Stranger" is a fixed 12-character codename, always visible.
            PreparePrefab<BundyAIChainsaw>(prefab,
                StrangerScanHeader,
                StrangerScanSubText,
                "BundyChainsaw");
            // Each Ensure step below logs and returns on its own when a child it needs is absent,
            // so one missing part doesn't stop the others.
            EnsureChainsawAccuRigSkinGuard(prefab);
            EnsureChainsawFacialController(prefab);
            EnsureChainsawHandIK(prefab);
            EnsureChainsawPropSpin(prefab);
            EnsureChainsawRumble(prefab);
            EnsureChainsawBladeHitbox(prefab);
            ChainsawEnemyType = CreateEnemyType(prefab, "BundyChainsaw");
            // Points the AI at the same EnemyType object that is passed to RegisterEnemy.
            prefab.GetComponent<BundyAIChainsaw>().enemyType = ChainsawEnemyType;
            var node = CreateTerminalNode(StrangerScanHeader,
                "The Stranger\n\nDanger level: Unknown\n\nA masked figure with a chainsaw who hunts crews on contract moons. Do not let him corner you.\n\n");
            var keyword = CreateTerminalKeyword("stranger", node);
            // Passed a spawn weight of zero; the weight and the label both appear in the
            // registration log.
            RegisterEnemy(ChainsawEnemyType, spawnWeight: 0,
                node, keyword, "Bundy Chainsaw");
        }

        /// <summary>
        /// Shared preparation for any BundyAIBase prefab. The hash is assigned first and the
        /// component dump runs last, so the debug dump lists the colliders, scan node and other
        /// components added by the steps in between.
        /// </summary>
        private static void PreparePrefab<TAI>(
            GameObject prefab,
            string scanHeader,
            string scanSubText,
            string hashKey) where TAI : BundyAIBase
        {
            AssignUniqueNetworkHash(prefab, hashKey);
            var ai = prefab.GetComponent<TAI>();
            WireEnemyAIFields(prefab, ai);
            // Overwrites any states stored on the prefab, so the AI starts from element 0 of the
            // set that CreateSafeBehaviourStates returns.
            EnsureBehaviourStates(ai);
            EnsureScanNode(prefab, scanHeader, scanSubText);
            EnsureEnemyCollision(prefab, ai);
            DumpPrefabComponents(prefab);
        }

        /// <summary>
        /// Diagnostics only, and only when debug logs are on; any exception is logged as a warning,
        /// so a dump problem never interrupts prefab preparation.
        /// </summary>
        private static void DumpPrefabComponents(GameObject prefab)
        {
            if (!DebugLogsEnabled)
            {
                return;
            }
            try
            {
                DumpComponents("root:" + prefab.name, prefab);
                var animator = prefab.GetComponent<Animator>()
                    ?? prefab.GetComponentInChildren<Animator>(true);
                // When the Animator sits on the root, the root dump already lists it, so the
                // visual object is dumped separately only when it is a different object.
                if (animator != null && !ReferenceEquals(animator.gameObject, prefab))
                {
                    DumpComponents("visual:" + animator.gameObject.name, animator.gameObject);
                }
                else if (animator == null)
                {
                    Log.LogWarning($"BundyComponentDump prefab '{prefab.name}' has NO Animator (no Visual to dump).");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"BundyComponentDump exception for '{prefab?.name}': {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes one line holding the label, whether the object is active, and the type names of
        /// its components in order, joined by commas; a null entry prints as
        /// "&lt;missing-script&gt;". Example: "BundyComponentDump [root:Prefab] activeSelf=True:
        /// Transform, Animator".
        /// </summary>
        private static void DumpComponents(string label, GameObject go)
        {
            var sb = new StringBuilder();
            sb.Append($"BundyComponentDump [{label}] activeSelf={go.activeSelf}: ");
            var comps = go.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(comps[i] != null ? comps[i].GetType().Name : "<missing-script>");
            }
            Log.LogWarning(sb.ToString());
        }

        /// <summary>
        /// Installs the new states, resets both indices to 0 and sets currentBehaviourState to
        /// element 0, so the index and the state object agree. The returned array must have at
        /// least one entry.
        /// </summary>
        private static void EnsureBehaviourStates(BundyAIBase ai)
        {
            ai.enemyBehaviourStates = BundyAIBase.CreateSafeBehaviourStates();
            ai.currentBehaviourStateIndex = 0;
            ai.previousBehaviourStateIndex = 0;
            ai.currentBehaviourState = ai.enemyBehaviourStates[0];
        }

        /// <summary>
        /// Missing animator, agent or audio sources only log a warning and leave that field as it
        /// was. The eye is the one reference that is always set, because a missing EyeTransform
        /// gets created.
        /// </summary>
        private static void WireEnemyAIFields(
            GameObject prefab,
            EnemyAI ai)
        {
            // Checks the root first, then children including inactive ones, so an Animator on a
            // disabled visual is still found.
            var animator = prefab.GetComponent<Animator>() ?? prefab.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                ai.creatureAnimator = animator;
                // Animation events on the animator object are forwarded to the AI.
                if (ai is BundyAIBase bundyAI)
                {
                    EnsureAnimationEventForwarder(animator, bundyAI);
                }
            }
            else
            {
                Log.LogWarning($"[Bundy] Prefab '{prefab.name}' has no Animator.");
            }
            var agent = prefab.GetComponent<NavMeshAgent>() ?? prefab.GetComponentInChildren<NavMeshAgent>(true);
            if (agent != null)
            {
                ai.agent = agent;
            }
            else
            {
                Log.LogWarning($"[Bundy] Prefab '{prefab.name}' has no NavMeshAgent.");
            }
            var creatureSfx = FindAudioSource(prefab, "CreatureSFX");
            if (creatureSfx != null)
            {
                ai.creatureSFX = creatureSfx;
            }
            else
            {
                Log.LogWarning($"[Bundy] Prefab '{prefab.name}' has no CreatureSFX AudioSource.");
            }
            // The "Footsteps" child is used only when no "CreatureVoice" child carrying an
            // AudioSource is found.
            var creatureVoice = FindAudioSource(prefab, "CreatureVoice")
                ?? FindAudioSource(prefab, "Footsteps");
            if (creatureVoice != null)
            {
                ai.creatureVoice = creatureVoice;
            }
            else
            {
                Log.LogWarning($"[Bundy] Prefab '{prefab.name}' has no CreatureVoice/Footsteps AudioSource.");
            }
            var eye = prefab.transform.Find("EyeTransform");
            if (eye == null)
            {
                var created = new GameObject("EyeTransform");
                created.transform.SetParent(prefab.transform, false);
                // Placed 1.6 units up and 0.15 forward in the prefab's local space.
                created.transform.localPosition = new Vector3(0f, 1.6f, 0.15f);
                eye = created.transform;
                Log.LogWarning($"[Bundy] Created missing EyeTransform on prefab '{prefab.name}'.");
            }
            ai.eye = eye;
        }

        /// <summary>
        /// Puts the root on the Enemies layer with an Enemy tag and a solid capsule, and gives a
        /// "Collision" child a larger trigger capsule whose EnemyAICollisionDetect points back at
        /// the AI. Existing colliders and detectors are reused, but their settings are always
        /// overwritten.
        /// </summary>
        private static void EnsureEnemyCollision(
            GameObject prefab,
            EnemyAI ai)
        {
            // Layer looked up by name, not by number.
            int enemiesLayer = LayerMask.NameToLayer("Enemies");
            if (enemiesLayer >= 0)
            {
                prefab.layer = enemiesLayer;
            }
            else
            {
                Log.LogWarning("[Bundy] Layer 'Enemies' was not found; leaving root collision layer unchanged.");
            }

            TrySetTag(prefab, "Enemy");

            var capsule = prefab.GetComponent<CapsuleCollider>();
            if (capsule == null)
            {
                capsule = prefab.AddComponent<CapsuleCollider>();
            }
            // Solid body capsule: centre y 1 and total height 2 span local y 0 to 2, with radius
            // 0.38.
            capsule.isTrigger = false;
            capsule.direction = 1; // Y axis (Unity's "Y-Axis")
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.radius = 0.38f;
            capsule.height = 2f;

            var collision = prefab.transform.Find("Collision");
            if (collision == null)
            {
                var created = new GameObject("Collision");
                created.transform.SetParent(prefab.transform, false);
                collision = created.transform;
                Log.LogWarning($"[Bundy] Created missing EnemyAICollisionDetect hitbox on prefab '{prefab.name}'.");
            }
            // The child gets the layer only if the layer was found, and it is tagged the same as
            // the root.
            if (enemiesLayer >= 0) collision.gameObject.layer = enemiesLayer;
            TrySetTag(collision.gameObject, "Enemy");

            var hitbox = collision.GetComponent<CapsuleCollider>();
            if (hitbox == null)
            {
                hitbox = collision.gameObject.AddComponent<CapsuleCollider>();
            }
            // Trigger hitbox: centre y 1.05 with height 2.15 spans about y -0.025 to 2.125. Its
            // radius of 0.72 is nearly twice the body's 0.38, so hits register a little outside
            // the solid collider.
            hitbox.isTrigger = true;
            hitbox.direction = 1;
            hitbox.center = new Vector3(0f, 1.05f, 0f);
            hitbox.radius = 0.72f;
            hitbox.height = 2.15f;

            var detect = collision.GetComponent<EnemyAICollisionDetect>();
            if (detect == null)
            {
                detect = collision.gameObject.AddComponent<EnemyAICollisionDetect>();
            }
            // Routes hits on the trigger to the AI. Hitting is always allowed, other enemies are
            // ignored, and collisions are not limited to grounded moments.
            detect.mainScript = ai;
            detect.alwaysAllowHitting = true;
            detect.canCollideWithEnemies = false;
            detect.onlyCollideWhenGrounded = false;
        }

        /// <summary>
        /// Unity throws UnityException when a tag isn't defined in the project; this turns that
        /// into a warning and leaves the previous tag.
        /// </summary>
        private static void TrySetTag(GameObject gameObject, string tag)
        {
            try
            {
                gameObject.tag = tag;
            }
            catch (UnityException)
            {
                Log.LogWarning($"[Bundy] Tag '{tag}' was not found; leaving '{gameObject.name}' tag unchanged.");
            }
        }

        /// <summary>
        /// The ai argument serves only as a null check. The forwarder is added once to the
        /// Animator's object, and an existing one is left untouched.
        /// </summary>
        private static void EnsureAnimationEventForwarder(Animator animator, BundyAIBase ai)
        {
            if (animator == null || ai == null)
            {
                return;
            }

            if (animator.GetComponent<BundyAnimationEventForwarder>() == null)
            {
                animator.gameObject.AddComponent<BundyAnimationEventForwarder>();
                Log.LogInfo($"[Bundy] Added AnimationEvent forwarder to '{animator.gameObject.name}'.");
            }
        }

        /// <summary>
        /// Needs both an Animator and the hand IK target; the saw prop is optional and may be
        /// assigned as null. The target is moved to the grip anchor before the component is
        /// configured.
        /// </summary>
        private static void EnsureChainsawHandIK(GameObject prefab)
        {
            var animator = prefab.GetComponent<Animator>() ?? prefab.GetComponentInChildren<Animator>(true);
            var target = FindChildRecursive(prefab.transform, "BundyChainsaw_RightHandIKTarget");
            var prop = FindChildRecursive(prefab.transform, "BundyProp_Chainsaw");
            if (animator == null || target == null)
            {
                Log.LogWarning($"[Bundy] Chainsaw hand IK skipped for '{prefab.name}': animator={(animator != null ? animator.name : "<missing>")}, target={(target != null ? target.name : "<missing>")}.");
                return;
            }
            RepairChainsawHandIKTarget(prefab, target);

            // The IK component lives on the Animator's object, not on the prefab root.
            var hand = animator.GetComponent<BundyChainsawHandIK>();
            bool existed = hand != null;
            if (hand == null)
            {
                hand = animator.gameObject.AddComponent<BundyChainsawHandIK>();
            }
            hand.animator = animator;
            hand.rightHandTarget = target;
            hand.chainsawProp = prop;

            // The generic grip applies only to a non-humanoid rig carrying the
            // canonical Armature arm chain.
            bool rigHasAvatar = animator.avatar != null && animator.avatar.isHuman;
            // Canonical means the avatar is absent or not humanoid, and an Armature under the
            // animator holds upperarm_r, lowerarm_r and hand_r somewhere below it. A humanoid
            // avatar makes this false whatever bones exist.
            bool canonicalArmatureChain = !rigHasAvatar &&
                FindChildRecursive(animator.transform, "Armature") is Transform retainedArmature &&
                FindChildRecursive(retainedArmature, "upperarm_r") != null &&
                FindChildRecursive(retainedArmature, "lowerarm_r") != null &&
                FindChildRecursive(retainedArmature, "hand_r") != null;
            // The config switch turns off only the target override and the two-bone grip; the
            // weight choices below still follow canonicalArmatureChain alone.
            bool solverDisabled = ModConfig?.ChainsawDisableGenericGripSolver?.Value == true;
            hand.overrideAnimatedRightHandTarget = canonicalArmatureChain && !solverDisabled;
            // The same local offset that RepairChainsawHandIKTarget writes onto the target.
            hand.rightHandTargetLocalAnchor = new Vector3(0.0689f, 0.1238f, -0.2321f);
            hand.genericTwoBoneGrip = canonicalArmatureChain && !solverDisabled;
            hand.disableBasicAttackIK = !canonicalArmatureChain;
            // Two profiles. A canonical rig gets locomotion weight 0.92 and attack weight 0.72
            // rising to 0.86 at peak, with attack IK on. Other rigs get locomotion weight 0.85,
            // zero attack weights and attack IK turned off. Rotation weights are 0 in both.
            hand.rightHandPositionWeight = canonicalArmatureChain ? 0.92f : 0.85f;
            hand.rightHandRotationWeight = 0f;
            hand.basicAttackPositionWeight = canonicalArmatureChain ? 0.72f : 0f;
            hand.basicAttackRotationWeight = 0f;
            hand.basicAttackPeakPositionWeight = canonicalArmatureChain ? 0.86f : 0f;
            hand.basicAttackPeakRotationWeight = 0f;
            hand.basicAttackBlendSeconds = 0.12f;
            hand.stateGatedIK = true;

            LogWireUpReceipt($"[Bundy] Chainsaw hand IK wired for '{prefab.name}': animator='{animator.name}', " +
                $"target='{GetRelativePath(prefab.transform, target)}', componentExisted={existed}, " +
                $"stateGated={hand.stateGatedIK}, " +
                $"prop='{(prop != null ? GetRelativePath(prefab.transform, prop) : "<missing>")}', " +
                $"locoWeights=({hand.rightHandPositionWeight:F2},{hand.rightHandRotationWeight:F2}), " +
                $"attackWeights=({hand.basicAttackPositionWeight:F2},{hand.basicAttackRotationWeight:F2}), attackPeak=({hand.basicAttackPeakPositionWeight:F2},{hand.basicAttackPeakRotationWeight:F2}), attackBlend={hand.basicAttackBlendSeconds:F2}s, disableBasicAttackIK={hand.disableBasicAttackIK} " +
                $"(canonicalGeneric={canonicalArmatureChain}, solverDisabled={solverDisabled}), " +
                $"genericTwoBone={hand.genericTwoBoneGrip}, targetAnchor={hand.rightHandTargetLocalAnchor}.");
        }

        /// <summary>
        /// Adds or reuses BundyLipsync on the root and sets the blink, viseme and envelope values.
        /// RebuildBindings is called only after every value is set, and the receipt then reads the
        /// resolved flag and bound counts.
        /// </summary>
        private static void EnsureChainsawFacialController(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            BundyLipsync controller = prefab.GetComponent<BundyLipsync>();
            bool existed = controller != null;
            if (controller == null)
            {
                controller = prefab.AddComponent<BundyLipsync>();
            }

            // Blink, viseme and voice-envelope settings, then rebind.
            controller.autoBlink = true;
            controller.animateVisemes = true;
            controller.maxJaw = 1f;
            controller.envelopeExponent = 0.5f;
            controller.speechFloor = 0.4f;
            controller.attackSpeed = 30f;
            controller.releaseSpeed = 5.5f;
            controller.firstBlinkDelaySeconds = 1.25f;
            controller.blinkCloseSeconds = 0.14f;
            controller.blinkOpenSeconds = 0.20f;
            // Blink intervals range from 2.5 to 5 seconds; the first blink waits 1.25 s, closing
            // takes 0.14 s and opening takes 0.20 s.
            controller.blinkIntervalMin = 2.5f;
            controller.blinkIntervalMax = 5f;
            controller.RebuildBindings();

            LogWireUpReceipt(
                $"[Bundy] CC5 facial controller wired from production assembly for '{prefab.name}': " +
                $"componentExisted={existed}, resolved={controller.IsResolved}, " +
                $"renderers={controller.BoundRendererCount}, " +
                $"channels={controller.BoundChannelCount}, " +
                $"jawTargets={controller.GetBoundTargetCount("Jaw_Open")}, " +
                $"blinkTargets=({controller.GetBoundTargetCount("Eye_Blink_L")},{controller.GetBoundTargetCount("Eye_Blink_R")}), " +
                $"voice='{(controller.voiceSource != null ? controller.voiceSource.name : "<missing>")}'.");
        }

        /// <summary>
        /// Needs the AI and the BundyProp_Chainsaw child. The hitbox goes on the blade root found
        /// under the prop, which falls back to the prop itself.
        /// </summary>
        private static void EnsureChainsawBladeHitbox(GameObject prefab)
        {
            var ai = prefab.GetComponent<BundyAIBase>();
            var prop = FindChildRecursive(prefab.transform, "BundyProp_Chainsaw");
            if (ai == null || prop == null)
            {
                Log.LogWarning($"[Bundy] Chainsaw blade hitbox skipped for '{prefab.name}': ai={ai != null}, prop={(prop != null ? GetRelativePath(prefab.transform, prop) : "<missing>")}.");
                return;
            }

            var bladeRoot = FindChainsawBladeRoot(prop);
            var existing = bladeRoot.GetComponent<BundyChainsawBladeHitbox>();
            bool existed = existing != null;
            if (existing == null)
            {
                existing = bladeRoot.gameObject.AddComponent<BundyChainsawBladeHitbox>();
            }

            // Configure runs before radius, padding and trim are written; all three values are
            // assigned on every run, whether or not the component already existed.
            existing.Configure(ai, bladeRoot);
            existing.radius = 0.24f;
            existing.padding = 0.10f;
            existing.segmentTrimFraction = 0.08f;

            LogWireUpReceipt($"[Bundy] Chainsaw blade hitbox wired for '{prefab.name}': " +
                $"prop='{GetRelativePath(prefab.transform, prop)}', bladeRoot='{GetRelativePath(prefab.transform, bladeRoot)}', componentExisted={existed}, " +
                $"radius={existing.radius:F2}, padding={existing.padding:F2}, trim={existing.segmentTrimFraction:F2}.");
        }

        /// <summary>
        /// Spins the outer BundyProp_Chainsaw, driven by the animator of the
        /// animated custom saw below it.
        /// </summary>
        private static void EnsureChainsawPropSpin(GameObject prefab)
        {
            // The animated saw is looked for only under the prop, and its Animator only on that
            // object or its children. All three must exist, or the step is skipped with a warning.
            var prop = FindChildRecursive(prefab.transform, "BundyProp_Chainsaw");
            var animatedVisual = prop != null
                ? FindChildRecursive(prop, "BundyCustomChainsaw_Animated")
                : null;
            var animator = animatedVisual != null
                ? animatedVisual.GetComponent<Animator>() ?? animatedVisual.GetComponentInChildren<Animator>(true)
                : null;
            if (prop == null || animatedVisual == null || animator == null)
            {
                Log.LogWarning($"[Bundy] Chainsaw prop spin skipped for '{prefab.name}': prop={(prop != null ? GetRelativePath(prefab.transform, prop) : "<missing>")}, " +
                    $"custom={(animatedVisual != null ? GetRelativePath(prefab.transform, animatedVisual) : "<missing>")}, animator={animator != null}.");
                return;
            }

            var spin = prop.GetComponent<BundyChainsawPropSpin>();
            bool existed = spin != null;
            if (spin == null)
            {
                spin = prop.gameObject.AddComponent<BundyChainsawPropSpin>();
            }

            spin.propAnimator = animator;
            // Both the stopped start and the state name are written on every run, replacing any
            // values on an existing component.
            spin.startStopped = true;
            spin.spinSpeed = 1f;
            spin.spinStateName = "Anim_Chainsaw_On";
            LogWireUpReceipt($"[Bundy] Chainsaw prop spin wired for '{prefab.name}': prop='{GetRelativePath(prefab.transform, prop)}', custom='{GetRelativePath(prefab.transform, animatedVisual)}', " +
                $"animator='{animator.name}', componentExisted={existed}, state='{spin.spinStateName}'.");
        }

        /// <summary>
        /// Adds or reuses the rumble component on the prop and sets its prop reference and default
        /// blade axis.
        /// </summary>
        private static void EnsureChainsawRumble(GameObject prefab)
        {
            var prop = FindChildRecursive(prefab.transform, "BundyProp_Chainsaw");
            if (prop == null)
            {
                Log.LogWarning($"[Bundy] Chainsaw rumble skipped for '{prefab.name}': BundyProp_Chainsaw not found.");
                return;
            }
            var rumble = prop.GetComponent<BundyChainsawRumble>();
            bool existed = rumble != null;
            if (rumble == null)
            {
                rumble = prop.gameObject.AddComponent<BundyChainsawRumble>();
            }
            rumble.prop = prop;
            rumble.bladeAxis = BundyChainsawRumble.DefaultBladeAxis;
            // The receipt prints the rumble config values; with no config they appear empty,
            // because null interpolates as an empty string.
            LogWireUpReceipt($"[Bundy] Chainsaw rumble wired for '{prefab.name}': prop='{GetRelativePath(prefab.transform, prop)}', componentExisted={existed}, " +
                $"axis={rumble.bladeAxis}, enabled={ModConfig?.ChainsawRumbleEnabled?.Value}, freq={ModConfig?.ChainsawRumbleFrequencyHz?.Value}Hz, " +
                $"amplitude={ModConfig?.ChainsawRumbleAmplitudeDegrees?.Value}deg, revGain={ModConfig?.ChainsawRumbleRevGain?.Value}.");
        }

        /// <summary>
        /// Exact names are tried in the listed order, each across the whole subtree before the next
        /// name. After that come the case-insensitive fragments blade, bar, chain and saw, and
        /// finally the prop itself, so a non-null prop always yields a result.
        /// </summary>
        private static Transform FindChainsawBladeRoot(Transform prop)
        {
            if (prop == null)
            {
                return null;
            }

            // List order settles ties: when both "Chain" and "ChainsawMesh" are present, "Chain"
            // wins because it comes first.
            var names = new[]
            {
                "ChainsawBlade",
                "Chainsaw_Blade",
                "Blade",
                "Bar",
                "Chain",
                "ChainsawMesh",
                "Chainsaw_mesh"
            };
            for (int i = 0; i < names.Length; i++)
            {
                var found = FindChildRecursive(prop, names[i]);
                if (found != null)
                {
                    return found;
                }
            }

            // Only descendants are tested, never the prop's own name. Example: with no listed name
            // present, a child named "Saw_Body" is returned by the "saw" search; with nothing
            // matching at all, prop is returned.
            return FindChildNameContaining(prop, "blade")
                ?? FindChildNameContaining(prop, "bar")
                ?? FindChildNameContaining(prop, "chain")
                ?? FindChildNameContaining(prop, "saw")
                ?? prop;
        }

        /// <summary>
        /// Searches the descendants of parent depth-first, checking each node before its children
        /// and leaving parent itself out. Returns the first name that contains needle, ignoring
        /// case; a null parent or an empty needle returns null.
        /// </summary>
        private static Transform FindChildNameContaining(Transform parent, string needle)
        {
            if (parent == null || string.IsNullOrEmpty(needle))
            {
                return null;
            }

            foreach (Transform child in parent)
            {
                if (child.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return child;
                }

                var found = FindChildNameContaining(child, needle);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Overwrites the target's local position with the fixed grip anchor, discarding the
        /// prefab's value, which is only logged. Skipped when the target has no parent.
        /// </summary>
        private static void RepairChainsawHandIKTarget(GameObject prefab, Transform target)
        {
            if (prefab == null || target == null || target.parent == null)
            {
                return;
            }

            var parent = target.parent;
            var originalLocal = target.localPosition;
            var repairedLocal = new Vector3(0.0689f, 0.1238f, -0.2321f);
            target.localPosition = repairedLocal;
            LogWireUpReceipt($"[Bundy] Repaired chainsaw hand IK target for '{prefab.name}': parent='{parent.name}', " +
                $"localPosition {originalLocal} -> {repairedLocal} (canonical idle grip anchor).");
        }

        /// <summary>
        /// A Visual child must exist, and its hierarchy must contain CC_Base_Hip or CC_Base_Pelvis.
        /// It must also not contain an Armature holding pelvis, hand_l and hand_r. Each failed
        /// check logs why and returns before any guard is added.
        /// </summary>
        private static void EnsureChainsawAccuRigSkinGuard(GameObject prefab)
        {
            var visual = FindChildRecursive(prefab.transform, "Visual");
            if (visual == null)
            {
                Log.LogWarning($"[Bundy] AccuRig skin guard skipped for '{prefab.name}': missing Visual child.");
                return;
            }

            if (FindChildRecursive(visual, "CC_Base_Hip") == null &&
                FindChildRecursive(visual, "CC_Base_Pelvis") == null)
            {
                Log.LogInfo($"[Bundy] AccuRig skin guard skipped for '{prefab.name}': Visual is not an AccuRig hierarchy.");
                return;
            }
            if (FindChildRecursive(visual, "Armature") is Transform retainedArmature &&
                FindChildRecursive(retainedArmature, "pelvis") != null &&
                FindChildRecursive(retainedArmature, "hand_l") != null &&
                FindChildRecursive(retainedArmature, "hand_r") != null)
            {
                Log.LogInfo($"[Bundy] AccuRig skin guard skipped for '{prefab.name}': the live body uses the canonical Armature/pelvis/hand_l/hand_r rig; CC_Base bones belong only to the nested facial proof.");
                return;
            }

            var existing = visual.GetComponent<BundyAccuRigSkinGuard>();
            bool existed = existing != null;
            if (existing == null)
            {
                existing = visual.gameObject.AddComponent<BundyAccuRigSkinGuard>();
            }
            // Defaults to true when the config or its entry is missing, and is set before
            // ConfigurePrefabVisual runs.
            existing.PinHipTranslation = ModConfig?.ChainsawPinAccuRigHipTranslation?.Value ?? true;
            existing.ConfigurePrefabVisual();
            LogWireUpReceipt($"[Bundy] AccuRig skin guard wired for '{prefab.name}': visual='{GetRelativePath(prefab.transform, visual)}', " +
                $"componentExisted={existed}, pinHipTranslation={existing.PinHipTranslation}. " +
                "It pins the AccuRig FBX basis after Animator updates to prevent exploded skinned meshes.");
        }

        /// <summary>
        /// Transform.Find with a plain name checks direct children only. Returns null when the
        /// child is absent or carries no AudioSource.
        /// </summary>
        private static AudioSource FindAudioSource(GameObject prefab, string childName)
        {
            var child = prefab.transform.Find(childName);
            return child != null ? child.GetComponent<AudioSource>() : null;
        }

        /// <summary>
        /// Depth-first search that checks each node before its children, uses an exact
        /// case-sensitive match and leaves parent itself out. The first match wins: if the first
        /// child has a deep descendant named X and the second child is itself named X, the deep
        /// descendant is returned.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            foreach (Transform child in parent)
            {
                if (child.name == childName)
                {
                    return child;
                }

                var found = FindChildRecursive(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: target hand_r under root/Visual/Armature gives "Visual/Armature/hand_r". If the
        /// target isn't under root, the walk runs to the top of the hierarchy and the path starts
        /// at the topmost ancestor.
        /// </summary>
        private static string GetRelativePath(Transform root, Transform target)
        {
            if (root == null || target == null)
            {
                return "<null>";
            }
            if (ReferenceEquals(root, target))
            {
                return "<root>";
            }

            // Names are pushed leaf first, and Stack.ToArray returns them top first, so the joined
            // string runs from the root side down to the target.
            var names = new Stack<string>();
            var current = target;
            while (current != null && !ReferenceEquals(current, root))
            {
                names.Push(current.name);
                current = current.parent;
            }

            return names.Count > 0 ? string.Join("/", names.ToArray()) : target.name;
        }

        /// <summary>
        /// Ensures a direct "ScanNode" child, creating one 1.5 units up with tag DoNotSet if
        /// absent. An existing collider is kept as it is; otherwise a 0.6 trigger box is added. The
        /// rigidbody is always made kinematic without gravity, and then ScanNodePolicy writes the
        /// role, range, texts and node type.
        /// </summary>
        private static void EnsureScanNode(
            GameObject prefab,
            string headerText,
            string subText)
        {
            var scanNodeTransform = prefab.transform.Find("ScanNode");
            if (scanNodeTransform == null)
            {
                var created = new GameObject("ScanNode");
                created.transform.SetParent(prefab.transform, false);
                created.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                TrySetTag(created, "DoNotSet");
                scanNodeTransform = created.transform;
                Log.LogWarning($"[Bundy] Created missing ScanNode on prefab '{prefab.name}'.");
            }

            if (scanNodeTransform.GetComponent<Collider>() == null)
            {
                var collider = scanNodeTransform.gameObject.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.size = new Vector3(0.6f, 0.6f, 0.6f);
            }

            var rigidbody = scanNodeTransform.GetComponent<Rigidbody>();
            if (rigidbody == null)
            {
                rigidbody = scanNodeTransform.gameObject.AddComponent<Rigidbody>();
            }
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;

            var node = scanNodeTransform.GetComponent<ScanNodeProperties>();
            if (node == null)
            {
                node = scanNodeTransform.gameObject.AddComponent<ScanNodeProperties>();
            }
            ScanNodePolicy.Apply(
                node,
                ScanNodeRole.AlwaysVisibleEnemy,
                minRange: 1,
                headerText,
                subText,
                nodeType: -1);
        }

        /// <summary>
        /// Builds a new EnemyType on each call. Both curves have keys (0,1) and (1,1), so they
        /// evaluate to 1 everywhere across 0..1.
        /// </summary>
        private static EnemyType CreateEnemyType(
            GameObject prefab,
            string enemyName)
        {
            var enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = enemyName;
            enemyType.enemyPrefab = prefab;
            // EnemyType.PowerLevel is float and DiversityPowerLevel is int in Lethal Company.
            enemyType.PowerLevel = 3f;
            enemyType.DiversityPowerLevel = 1;
            // At most one of this enemy is allowed at a time.
            enemyType.MaxCount = 1;
            enemyType.canDie = true;
            enemyType.canBeStunned = true;
            enemyType.canBeDestroyed = true;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1f;
            // Marked as an outside, non-daytime enemy, which matches the Outside spawn type used
            // in RegisterEnemy.
            enemyType.isOutsideEnemy = true;
            enemyType.isDaytimeEnemy = false;
            enemyType.normalizedTimeInDayToLeave = 1f;
            enemyType.probabilityCurve = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(1f, 1f));
            enemyType.numberSpawnedFalloff = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(1f, 1f));
            return enemyType;
        }

        /// <summary>
        /// Builds a terminal page whose text replaces earlier output, with maxCharactersToType set
        /// to 35.
        /// </summary>
        private static TerminalNode CreateTerminalNode(
            string creatureName,
            string displayText)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = displayText;
            node.creatureName = creatureName;
            node.maxCharactersToType = 35;
            node.clearPreviousText = true;
            return node;
        }

        /// <summary>
        /// A noun keyword whose special result is the given node; RegisterEnemy hands both to
        /// LethalLib.
        /// </summary>
        private static TerminalKeyword CreateTerminalKeyword(
            string word,
            TerminalNode node)
        {
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.word = word;
            keyword.isVerb = false;
            keyword.specialKeywordResult = node;
            return keyword;
        }

        /// <summary>
        /// Registers the prefab with the Netcode prefab list before LethalLib's enemy registration,
        /// for all level types with the Outside spawn type.
        /// </summary>
        private static void RegisterEnemy(
            EnemyType enemyType,
            int spawnWeight,
            TerminalNode node,
            TerminalKeyword keyword,
            string label)
        {
            // Netcode spawns only prefabs in its registered list, so clients can't create the
            // enemy without this step.
            NetworkPrefabs.RegisterNetworkPrefab(enemyType.enemyPrefab);
            Enemies.RegisterEnemy(
                enemyType,
                spawnWeight,
                LethalLib.Modules.Levels.LevelTypes.All,
                LethalLib.Modules.Enemies.SpawnType.Outside,
                node,
                keyword);
            Log.LogInfo($"[Bundy] Registered {label}: spawnWeight={spawnWeight}, levels=All, spawnType=Outside.");
        }

        /// <summary>
        /// A prefab without a NetworkObject is left alone. Exceptions are logged as errors and not
        /// rethrown, so a failure here doesn't stop the rest of the prefab preparation.
        /// </summary>
        private static void AssignUniqueNetworkHash(
            GameObject prefab,
            string hashKey)
        {
            try
            {
                var networkObject = prefab.GetComponent<Unity.Netcode.NetworkObject>();
                if (networkObject == null)
                {
                    return;
                }

                var rawHash = "com.zenririx.company.bundy." + hashKey;
                // Hash the fixed key "com.zenririx.company.bundy." plus hashKey, so every machine
                // running this code computes the same GlobalObjectIdHash for the prefab. Host and
                // clients must agree on it for Netcode to match the spawned object. Changing
                // hashKey or the prefix changes the id on every peer.
                var bytes = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(rawHash));
                // Takes the first 4 of the 16 MD5 bytes as a UInt32 in the platform's byte order.
                var hash = BitConverter.ToUInt32(bytes, 0);
                // Written by reflection, including non-public members: a writable property is
                // tried first, otherwise a field of the same name.
                var property = typeof(Unity.Netcode.NetworkObject).GetProperty(
                    "GlobalObjectIdHash",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(networkObject, hash);
                }
                else
                {
                    var field = typeof(Unity.Netcode.NetworkObject).GetField(
                        "GlobalObjectIdHash",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        field.SetValue(networkObject, hash);
                    }
                    else
                    {
                        Log.LogWarning($"[Bundy] Could not locate NetworkObject.GlobalObjectIdHash on '{prefab.name}'.");
                    }
                }
                // Logged even when neither member was found and the hash was not applied.
                Log.LogInfo($"[Bundy] {prefab.name} NetworkObject GlobalObjectIdHash = {hash}");
            }
            catch (Exception ex)
            {
                Log.LogError($"[Bundy] AssignUniqueNetworkHash failed for '{prefab.name}': {ex}");
            }
        }
    }
}
