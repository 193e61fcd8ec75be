/*
 * Patches the game's round, level-generation, breaker, terminal and quota methods through Harmony
 * so that moon contract state, performance reports and the HUD follow the vanilla lifecycle. Floor
 * generation for Blackout Audit and Shadow Raid swaps the level's dungeon flow pool in a prefix,
 * and a postfix or finalizer always puts the original array back. Breaker switch presses are
 * latched to the triggering player during Blackout Audit. Terminal text gets contract labels. The
 * quota prefix hands a value to its postfix through Harmony's __state so rollover quotas can be
 * recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Survey;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior.Placement.Authored;
using TelviVia.Experience.UITheme;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Lifecycle hooks on StartOfRound; most calls pass a short text naming the triggering event,
    /// which the callees receive as their reason argument.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound))]
    static class MoonContractStartOfRoundPatches
    {
        /// <summary>
        /// Used only in HarmonyBefore below, so these prefixes are ordered ahead of that plugin's
        /// patches on the same methods.
        /// </summary>
        const string UpgradesPluginGuid = "com.zenririx.upgrades";

        [HarmonyPatch(nameof(StartOfRound.SetShipReadyToLand))]
        [HarmonyPostfix]
        static void SetShipReadyToLand_Postfix()
        {
            // Runs after vanilla has readied the ship: the hold and preview are released first,
            // then round stats and run state are cleared, contracts are re-assigned, and only then
            // is the previous report settled and abandoned.
            MoonContractDaysLeftDelayPatch.ReleaseShipReadyHold();
            PerformanceReportPreview.CloseIfOpen("ship ready to land");
            MoonContractRoundStats.Reset("ship ready to land");
            MoonContractState.ResetRunState();
            // Run state is reset on the line above before this refresh, so assignments are rebuilt
            // against the cleared state rather than the finished round.
            MoonContractState.RefreshAssignments("ship ready to land", true, true);
            MoonContractRoundEndState.SettleReportLeftPending();
            MoonContractRoundEndState.AbandonPerformanceReport("ship ready to land", false, true);
            ContractPerformanceReportUi.StartSpritePrewarm("ship ready to land");
        }

        [HarmonyPatch(nameof(StartOfRound.ChangeLevel))]
        [HarmonyPostfix]
        static void ChangeLevel_Postfix()
        {
            // Assignments are refreshed before the lock, so the lock applies to the freshly
            // assigned contract for the new route.
            MoonContractState.RefreshAssignments("level route changed", false);
            var level = StartOfRound.Instance?.currentLevel;
            // currentLevel can be missing when StartOfRound.Instance is null; in that case nothing
            // is locked but the bridge below still runs.
            if (level != null)
            {
                MoonContractState.LockContractForLevelId(level.levelID, "level route changed");
            }
            MoonContractLguBridge.ApplyCurrentContractToLGU("route changed", false);
        }

        [HarmonyPatch(nameof(StartOfRound.StartGame))]
        [HarmonyPrefix]
        static void StartGame_Prefix(StartOfRound __instance)
        {
            MoonContractDaysLeftDelayPatch.ReleaseShipReadyHold();
            PerformanceReportPreview.CloseIfOpen("start game");
            MoonContractRoundStats.Reset("start game");
            // As a prefix this reads inShipPhase before vanilla's StartGame body runs, so it still
            // holds the pre-landing value when deciding to note a forced landing.
            if (__instance.inShipPhase)
            {
                MoonContractState.NoteForcedContractLandingStarted();
                MoonEscalationState.NoteDebugForceLandingStarted();
            }
            // Apply, prime, then snapshot: the round-start snapshot is captured after priming, so
            // it records the primed contract.
            MoonContractLguBridge.ApplyCurrentContractToLGU("start game", true);
            MoonContractState.PrimeCurrentContractForRound();
            MoonContractRoundEndState.CaptureRoundStartContractSnapshot("start game");
            ContractPerformanceReportUi.ForceRestoreRoundEndHudSuppression("start game");
            // HUD suppression is forcibly cleared only when no monitor is held at Standard
            // priority or higher; otherwise suppression stays in place for that monitor.
            if (!ZENRIRIXCore.Modules.Monitor.MonitorArbiter.IsAnyHeldAtOrAbove(ZENRIRIXCore.Modules.Monitor.MonitorPriority.Standard))
            {
                HudSuppressionRegistry.ForceRestoreAll("start game");
            }
        }

        [HarmonyPatch(nameof(StartOfRound.FirePlayersAfterDeadlineClientRpc))]
        [HarmonyPostfix]
        static void FirePlayersAfterDeadlineClientRpc_Postfix()
        {
            MoonContractDaysLeftDelayPatch.CancelPendingReplay("players fired");
        }

        [HarmonyPatch(nameof(StartOfRound.Awake))]
        [HarmonyPrefix]
        static void Awake_Prefix()
        {
            // Prefix on Awake, so each new StartOfRound instance starts with the hold forgotten
            // before its own Awake body runs.
            MoonContractDaysLeftDelayPatch.ForgetShipReadyHold();
        }

        [HarmonyPatch(nameof(StartOfRound.ShipLeave))]
        [HarmonyPostfix]
        static void ShipLeave_Postfix()
        {
            MoonEscalationState.NoteDebugForceShipLeft();
            PerformanceReportPreview.CloseIfOpen("ship leave");
            // Outcome and side-objective snapshots are taken before ResetRunState(true) on the
            // next lines, so they read the state of the round that just ended.
            MoonContractRoundEndState.CaptureCurrentOutcomeIfMissing("ship leave");
            MoonContractRoundEndState.CaptureSideObjectiveSnapshot("ship leave");
            MoonContractState.ResetRunState(true);
            MoonContractState.NoteForcedContractShipLeft();
        }

        /// <summary>
        /// Priority.VeryHigh puts this ahead of MoonContractEndOfRoundPatch.Prefix, which patches
        /// the same RPC at default priority, so the preview is closed before round-end capture
        /// begins.
        /// </summary>
        [HarmonyPatch(nameof(StartOfRound.EndOfGameClientRpc))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyBefore(UpgradesPluginGuid)]
        static void EndOfGameClientRpc_ClosePreview()
        {
            PerformanceReportPreview.CloseIfOpen("end game rpc");
        }

        /// <summary>
        /// The method-level HarmonyPatch names HUDManager, overriding the class-level StartOfRound
        /// target for this method only; the same applies to the Disconnect patch below.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyBefore(UpgradesPluginGuid)]
        static void FillEndGameStats_ClosePreview()
        {
            PerformanceReportPreview.CloseIfOpen("fill endgame stats");
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Disconnect_ClosePreview()
        {
            PerformanceReportPreview.CloseIfOpen("disconnect");
            // On disconnect the endgame stats speed is released as well, since no end-of-game path
            // will run to do it.
            ContractPerformanceReportUi.ReleaseEndgameStatsSpeed("disconnect");
        }
    }

    /// <summary>
    /// Temporarily replaces the current level's dungeonFlowTypes with an approved pool during
    /// GenerateNewFloor for Blackout Audit and Shadow Raid, and restores the original array
    /// afterwards.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
    static class BlackoutDungeonFlowPatch
    {
        /// <summary>
        /// Level whose pool was swapped; null means no swap is active, which is what Restore
        /// checks.
        /// </summary>
        static SelectableLevel _overrideLevel;
        /// <summary>
        /// The level's own flow array, held so Restore can put the exact reference back.
        /// </summary>
        static IntWithRarity[] _originalFlows;
        /// <summary>
        /// Last seed that produced the gate log; int.MinValue makes the first call log. A second
        /// generation with the same randomMapSeed does not log again.
        /// </summary>
        static int _floorGenerationGateLoggedSeed = int.MinValue;

        [HarmonyPrefix]
        static void Prefix(RoundManager __instance)
        {
            // Undo any swap left over before starting a new one; otherwise _originalFlows would be
            // overwritten with the override pool and the level's real pool would be lost.
            Restore();
            try
            {
                AuthoredPlacementCoverageReport.WriteReport("before floor generation");
                if (__instance == null || __instance.currentLevel == null) return;

                var contract = MoonContractState.GetCurrentContract();
                var dungeon = __instance.dungeonGenerator != null ? __instance.dungeonGenerator.Generator : null;
                // Falls back to seed 0 when StartOfRound.Instance is absent.
                var seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
                if (seed != _floorGenerationGateLoggedSeed)
                {
                    _floorGenerationGateLoggedSeed = seed;
                    ContractsBootstrap.Log?.LogInfo("[MoonContracts] Floor generation contract gate: " +
                        $"roundLevel={MoonContractState.GetLevelDebugName(__instance.currentLevel)}, " +
                        $"{MoonContractState.GetCurrentContractDebugContext()}, " +
                        $"factorySizeMultiplier={__instance.currentLevel.factorySizeMultiplier:0.###}, " +
                        $"mapSizeMultiplier={__instance.mapSizeMultiplier:0.###}, " +
                        $"incomingDungeonSize={(dungeon != null ? dungeon.LengthMultiplier.ToString("0.###") : "<no generator>")}, " +
                        $"maxAttemptCount={(dungeon != null ? dungeon.MaxAttemptCount.ToString() : "<no generator>")}, " +
                        $"candidateFlows={(__instance.currentLevel.dungeonFlowTypes != null ? __instance.currentLevel.dungeonFlowTypes.Length : 0)}.");
                }

                IntWithRarity[] flows;
                string reason;
                string name;
                if (contract == MoonContractType.BlackoutAudit)
                {
                    // The scan cache is cleared before building the Blackout pool, so the pool is
                    // built from a fresh scan.
                    MoonContractState.ClearBlackoutFlowScanCache();
                    if (!MoonContractState.TryBuildBlackoutApprovedDungeonPool(__instance, out flows, out reason))
                    {
                        ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Blackout Audit could not force an approved interior: {reason}.");
                        // On a failed pool build only a warning is logged and vanilla flows are
                        // left untouched; generation continues with the normal interior pool.
                        return;
                    }
                    name = "Blackout Audit";
                }
                else if (contract == MoonContractType.ShadowRaid)
                {
                    if (!MoonContractState.TryBuildShadowRaidApprovedDungeonPool(__instance, out flows, out reason))
                    {
                        ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Shadow Raid could not force an authored interior: {reason}.");
                        return;
                    }
                    name = "Shadow Raid";
                }
                else
                {
                    // Any other contract returns here without swapping, so Restore has nothing to
                    // undo.
                    return;
                }

                // Level and original array are stored before assignment, and Restore writes to
                // this stored level object even if currentLevel changes later.
                _overrideLevel = __instance.currentLevel;
                _originalFlows = __instance.currentLevel.dungeonFlowTypes;
                __instance.currentLevel.dungeonFlowTypes = flows;
                if (contract == MoonContractType.ShadowRaid)
                {
                    MoonContractState.ClearBlackoutFlowScanCache();
                    // Shadow Raid also injects authored tile rules for the approved flows; they
                    // are removed by the finalizers here and by the FinishGeneratingLevel postfix
                    // below.
                    AuthoredInteriorTileInjectionService.ApplyForApprovedFlows(__instance, flows, false, "blacksite-container");
                }
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] {name} forcing approved interior pool for {__instance.currentLevel.PlanetName}: {reason}.");
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so vanilla generation still runs; a swap made before
                // the throw is still reverted by Postfix or Finalizer.
                ContractsBootstrap.Log?.LogError($"[MoonContracts] Contract interior override failed before generation: {ex}");
            }
        }

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            // Flows are restored before the blackout power-off is applied to the generated floor.
            Restore();
            MoonContractState.ForceCurrentBlackoutPowerOff("floor generated", true);
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            // Harmony runs the finalizer whether or not generation threw; only the exception path
            // needs the extra tile-rule cleanup, because the normal path gets it from
            // FinishGeneratingLevel.
            if (__exception != null)
            {
                // Never leave module-owned tile rules in the process-global DunGen
                // tag registry if generation exits through an exception path.
                MoonContractState.ClearBlackoutFlowScanCache();
                AuthoredInteriorTileInjectionService.RestoreInjectedRules("generation finalizer");
            }
            // Restore returns early once _overrideLevel is null, so calling it after Postfix
            // already ran is harmless.
            Restore();
            // Returning the exception unchanged makes Harmony rethrow it, so the caller still sees
            // the failure.
            return __exception;
        }

        static void Restore()
        {
            if (_overrideLevel == null) return;
            _overrideLevel.dungeonFlowTypes = _originalFlows;
            _overrideLevel = null;
            _originalFlows = null;
        }
    }

    /// <summary>
    /// After the level finishes generating, injected tile rules are removed first and only then are
    /// Pest Control trap poses prepared.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
    static class BreachAuthoredTileInjectionCleanupPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            MoonContractState.ClearBlackoutFlowScanCache();
            AuthoredInteriorTileInjectionService.RestoreInjectedRules("finished generating level");
            PestControlTrapPlacer.PrepareAuthoredPoses();
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                MoonContractState.ClearBlackoutFlowScanCache();
                AuthoredInteriorTileInjectionService.RestoreInjectedRules("generation finalizer");
            }
            return __exception;
        }
    }

    /// <summary>
    /// Adjusts vanilla breaker spawn curves for Blackout Audit around SpawnMapObjects; Postfix and
    /// Finalizer both restore them.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnMapObjects))]
    static class BlackoutBreakerSpawnMapObjectPatch
    {
        [HarmonyPrefix]
        static void Prefix(RoundManager __instance)
        {
            try
            {
                if (MoonContractState.TryPrepareBlackoutVanillaBreakerSpawns(__instance, out var reason))
                {
                    ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout Audit prepared vanilla breaker spawns: {reason}.");
                }
                else if (MoonContractState.GetCurrentContract() == MoonContractType.BlackoutAudit)
                {
                    ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Blackout Audit could not prepare vanilla breaker spawns: {reason}.");
                }
            }
            catch (Exception ex)
            {
                // On an exception the curves are restored at once, so vanilla spawning is not run
                // with a half-prepared curve.
                MoonContractState.RestoreBlackoutVanillaBreakerSpawnCurves(__instance);
                ContractsBootstrap.Log?.LogError($"[MoonContracts] Blackout Audit breaker spawn preparation failed: {ex}");
            }
        }

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            MoonContractState.RestoreBlackoutVanillaBreakerSpawnCurves(__instance);
        }

        [HarmonyFinalizer]
        static Exception Finalizer(RoundManager __instance, Exception __exception)
        {
            // Defensive ordering cleanup: if a normal Postfix is not reached,
            // finalization still restores this round object.
            MoonContractState.RestoreBlackoutVanillaBreakerSpawnCurves(__instance);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshLightsList))]
    static class BlackoutRefreshLightsPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // Re-applies the blackout power-off after vanilla rebuilds its light list, then logs
            // the resulting interior power state.
            MoonContractState.ForceCurrentBlackoutPowerOff("lights list refreshed");
            MoonContractState.LogInteriorPowerState("lights list refreshed");
        }
    }

    [HarmonyPatch(typeof(BreakerBox), nameof(BreakerBox.SwitchBreaker))]
    static class BlackoutBreakerSwitchPatch
    {
        [HarmonyPostfix]
        static void Postfix(BreakerBox __instance, bool on)
        {
            // Only a switch to on is reported; turning a breaker off is ignored here.
            if (on)
            {
                MoonContractState.NotifyBreakerPowerRestored(__instance);
            }
        }
    }

    // Vanilla's player-initiated breaker switch is an AnimatedObjectTrigger.
    // Record the player who triggered a breaker switch so the resulting
    // breaker change can be attributed to them.
    [HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.TriggerAnimation))]
    static class BlackoutBreakerLocalTriggerPatch
    {
        [HarmonyPrefix]
        static void Prefix(AnimatedObjectTrigger __instance, PlayerControllerB playerWhoTriggered)
        {
            if (playerWhoTriggered == null || !BlackoutBreakerActorHooks.IsBreakerSwitch(__instance)) return;
            BlackoutBreakerActorLatch.Latch(playerWhoTriggered);
        }
    }

    [HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.UpdateAnimClientRpc))]
    static class BlackoutBreakerReplicatedTriggerPatch
    {
        [HarmonyPrefix]
        static void Prefix(AnimatedObjectTrigger __instance, int playerWhoTriggered)
        {
            if (playerWhoTriggered < 0 || !BlackoutBreakerActorHooks.IsBreakerSwitch(__instance)) return;
            BlackoutBreakerActorLatch.LatchByPlayerIndex(playerWhoTriggered);
        }
    }

    static class BlackoutBreakerActorHooks
    {
        /// <summary>
        /// Returns true only during Blackout Audit and only when a BreakerBox sits on the trigger
        /// or one of its parents. A throw is caught and counts as false, and the warning is logged
        /// once per gate key.
        /// </summary>
        internal static bool IsBreakerSwitch(AnimatedObjectTrigger trigger)
        {
            if (trigger == null || MoonContractState.GetCurrentContract() != MoonContractType.BlackoutAudit) return false;
            try { return trigger.GetComponentInParent<BreakerBox>() != null; }
            catch (Exception ex)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Blackout.breakerSwitchCheck"))
                {
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.Blackout] Breaker switch check threw {ex.GetType().Name}: {ex.Message}; this " +
                        "switch press is not credited to a player, so breaker progress may go unattributed; " +
                        "check for another mod that changes the breaker box or its switches; later failures this round are not logged.");
                }
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
    static class MoonContractTerminalTextPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after other TextPostProcess postfixes, so it
        /// annotates their final text; empty results are left alone.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Terminal __instance, ref string __result, TerminalNode node)
        {
            if (string.IsNullOrEmpty(__result)) return;
            if (IsMoonCatalogueNode(__instance, node))
            {
                AddCatalogueLabels(__instance, ref __result, false);
            }

            AppendPlanetInfoContract(ref __result, node);
        }

        /// <summary>
        /// Refreshes assignments, builds labels, then either inserts them plainly (detail rows, or
        /// no TextMeshPro screen to measure) or arranges them to fit the screen width. The ref text
        /// is only replaced on success; a throw leaves it as passed in.
        /// </summary>
        internal static void AddCatalogueLabels(Terminal terminal, ref string text, bool detailRows = false)
        {
            if (string.IsNullOrEmpty(text)) return;

            try
            {
                MoonContractState.RefreshAssignments("terminal moon catalogue");
                var labels = BuildCatalogueLabels(terminal);
                var screen = terminal?.screenText?.textComponent;
                if (detailRows || screen == null)
                {
                    text = MoonContractCatalogueFormatter.AddLabels(text, labels, detailRows);
                    return;
                }

                // margin.x and margin.z are the left and right TextMeshPro margins. With a
                // 500-wide rect and margins 10 and 15, availableWidth is 475, and a string whose
                // preferred width is 200 measures as 175. Negative margins count as zero in the
                // measurement but not in availableWidth.
                var margins = Mathf.Max(0f, screen.margin.x) + Mathf.Max(0f, screen.margin.z);
                var availableWidth = screen.rectTransform.rect.width - screen.margin.x - screen.margin.z;
                text = MoonContractCatalogueFormatter.AddArrangedLabels(
                    text,
                    labels,
                    availableWidth,
                    value => Mathf.Max(0f, screen.GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity).x - margins));
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.TerminalCompat] Failed to annotate moon catalogue: {ex.Message}");
            }
        }

        /// <summary>
        /// One entry per level object; aliases use a case-insensitive set, so names differing only
        /// in case collapse into one.
        /// </summary>
        sealed class CatalogueLevelIdentity
        {
            public CatalogueLevelIdentity(SelectableLevel level)
            {
                Level = level;
            }

            public SelectableLevel Level { get; }

            public HashSet<string> Aliases { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects levels from StartOfRound.levels, then the terminal catalogue, then each "route"
        /// noun whose result has a non-negative buyRerouteToMoon. Levels are merged by reference
        /// and labels keep first-seen order.
        /// </summary>
        static List<MoonContractCatalogueLabel> BuildCatalogueLabels(Terminal terminal)
        {
            var identities = new List<CatalogueLevelIdentity>();
            var startLevels = StartOfRound.Instance?.levels;
            if (startLevels != null)
            {
                foreach (var level in startLevels) AddLevelIdentity(identities, level);
            }
            if (terminal?.moonsCatalogueList != null)
            {
                foreach (var level in terminal.moonsCatalogueList) AddLevelIdentity(identities, level);
            }

            var route = terminal?.terminalNodes?.allKeywords
                ?.FirstOrDefault(keyword => keyword != null && keyword.isVerb
                    && string.Equals(keyword.word, "route", StringComparison.OrdinalIgnoreCase));
            if (route?.compatibleNouns != null)
            {
                foreach (var compatible in route.compatibleNouns)
                {
                    var result = compatible?.result;
                    if (result == null || result.buyRerouteToMoon < 0) continue;

                    var level = ResolveRouteLevel(startLevels, identities, result.buyRerouteToMoon);
                    // When the route target cannot be resolved, AddLevelIdentity returns null and
                    // that noun's alias is dropped.
                    var identity = AddLevelIdentity(identities, level);
                    if (identity != null && !string.IsNullOrWhiteSpace(compatible.noun?.word))
                        identity.Aliases.Add(compatible.noun.word.Trim());
                }
            }

            return identities
                .Select(identity => new MoonContractCatalogueLabel(
                    MoonContractState.GetDisplayNameForLevel(identity.Level),
                    MoonContractState.GetShortNameForLevel(identity.Level),
                    identity.Aliases))
                .ToList();
        }

        /// <summary>
        /// Linear search by reference, so the same level reached from several sources gains aliases
        /// instead of a second entry. Both the trimmed planet name and its numberless form are
        /// added.
        /// </summary>
        static CatalogueLevelIdentity AddLevelIdentity(List<CatalogueLevelIdentity> identities, SelectableLevel level)
        {
            if (level == null) return null;
            var identity = identities.FirstOrDefault(candidate => ReferenceEquals(candidate.Level, level));
            if (identity == null)
            {
                identity = new CatalogueLevelIdentity(level);
                identities.Add(identity);
            }

            if (!string.IsNullOrWhiteSpace(level.PlanetName))
            {
                identity.Aliases.Add(level.PlanetName.Trim());
                identity.Aliases.Add(MoonContractCatalogueFormatter.NumberlessMoonName(level.PlanetName));
            }
            return identity;
        }

        /// <summary>
        /// The value is tried first as an index into startLevels, then as a levelID in startLevels,
        /// then among the collected identities. With 10 start levels, 3 returns startLevels[3]
        /// whatever its levelID; with 2 start levels, 5 is looked up as levelID 5.
        /// </summary>
        static SelectableLevel ResolveRouteLevel(SelectableLevel[] startLevels, List<CatalogueLevelIdentity> identities, int routeIndex)
        {
            if (startLevels != null && routeIndex >= 0 && routeIndex < startLevels.Length)
                return startLevels[routeIndex];

            SelectableLevel level = startLevels?.FirstOrDefault(candidate => candidate != null && candidate.levelID == routeIndex);
            if (level == null)
            {
                level = identities.Select(identity => identity.Level)
                    .FirstOrDefault(candidate => candidate != null && candidate.levelID == routeIndex);
            }
            return level;
        }

        /// <summary>
        /// Matches when the node name contains both "moon" and "catalog" in any case, such as
        /// "MoonsCatalogue"; otherwise it compares the node with the special result of the "moons"
        /// keyword.
        /// </summary>
        static bool IsMoonCatalogueNode(Terminal terminal, TerminalNode node)
        {
            if (node == null) return false;

            var name = node.name ?? string.Empty;
            if (name.IndexOf("moon", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("catalog", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return terminal?.terminalNodes?.allKeywords
                ?.FirstOrDefault(keyword => keyword != null && string.Equals(keyword.word, "moons", StringComparison.OrdinalIgnoreCase))
                ?.specialKeywordResult == node;
        }

        static void AppendPlanetInfoContract(ref string text, TerminalNode node)
        {
            if (node == null || node.displayPlanetInfo < 0) return;
            // The check ignores case, so it also sees the "CONTRACT:" line this method appends and
            // keeps a second pass from adding it twice.
            if (text.IndexOf("Contract:", StringComparison.OrdinalIgnoreCase) >= 0) return;

            var levels = StartOfRound.Instance?.levels;
            SelectableLevel level = null;
            // displayPlanetInfo is known to be non-negative here, so only the upper bound is
            // checked; then, as in ResolveRouteLevel, it falls back to a levelID match.
            if (levels != null && node.displayPlanetInfo < levels.Length)
            {
                level = levels[node.displayPlanetInfo];
            }
            if (level == null && levels != null)
            {
                level = levels.FirstOrDefault(candidate => candidate != null && candidate.levelID == node.displayPlanetInfo);
            }

            // When no level object is found, the display name is looked up by the raw id instead.
            var moonName = level != null
                ? MoonContractState.GetDisplayNameForLevel(level)
                : MoonContractState.GetDisplayNameForLevelId(node.displayPlanetInfo);
            text += "\nCONTRACT: " + MoonContractCatalogueFormatter.FormatContractTag(moonName) + "\n";
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.UnloadSceneObjectsEarly))]
    static class MoonContractEscalationDepartureSweepPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // Postfix on vanilla's early unload, so deferred escalation teardown finishes after
            // vanilla's own sweep.
            MoonEscalationState.CompleteDeferredTeardown("vanilla end-of-round sweep");
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
    static class MoonContractEndOfRoundPatch
    {
        /// <summary>
        /// Default priority, so this runs after the VeryHigh preview-closing prefix on the same
        /// RPC; round-end objects are cleared before outcome and crew losses are captured.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(StartOfRound __instance, int bodiesInsured, int connectedPlayersOnServer)
        {
            ContractHUDManager.Instance?.Hide(immediate: false);
            ShadowRaidContract.RemoveReturnedDrillsFromShip("end game");
            SurveyDroneItem.DestroyLocalPlayerBeacons();
            SurveyDroneItem.RemoveAll("end game");

            MoonContractRoundEndState.CaptureCurrentOutcomeIfMissing("end game rpc");

            // Three connected players on the server give totalAtStart 4; with 1 living player,
            // lost is 3. The total is at least 1, and lost is clamped to 0 if livingPlayers
            // exceeds the total, or set to 0 when __instance is null.
            var totalAtStart = Mathf.Max(1, connectedPlayersOnServer + 1);
            var lost = __instance != null ? Mathf.Max(0, totalAtStart - __instance.livingPlayers) : 0;
            MoonContractRoundEndState.CaptureCrewLosses(
                lost,
                bodiesInsured,
                totalAtStart,
                "end game rpc");
            MoonContractRoundEndState.ApplyEndOfRoundEffects(true);
            MoonContractRoundStats.CaptureEndOfRound(lost, bodiesInsured, totalAtStart);
            // Run state is cleared last, after every capture above has read it.
            MoonContractState.ResetRunState();
        }
    }

    [HarmonyPatch]
    static class QuotaOverhaulPlayerCountPatch
    {
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
        [HarmonyPrefix]
        static void OnClientConnect_Prefix(StartOfRound __instance)
        {
            if (__instance == null) return;
            // Prefix, so it reads connectedPlayersAmount before vanilla's connect body runs; an
            // amount of 1 records 3.
            QuotaOverhaulRules.RecordCurrentPlayerCountForFirstQuota(Mathf.Max(1, __instance.connectedPlayersAmount + 2), "client connect");
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientDisconnect))]
        [HarmonyPostfix]
        static void OnClientDisconnect_Postfix()
        {
            // Postfix, so both counts are recorded after vanilla's disconnect handling has run.
            QuotaOverhaulRules.RecordCurrentPlayerCountForFirstQuota();
            QuotaOverhaulRules.RecordCurrentPlayerCountForMoon();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
        [HarmonyPostfix]
        static void StartGame_Postfix()
        {
            QuotaOverhaulRules.RecordCurrentPlayerCountForMoon();
        }
    }

    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    static class QuotaOverhaulSetNewProfitQuotaPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(TimeOfDay __instance, out int __state)
        {
            // The fulfilled-quota count read before vanilla's body is passed through __state to
            // the postfix; with a null instance it is 0.
            __state = __instance != null ? __instance.timesFulfilledQuota : 0;
            QuotaOverhaulRules.PrepareNextBaseQuotaAfterCompletion(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(TimeOfDay __instance, int __state)
        {
            QuotaOverhaulRules.ApplyPreparedRolloverQuota(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SyncNewProfitQuotaClientRpc))]
    static class QuotaOverhaulSyncNewProfitQuotaPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(ref int newProfitQuota)
        {
            QuotaOverhaulRules.OverrideSyncedRolloverQuota(ref newProfitQuota);
        }
    }
}
