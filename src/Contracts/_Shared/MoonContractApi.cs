/*
 * Public entry points for querying and changing per-moon contract assignments, plus a Harmony
 * postfix that logs the vanilla dark-start roll. Each MoonContractApi method forwards to
 * MoonContractState, MoonContractCatalog or DefuseContract without logic of its own, so behavior
 * for unknown levels is decided there. Most queries come in pairs taking a level index or a level
 * id. Title, briefing and art are read by resolving the level's contract through MoonContractState
 * and looking that contract up in the catalog.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Defuse;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Logs whether vanilla rolled a dark start for the round, along with the
    /// interior power state.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "SetPowerOffAtStart")]
    internal static class VanillaDarkStartDiagnosticPatch
    {
        /// <summary>
        /// Runs after vanilla SetPowerOffAtStart, so powerOffPermanently already holds this round's
        /// roll.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(RoundManager __instance)
        {
            // Any exception here is caught and only logged at debug level, so it does not
            // propagate out of the patched call.
            try
            {
                bool powerOffPermanently = __instance != null && __instance.powerOffPermanently;
                // The seed is logged as 0 when StartOfRound is not available.
                int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts] Vanilla SetPowerOffAtStart rolled " +
                    (powerOffPermanently ? "DARK START (breaker switches turned off)" : "normal power") +
                    $" (powerOffPermanently={powerOffPermanently}, mapSeed={seed}).");
                MoonContractState.LogInteriorPowerState("vanilla SetPowerOffAtStart");
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Vanilla dark-start diagnostic skipped: {exception.Message}");
            }
        }
    }


    /// <summary>
    /// Stable public facade whose methods forward directly to the contract state, the catalog and
    /// the Defuse contract.
    /// </summary>
    public static class MoonContractApi
    {
        /// <summary>
        /// The second argument to RefreshAssignments is false here and true in
        /// ForceRefreshAssignments; the third is false in both.
        /// </summary>
        public static void RefreshAssignments(string reason)
        {
            MoonContractState.RefreshAssignments(reason, false, false);
        }

        public static void ForceRefreshAssignments(string reason)
        {
            MoonContractState.RefreshAssignments(reason, true, false);
        }

        /// <summary>
        /// Returns whatever MoonContractState reports for the lock attempt on that level.
        /// </summary>
        public static bool LockContractForLevel(int levelIndex, string reason)
        {
            return MoonContractState.LockContractForLevel(levelIndex, reason);
        }

        public static bool LockContractForLevelId(int levelId, string reason)
        {
            return MoonContractState.LockContractForLevelId(levelId, reason);
        }

        public static string GetDisplayNameForLevel(int levelIndex)
        {
            return MoonContractState.GetDisplayNameForLevel(levelIndex);
        }

        public static string GetDisplayNameForLevelId(int levelId)
        {
            return MoonContractState.GetDisplayNameForLevelId(levelId);
        }

        public static string GetShortNameForLevel(int levelIndex)
        {
            return MoonContractState.GetShortNameForLevel(levelIndex);
        }

        public static string GetShortNameForLevelId(int levelId)
        {
            return MoonContractState.GetShortNameForLevelId(levelId);
        }

        public static string GetGameplayDescriptionForLevel(int levelIndex)
        {
            return MoonContractState.GetGameplayDescriptionForLevel(levelIndex);
        }

        public static string GetGameplayDescriptionForLevelId(int levelId)
        {
            return MoonContractState.GetGameplayDescriptionForLevelId(levelId);
        }

        /// <summary>
        /// Resolves the level's contract first and then reads its catalog entry; the Briefing and
        /// Art methods below follow the same two steps.
        /// </summary>
        public static string GetTitleForLevelId(int levelId)
        {
            return MoonContractCatalog.Get(MoonContractState.GetContractForLevelId(levelId)).Title;
        }

        public static string GetTitleForLevel(int levelIndex)
        {
            return MoonContractCatalog.Get(MoonContractState.GetContractForLevel(levelIndex)).Title;
        }

        public static string GetBriefingForLevelId(int levelId)
        {
            return MoonContractCatalog.Get(MoonContractState.GetContractForLevelId(levelId)).Briefing;
        }

        public static string GetBriefingForLevel(int levelIndex)
        {
            return MoonContractCatalog.Get(MoonContractState.GetContractForLevel(levelIndex)).Briefing;
        }

        public static string GetArtForLevelId(int levelId)
        {
            return MoonContractCatalog.Get(MoonContractState.GetContractForLevelId(levelId)).Art;
        }

        public static string GetArtForLevel(int levelIndex)
        {
            return MoonContractCatalog.Get(MoonContractState.GetContractForLevel(levelIndex)).Art;
        }

        /// <summary>
        /// The Defuse status, manual and diagnostic texts all come from DefuseContract.
        /// </summary>
        public static string GetFieldSupportStatusText()
        {
            return DefuseContract.GetFieldSupportStatusText();
        }

        public static string GetDefuseManualText()
        {
            return DefuseContract.GetManualText();
        }

        public static string GetDefuseDiagnosticInfoText()
        {
            return DefuseContract.GetDiagnosticInfoText();
        }

        /// <summary>
        /// Per-color wire counts, the total and the comma-separated wire order are passed on
        /// unchanged; the returned string is DefuseContract.SubmitDiagnostic's result.
        /// </summary>
        public static string SubmitDefuseDiagnostic(string familyName, string displayName,
            int redCount, int blueCount, int yellowCount, int greenCount,
            int whiteCount, int blackCount, int totalWires, string wireOrderCsv)
        {
            return DefuseContract.SubmitDiagnostic(
                familyName, displayName,
                redCount, blueCount, yellowCount, greenCount, whiteCount, blackCount,
                totalWires, wireOrderCsv);
        }

        /// <summary>
        /// The DeadDrop names remain as Obsolete aliases that call the Defuse methods, so source
        /// still using them compiles with a warning.
        /// </summary>
        [Obsolete("Use GetDefuseManualText.")]
        public static string GetDeadDropManualText()
        {
            return GetDefuseManualText();
        }

        public static string GetDefuseActiveProfileSummary()
        {
            return DefuseContract.GetActiveProfileSummary();
        }

        [Obsolete("Use GetDefuseActiveProfileSummary.")]
        public static string GetDeadDropActiveProfileSummary()
        {
            return GetDefuseActiveProfileSummary();
        }

        public static GameObject CreateDefusePlacementPreview()
        {
            return DefuseContract.CreatePlacementPreview();
        }

        [Obsolete("Use CreateDefusePlacementPreview.")]
        public static GameObject CreateDeadDropPlacementPreview()
        {
            return CreateDefusePlacementPreview();
        }

        /// <summary>
        /// Returns the contract name the state would accept for this level;
        /// TrySetContractForLevelId applies a name and reports whether it took.
        /// </summary>
        public static string GetAssignableContractNameForLevelId(int levelId, string requestedContract)
        {
            return MoonContractState.GetAssignableContractNameForLevelId(levelId, requestedContract);
        }

        public static bool TrySetContractForLevelId(int levelId, string contractName)
        {
            return MoonContractState.TrySetContractForLevelId(levelId, contractName);
        }
    }
}
