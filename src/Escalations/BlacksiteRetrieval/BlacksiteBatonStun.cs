/*
 * Applies a one-second stun to an enemy hit by a player holding the stun baton item. Two Harmony
 * postfixes catch the hit: one on the local hit method, and one on the replicated hit RPC, which
 * names the attacker by player index. Both pass the enemy and the attacker to TryApply. TryApply
 * keeps a per-enemy rearm deadline in a weak table, so a hit within RearmSeconds of an applied
 * stun does nothing, and so does a hit during a stun or post-stun invincibility.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace TelviVia.Escalations.BlacksiteRetrieval;
/// <summary>Baton hits stun the struck enemy for one second, then rearm.</summary>
[HarmonyPatch]
internal static class BlacksiteBatonStun
{
    internal const float StunSeconds = 1f;
    internal const float RearmSeconds = 2.5f;
    private sealed class Recovery { internal float Until; }
    /// <summary>
    /// Per-enemy rearm deadline. The weak table releases an entry once its enemy is collected.
    /// GetOrCreateValue starts a new entry with Until at 0, so an enemy's first hit always passes
    /// the window check.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyAI, Recovery> Victims =
        new ConditionalWeakTable<EnemyAI, Recovery>();

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
    [HarmonyPostfix]
    private static void LocalBatonHit(
        EnemyAI __instance, PlayerControllerB playerWhoHit, int force, int hitID)
    {
        if (force > 0 && hitID == 1 && HoldsBaton(playerWhoHit))
        {
            TryApply(__instance, playerWhoHit);
        }
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyClientRpc))]
    [HarmonyPostfix]
    private static void ReplicatedBatonHit(
        EnemyAI __instance, int playerWhoHit, int force, int hitID)
    {
        // The RPC carries the attacker as an index into allPlayerScripts, so the index is
        // range-checked before the lookup.
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null || playerWhoHit < 0 || playerWhoHit >= players.Length ||
            force <= 0 || hitID != 1)
        {
            return;
        }
        PlayerControllerB player = players[playerWhoHit];
        if (HoldsBaton(player))
        {
            TryApply(__instance, player);
        }
    }

    private static bool HoldsBaton(PlayerControllerB player)
    {
        return player?.currentlyHeldObjectServer?.itemProperties?.name ==
               "Blacksite Stun Baton Item";
    }

    internal static bool TryApply(EnemyAI enemy, PlayerControllerB player)
    {
        if (enemy == null || enemy.isEnemyDead || enemy.enemyType == null ||
            !enemy.enemyType.canBeStunned ||
            BlacksiteThreatAdapterRegistry.WeaponsExcludedByClassFor(enemy))
        {
            return false;
        }
        Recovery recovery = Victims.GetOrCreateValue(enemy);
        // Example: a stun applied at Time.time 10 sets Until to 12.5, so a hit at 11 returns false
        // even though the one-second stun has ended. A hit while stunNormalizedTimer is positive,
        // or while postStunInvincibilityTimer is 0 or more, is also refused.
        if (Time.time < recovery.Until || enemy.stunNormalizedTimer > 0f ||
            enemy.postStunInvincibilityTimer >= 0f)
        {
            return false;
        }
        recovery.Until = Time.time + RearmSeconds;
        enemy.SetEnemyStunned(true, StunSeconds, player);
        return true;
    }
}
