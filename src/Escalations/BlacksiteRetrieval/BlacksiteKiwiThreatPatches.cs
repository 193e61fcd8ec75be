/*
 * Clears dead Blacksite soldiers out of a GiantKiwiAI's private threat fields through Harmony
 * prefixes, and handles hits that come from no player and find no body nearby. Apply first calls
 * Resolve to cache the reflected fields, then patches up to three GiantKiwiAI methods. Two of them
 * run ReleasePrefix, which calls ReleaseDeadThreat on every threat scan or AI interval. The cached
 * FieldInfos, the _resolved and _disabled flags, and the ReleaseReported key set are shared static
 * state, and Reset empties only that key set. After Disable, the installed prefixes stop acting:
 * Resolve returns false, and HitEnemyPrefix hands the hit back to the game's own method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Frees a Giant Sapsucker from soldier threats that are already dead. The bird keeps its threats in fields that
/// are not cleared when a soldier dies, so a dead watched or attacking soldier would keep it in the chase.
///
/// - Release: CheckLOSForCreatures and DoAIInterval get a prefix that clears a dead watching threat, clears a dead
///   attacking threat outside the attack state and prunes dead egg thieves. Server only.
/// - HitEnemy: a hit that comes from no player, with no body within 6 m, is applied here instead of vanilla:
///   the hit sounds, the damage, the kill on the owner, and the last attacker is cleared.
/// </summary>
internal static class BlacksiteKiwiThreatPatches
{
    /// <summary>
    /// A mask with only bit 19 set, so the overlap test counts colliders on that single layer,
    /// trigger colliders included.
    /// </summary>
    private const int HitReactionBodyMask = 1 << 19;
    private const float HitReactionRadius = 6f;
    /// <summary>
    /// Compared with currentBehaviourStateIndex; while the bird is in this state, a dead attacking
    /// threat is kept.
    /// </summary>
    private const int AttackBehaviourState = 2;

    /// <summary>
    /// Each key pairs a bird with a soldier, so each pair logs its release once until Reset.
    /// </summary>
    private static readonly HashSet<long> ReleaseReported = new HashSet<long>();

    private static FieldInfo _watchingThreat;
    private static FieldInfo _attackingThreat;
    private static FieldInfo _seenThreatsHoldingEgg;
    private static FieldInfo _lastPlayerWhoAttacked;
    private static FieldInfo _timeSinceGettingHit;
    private static bool _resolved;
    private static bool _disabled;
    /// <summary>
    /// _applied is set before Resolve runs, so a failed resolve is never retried and the methods
    /// are never patched twice.
    /// </summary>
    private static bool _applied;

    internal static void Apply(Harmony harmony)
    {
        if (harmony == null || _applied) return;
        _applied = true;
        // Resolve has already logged the failure through Disable, so nothing is patched.
        if (!Resolve()) return;

        MethodInfo losScan = AccessTools.Method(typeof(GiantKiwiAI), nameof(GiantKiwiAI.CheckLOSForCreatures));
        MethodInfo interval = AccessTools.Method(typeof(GiantKiwiAI), nameof(GiantKiwiAI.DoAIInterval));
        MethodInfo hitEnemy = AccessTools.Method(typeof(GiantKiwiAI), nameof(GiantKiwiAI.HitEnemy));
        // At least one release hook is required; if both are missing, HitEnemy is not patched
        // either.
        if (losScan == null && interval == null)
        {
            Disable("neither GiantKiwiAI.CheckLOSForCreatures nor GiantKiwiAI.DoAIInterval could be resolved");
            return;
        }

        // If patching throws, patches already installed stay in place but become inert through
        // _disabled.
        try
        {
            if (losScan != null)
            {
                harmony.Patch(losScan, prefix: new HarmonyMethod(typeof(BlacksiteKiwiThreatPatches), nameof(ReleasePrefix)));
            }
            else Warn("GiantKiwiAI.CheckLOSForCreatures was not found; the release runs on the AI interval only.");
            if (interval != null)
            {
                harmony.Patch(interval, prefix: new HarmonyMethod(typeof(BlacksiteKiwiThreatPatches), nameof(ReleasePrefix)));
            }
            else Warn("GiantKiwiAI.DoAIInterval was not found; the release runs on the threat scan only.");
            if (hitEnemy != null)
            {
                harmony.Patch(hitEnemy, prefix: new HarmonyMethod(typeof(BlacksiteKiwiThreatPatches), nameof(HitEnemyPrefix)));
            }
            else Warn("GiantKiwiAI.HitEnemy was not found; the empty-overlap index guard is not installed.");
        }
        catch (Exception ex)
        {
            Disable("patching failed: " + ex.Message);
        }
    }

    internal static void Reset()
    {
        ReleaseReported.Clear();
    }

    /// <summary>Drop one soldier, and any destroyed entries, from the bird's egg-thief list. Server only.</summary>
    internal static bool PruneLiveSoldier(EnemyAI enemy, Transform soldierTransform)
    {
        // On clients, or once disabled, the list is left untouched and the method returns false.
        if (!Resolve() || !IsServerAuthority()) return false;
        GiantKiwiAI bird = enemy as GiantKiwiAI;
        if (bird == null || soldierTransform == null) return false;
        List<Transform> thieves = _seenThreatsHoldingEgg.GetValue(bird) as List<Transform>;
        if (thieves == null) return false;
        bool changed = false;

        // Walking backwards means RemoveAt does not shift entries that have not been visited yet.
        // Destroyed transforms compare equal to null under Unity's equality.
        for (int index = thieves.Count - 1; index >= 0; index--)
        {
            if (thieves[index] == null || thieves[index] == soldierTransform)
            {
                thieves.RemoveAt(index);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>Clears dead soldier threats from the bird and prunes dead egg thieves. Returns dead thieves pruned.</summary>
    /// <remarks>
    /// A dead watching threat is always cleared. A dead attacking threat is cleared only while the bird is not in
    /// its attack state.
    /// </remarks>
    internal static int ReleaseDeadThreat(EnemyAI enemy, BlacksiteSoldierAI soldier)
    {
        if (!Resolve() || !IsServerAuthority()) return 0;
        GiantKiwiAI bird = enemy as GiantKiwiAI;
        if (bird == null) return 0;
        BlacksiteSoldierAI gone = null;
        bool watchingReleased = false;
        bool attackingReleased = false;
        // The bird's state is read once, before either field is changed.
        bool attacking = bird.currentBehaviourStateIndex == AttackBehaviourState;

        BlacksiteSoldierAI watching = _watchingThreat.GetValue(bird) as BlacksiteSoldierAI;
        if (watching != null && IsGone(watching))
        {
            _watchingThreat.SetValue(bird, null);
            watchingReleased = true;
            gone = watching;
        }

        BlacksiteSoldierAI attacker = _attackingThreat.GetValue(bird) as BlacksiteSoldierAI;
        if (attacker != null && IsGone(attacker))
        {
            // The log prefers the watching soldier; a dead attacker is still recorded even when it
            // is kept because the bird is attacking.
            if (gone == null) gone = attacker;
            if (!attacking)
            {
                _attackingThreat.SetValue(bird, null);
                attackingReleased = true;
            }
        }

        // Pruning runs on every call, whatever happened to the two threat fields.
        int pruned = PruneDeadEggThieves(bird);
        // The return value counts only pruned thieves, so a call that only clears threats returns
        // 0.
        if (!(watchingReleased || attackingReleased || pruned > 0)) return 0;

        BlacksiteSoldierAI diagSoldier = soldier != null ? soldier : gone;
        // The uint cast stops a negative soldier id from sign-extending over the bird's half. For
        // example, bird 5 and soldier -3 give (5<<32) ^ 0xFFFFFFFD. With no soldier, the low half
        // is 0.
        long key = ((long)bird.GetInstanceID() << 32) ^ (uint)(diagSoldier != null ? diagSoldier.GetInstanceID() : 0);
        if (ReleaseReported.Add(key) && BlacksiteDiagnostics.Enabled)
        {
            string index = diagSoldier != null ? diagSoldier.MemberIndex.ToString() : "-1";
            BlacksiteDiagnostics.Log("KiwiThreat", $"bird={bird.GetInstanceID()}, release, soldier={index}, reason=dead, watching={watchingReleased}, attacking={attackingReleased}, eggThiefPruned={pruned}");
        }

        return pruned;
    }

    private static void ReleasePrefix(GiantKiwiAI __instance)
    {
        try
        {
            // The prefixes pass no soldier, so the log falls back to the dead threat that was
            // found.
            ReleaseDeadThreat(__instance, null);
        }
        catch (Exception ex)
        {
            // The exception is swallowed so the game's own method still runs; after Disable, later
            // calls stop at Resolve.
            Disable("release threw: " + ex.Message);
        }
    }

    private static bool HitEnemyPrefix(GiantKiwiAI __instance, int force, PlayerControllerB playerWhoHit, bool playHitSFX)
    {
        // Returning true lets the game's HitEnemy run. Only hits with no player on a living bird
        // are taken over here.
        if (_disabled || __instance == null || __instance.isEnemyDead || playerWhoHit != null) return true;
        RoundManager round = RoundManager.Instance;
        if (round == null || round.tempColliderResults == null || __instance.eye == null) return true;
        int overlaps;
        try
        {
            // The hits go into the shared tempColliderResults buffer; only the count is used.
            overlaps = Physics.OverlapSphereNonAlloc(__instance.eye.position, HitReactionRadius, round.tempColliderResults, HitReactionBodyMask, QueryTriggerInteraction.Collide);
        }
        catch (Exception)
        {
            // If the physics query fails, the hit falls back to the game's handling.
            return true;
        }
        if (overlaps > 0) return true;

        // The voice clip is nested inside this check, so it plays only when the body clip also
        // plays.
        if (playHitSFX && __instance.enemyType != null && __instance.enemyType.hitBodySFX != null && __instance.creatureSFX != null)
        {
            __instance.creatureSFX.PlayOneShot(__instance.enemyType.hitBodySFX);
            WalkieTalkie.TransmitOneShotAudio(__instance.creatureSFX, __instance.enemyType.hitBodySFX);
            if (__instance.creatureVoice != null && __instance.enemyType.hitEnemyVoiceSFX != null)
            {
                __instance.creatureVoice.PlayOneShot(__instance.enemyType.hitEnemyVoiceSFX);
                WalkieTalkie.TransmitOneShotAudio(__instance.creatureVoice, __instance.enemyType.hitEnemyVoiceSFX);
            }
        }
        // For example, 3 HP hit with force 5 leaves -2, and the owner then kills the bird; on a
        // non-owner the HP only drops.
        __instance.enemyHP -= force;
        // These two fields are optional; the null-conditional skips whichever one did not resolve.
        _timeSinceGettingHit?.SetValue(__instance, 0f);
        if (__instance.IsOwner && __instance.enemyHP <= 0) __instance.KillEnemyOnOwnerClient(false);
        _lastPlayerWhoAttacked?.SetValue(__instance, null);
        // Returning false skips the game's HitEnemy entirely.
        return false;
    }

    private static int PruneDeadEggThieves(GiantKiwiAI kiwi)
    {
        List<Transform> thieves = _seenThreatsHoldingEgg.GetValue(kiwi) as List<Transform>;
        if (thieves == null) return 0;
        int pruned = 0;
        for (int index = thieves.Count - 1; index >= 0; index--)
        {
            Transform candidate = thieves[index];
            if (candidate == null)
            {
                thieves.RemoveAt(index);
                pruned++;
                continue;
            }

            // Transforms without a BlacksiteSoldierAI are left in the list.
            BlacksiteSoldierAI soldier = candidate.GetComponent<BlacksiteSoldierAI>();
            if (soldier != null && soldier.IsThreatDead())
            {
                thieves.RemoveAt(index);
                pruned++;
            }
        }

        return pruned;
    }

    private static bool IsGone(BlacksiteSoldierAI soldier)
    {
        // A destroyed soldier compares equal to null and counts as gone.
        return soldier == null || soldier.IsThreatDead();
    }

    private static bool Resolve()
    {
        // Fields are looked up once per session; later calls report only whether the patches are
        // disabled.
        if (_resolved) return !_disabled;
        _resolved = true;
        _watchingThreat = AccessTools.Field(typeof(GiantKiwiAI), "watchingThreat");
        _attackingThreat = AccessTools.Field(typeof(GiantKiwiAI), "attackingThreat");
        _seenThreatsHoldingEgg = AccessTools.Field(typeof(GiantKiwiAI), "seenThreatsHoldingEgg");
        // Only these three fields are required; the two used by HitEnemy may be missing.
        if (_watchingThreat == null || _attackingThreat == null || _seenThreatsHoldingEgg == null)
        {
            Disable("GiantKiwiAI.watchingThreat, attackingThreat or seenThreatsHoldingEgg could not be resolved");
            return false;
        }
        _lastPlayerWhoAttacked = AccessTools.Field(typeof(GiantKiwiAI), "lastPlayerWhoAttacked");
        _timeSinceGettingHit = AccessTools.Field(typeof(GiantKiwiAI), "timeSinceGettingHit");
        return true;
    }

    private static void Disable(string reason)
    {
        // Logs only once and also marks the fields as resolved, so Resolve never scans again.
        if (_disabled) return;
        _disabled = true;
        _resolved = true;
        ContractsBootstrap.Log?.LogWarning("[MoonContracts.Blacksite] #947 S12 U1: the Giant Sapsucker dead-threat release is disabled for this session (" + reason + ").");
    }

    private static void Warn(string message)
    {
        ContractsBootstrap.Log?.LogWarning("[MoonContracts.Blacksite] #947 S12 U1: " + message);
    }

    private static bool IsServerAuthority()
    {
        // A missing RoundManager counts as not being the server.
        return RoundManager.Instance != null && RoundManager.Instance.IsServer;
    }
}
