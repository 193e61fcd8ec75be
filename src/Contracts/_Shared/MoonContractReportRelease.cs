/*
 * Two Harmony patches feed round-end contract reports into MoonContractRoundEndState. One queues
 * the ship notification after all players are revived. The other wraps HUDManager.ApplyPenalty,
 * capturing group credits before the penalty runs and queueing a combined contract and fines
 * report once it returns.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Queues the contract ship notification once all players have been revived.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "AllPlayersHaveRevivedClientRpc")]
    internal static class MoonContractShipNotificationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            MoonContractRoundEndState.QueueShipNotification(__instance, 1.25f, true);
        }
    }

    /// <summary>
    /// Captures the group credits before the native penalty runs, then queues a
    /// merged contract/fines report once ApplyPenalty has returned.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "ApplyPenalty")]
    internal static class MoonContractMergedPenaltyPatch
    {
        private sealed class PenaltyPatchState
        {
            internal bool Merge;
            internal int CreditsBefore;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(int playersDead, out PenaltyPatchState __state)
        {
            // With no Terminal in the scene the before-credits are recorded as 0.
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            __state = new PenaltyPatchState
            {
                Merge = MoonContractRoundEndState.ShouldMergeWithPenaltyPopup(playersDead),
                CreditsBefore = terminal != null ? terminal.groupCredits : 0
            };
            if (__state.Merge)
            {
                ContractsBootstrap.Log?.LogInfo("[MoonContracts] Captured pre-penalty credits for merged contract/fines report.");
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HUDManager __instance, int playersDead, int bodiesInsured, PenaltyPatchState __state)
        {
            // Nothing is queued when the prefix decided not to merge.
            if (__state == null || !__state.Merge) return;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Without a Terminal the after-credits fall back to the before value, so the computed
            // due is 0.
            int creditsAfter = terminal != null ? terminal.groupCredits : __state.CreditsBefore;
            string penaltyText = __instance?.statsUIElements?.penaltyAddition?.text ?? $"{playersDead} casualties";
            // Example: 1000 credits before and 820 after give "DUE: $180" when the HUD total text
            // is unavailable; Max keeps a credit gain from showing a negative due.
            string dueText = __instance?.statsUIElements?.penaltyTotal?.text ?? $"DUE: ${Mathf.Max(0, __state.CreditsBefore - creditsAfter)}";
            ContractsBootstrap.Log?.LogInfo("[MoonContracts] ApplyPenalty completed; queueing merged contract/fines report.");
            MoonContractRoundEndState.QueueMergedPenaltyNotification(__instance, playersDead, bodiesInsured,
                __state.CreditsBefore, creditsAfter, penaltyText, dueText);
        }
    }
}
