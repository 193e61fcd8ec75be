/*
 * Keeps the per-round runtime side of the moon contracts: resetting run state, advancing the
 * active contract each frame, and building the effect rolls and summaries that previews and the
 * landing read. Each frame, UpdateActiveContractMechanics times a fixed sequence: it ensures the
 * network handlers exist, ticks the round-end broadcast and the effect runtime, sends the host's
 * snapshots, and then, only while the ship is landed, hands off to the updater of the current
 * contract type. ResetRunState clears the static fields of the class and calls the reset of each
 * contract subsystem, at most once per round key. PrimeCurrentContractForRound releases that guard
 * and freezes the effect roll. Parsed effect tables and rolled effects are cached in dictionaries
 * keyed by config identity and by assignment key, and a cached entry is reused until its inputs
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Contracts.ContainmentBreach;
using TelviVia.Contracts.Lgu;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement.Authored;
using TelviVia.Facility.Lockdown;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Moons;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.AI;

namespace TelviVia.Contracts._Shared
{
    // Contract roll, assignment/round state, effects, lifecycle publish.
    internal static partial class MoonContractState
    {
        /// <summary>
        /// Weighted random pick over the containment pool, with each candidate's Rarity as its
        /// weight. Example: rarities 3 and 1 give a total of 4, and Next(4) returns 0..3. A pick of
        /// 0-2 falls on the first candidate, and a pick of 3 becomes 3-3=0 at the second, which is
        /// below 1. Returns -1 when the pool or the random source is missing, or when the weights
        /// add up to nothing usable.
        /// </summary>
        private static int PickContainmentEnemyIndex()
        {
            // The pool and the random source are only filled while a containment round is set up,
            // and ResetRunState nulls both.
            if (_containmentEnemyPool == null || _containmentEnemyPool.Count == 0 || _containmentRandom == null)
            {
                return -1;
            }

            int totalRarity = 0;
            for (int i = 0; i < _containmentEnemyPool.Count; i++)
            {
                totalRarity += _containmentEnemyPool[i].Rarity;
            }

            // Random.Next throws on a negative bound, and a total of zero leaves nothing to
            // choose, so both cases count as no enemy.
            if (totalRarity <= 0)
            {
                return -1;
            }

            int pick = _containmentRandom.Next(totalRarity);
            for (int i = 0; i < _containmentEnemyPool.Count; i++)
            {
                ContainmentEnemyCandidate candidate = _containmentEnemyPool[i];
                if (pick < candidate.Rarity)
                {
                    return candidate.EnemyIndex;
                }

                pick -= candidate.Rarity;
            }

            // Returns the last candidate if the walk finishes without matching.
            return _containmentEnemyPool[_containmentEnemyPool.Count - 1].EnemyIndex;
        }

        /// <summary>
        /// Uniform pick over the cached vents, using the same random source as the enemy pick.
        /// Returns null when there are no vents.
        /// </summary>
        private static EnemyVent PickContainmentVent(RoundManager round)
        {
            if (_containmentVents == null || _containmentVents.Count == 0)
            {
                return null;
            }

            int index = _containmentRandom.Next(_containmentVents.Count);
            return _containmentVents[index];
        }

        /// <summary>
        /// Collects the enemies that were added to round.SpawnedEnemies after the caller recorded
        /// beforeCount. The caller must read the count before spawning, and the new spawns must be
        /// appended at the end of the list. Null slots are skipped, so captured may hold fewer than
        /// the growth in the count.
        /// </summary>
        private static void CaptureContainmentEnemies(RoundManager round, int beforeCount, List<EnemyAI> captured)
        {
            if (round.SpawnedEnemies == null || round.SpawnedEnemies.Count <= beforeCount)
            {
                return;
            }

            for (int i = beforeCount; i < round.SpawnedEnemies.Count; i++)
            {
                EnemyAI enemy = round.SpawnedEnemies[i];
                if (enemy == null)
                {
                    continue;
                }

                captured.Add(enemy);
            }
        }

        /// <summary>
        /// True as soon as one player slot that is controlled and alive is inside the facility.
        /// Empty, uncontrolled and dead slots never count, and a missing player array gives false.
        /// </summary>
        private static bool AnyPlayerInsideFactory()
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || players.Length == 0)
            {
                return false;
            }

            foreach (PlayerControllerB player in players)
            {
                if (player == null || !(player.isPlayerControlled) || player.isPlayerDead)
                {
                    continue;
                }
                if (player.isInsideFactory)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a round identity from the map seed and the level ID. A missing StartOfRound
        /// counts as seed 0, and a missing level counts as level -1.
        /// </summary>
        private static long GetRunResetRoundKey()
        {
            StartOfRound round = StartOfRound.Instance;
            int seed = round != null ? round.randomMapSeed : 0;
            int levelId = round?.currentLevel != null ? round.currentLevel.levelID : -1;
            // The seed fills the high 32 bits. The level ID goes through uint so that -1 becomes
            // 0xFFFFFFFF instead of sign-extending over the seed bits. Example: seed 5 and level 2
            // give 5<<32 ^ 2 = 21474836482.
            return ((long)seed << 32) ^ (uint)levelId;
        }

        /// <summary>
        /// Stores long.MinValue as the last key and clears the deferral flag, so the next
        /// ResetRunState compares against this sentinel instead of the current round's key.
        /// </summary>
        private static void ReleaseRunResetGuard()
        {
            _lastRunResetRoundKey = long.MinValue;
            _runResetDeferralPending = false;
        }

        /// <summary>
        /// The objective hints, the disconnect-only clears, the tile-bounds cache and the blackout
        /// flow scans reset on every call. All later steps sit behind the once-per-round guard.
        /// deferEntityTeardown is passed on to MoonEscalationState, and it also decides whether a
        /// later call in the same round may run again.
        /// </summary>
        internal static void ResetRunState(bool deferEntityTeardown = false)
        {
            ObjectiveHints.ObjectiveHintRuntime.ResetRunState();
            // Effect summaries and no-contract verdicts survive ordinary resets and are cleared
            // only when the session is disconnecting.
            if (MoonContractRunGate.Disconnecting)
            {
                AssignmentEffectSummaries.Clear();
                HostNoContractVerdicts.Clear();
                SentNoContractVerdicts.Clear();
            }

            _locateTileBoundsCount = 0;
            _locateTileBoundsDungeon = null;
            BlackoutFlowScans.Clear();

            // Once per round: a duplicate reset in the same round is skipped unless a
            // deferred teardown is still pending.
            long runResetRoundKey = GetRunResetRoundKey();
            // Example: a deferred call stores this round's key and sets pending to true. A later
            // non-deferred call in the same round gets runResetRetry, runs the full teardown and
            // stores pending false, so a third call in that round is skipped.
            bool runResetRetry = !deferEntityTeardown && _runResetDeferralPending;
            if (runResetRoundKey == _lastRunResetRoundKey && !runResetRetry)
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts] Contract run state already reset for this round (deferEntityTeardown={deferEntityTeardown}); skipping duplicate reset.");
                return;
            }

            _lastRunResetRoundKey = runResetRoundKey;
            // Records whether this pass deferred entity teardown, which lets a later non-deferred
            // call redo it.
            _runResetDeferralPending = deferEntityTeardown;

            // From here down, each field returns to its unstarted value and each subsystem resets
            // its own state. Effect rolls and locked assignments are not touched here.
            BlackoutBreakerActorLatch.Clear();
            _containmentCreditedWave = 0;
            MoonEscalationState.ResetRunState(deferEntityTeardown);
            Payload.PayloadContract.ResetRunState();
            WasteDisposal.WasteDisposalContract.ResetRunState();
            PestControl.PestControlContract.ResetRunState();
            // Resetting the last seen contract makes the next active update treat the current
            // contract as a change, which runs the blackout cleanup and a whistleblower sweep with
            // contractChanged set.
            _lastRuntimeContract = MoonContractType.None;
            _nextWhistleblowerGuardSweepAt = 0f;
            WhistleblowerEnemySweepBuffer.Clear();
            WhistleblowerScanRejectedEnemies.Clear();
            _nextWhistleblowerEnemyScanAt = 0f;
            ClearWhistleblowerEnemyReference();
            _whistleblowerEscapeCount = 0;
            _whistleblowerNeutralized = false;
            _whistleblowerExtracted = false;
            _blacksiteDepartedPublished.Clear();
            ResetBlackoutRuntimeState("run reset");
            _salvageKnownTotalValue = 0;
            _containmentStarted = false;
            _containmentCompleted = false;
            _containmentInsideSeconds = 0f;
            _containmentNextWaveTime = 0f;
            _containmentNextUpdateTime = 0f;
            _containmentLastUpdateTime = 0f;
            _containmentEntryTime = 0f;
            _containmentLockdownWarningTime = 0f;
            _containmentLockdownStartTime = 0f;
            _containmentNextPowerRestoreTime = 0f;
            _containmentBreakerBox = null;
            _containmentWave = 0;
            _containmentPendingWaveSpawns = 0;
            _containmentPendingWaveNumber = 0;
            _containmentPendingWaveSpawned = 0;
            // With the random source, pool and vents nulled, PickContainmentEnemyIndex returns -1
            // and PickContainmentVent returns null until containment is set up again.
            _containmentRandom = null;
            _containmentEnemyPool = null;
            _containmentVents = null;
            _containmentLockdownLinePlayed = false;
            _containmentLockedDown = false;
            _containmentEndSequencePlayed = false;
            _containmentPowerRestored = false;
            ContainmentWaveHunter.ResetRunState();
            ContainmentBreachDirector.ResetDirector();
            InteriorAnchorService.ResetRunState();
            Facility.Interior.Placement.FixtureReservationRegistry.Clear();
            ShadowRaidContract.ResetRunState();
            AuthoredInteriorTileInjectionService.ResetRunState();
            AuthoredPlacementRoundReport.ResetRound();
            ResetSurveyTargetScan();
            ResetWhistleblowerPlacementScan();
            _surveyTargets = null;
            _surveyTargetsInitialized = false;
            _surveyEmptyScanLogged = false;
            _surveyDropshipCarrying = false;
            _surveyDronesDelivered = false;
            _surveyShipFallbackSpent = false;
            _surveyBeaconsInShip = false;
            _surveyBeaconGrabbed = false;
            LguContractRuntime.ResetRunState();
            ContractSpatialAudio.ResetRunState();
            BlacksiteAudioPolicy.ResetRunState();
            BlacksiteRuntimePrewarm.ResetRunState();
            CodeRebirthCrashedShipObjectiveState.ResetRunState();
            SideObjectiveState.ResetRunState();
            ShipPowerEscalationObjectiveState.ResetRunState();
        }

        // ─────────────────────────────────────────────────────────────
        // 5.  CONTRACT PROFILE + INTERIOR REROUTING
        // ─────────────────────────────────────────────────────────────
        internal static char GetCurrentRiskTier()
        {
            // With no current level, ResolveRiskTier receives an empty risk string, so the tier is
            // whatever that rule returns for it.
            return GetRiskTier(StartOfRound.Instance?.currentLevel);
        }

        internal static char GetRiskTier(SelectableLevel level)
        {
            // Reads the tier from the level's risk text through ContractConfigRules, so this
            // method and GetCurrentRiskTier always agree.
            return ContractConfigRules.ResolveRiskTier(level?.riskLevel ?? string.Empty);
        }

        internal static string GetCurrentContractDebugContext()
        {
            // Builds one log line with the level, the resolved contract and the contract's display
            // name. The contract is None when no level is loaded.
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            MoonContractType contract = level != null ? GetContractForLevel(level) : MoonContractType.None;
            return $"current={FormatLevelForLog(level)}, contract={contract}, display='{MoonContractCatalog.Get(contract).DisplayName}'";
        }

        internal static string GetLevelDebugName(SelectableLevel level)
        {
            return FormatLevelForLog(level);
        }

        internal static List<MoonContractObjective> GetCurrentObjectives()
        {
            return GetObjectives(GetCurrentContract());
        }

        /// <summary>
        /// Takes the contract's own objectives and, unless the contract is None or the list is
        /// empty, appends a final return objective. That objective shows 1/1 only when every
        /// earlier objective is complete and the ship is leaving. Example: with 2 of 2 complete it
        /// shows 0/1 while the ship waits and 1/1 once shipIsLeaving is set.
        /// </summary>
        internal static List<MoonContractObjective> GetObjectives(MoonContractType contractType)
        {
            List<MoonContractObjective> objectives = GetContractObjectives(contractType);
            if (contractType == MoonContractType.None || objectives == null || objectives.Count == 0)
            {
                return objectives;
            }

            // Count is at least 1 here, so the AND cannot stay true vacuously.
            bool allRequirementsComplete = true;
            for (int i = 0; i < objectives.Count; i++)
            {
                allRequirementsComplete &= objectives[i].IsComplete;
            }

            StartOfRound round = StartOfRound.Instance;
            bool shipLeaving = allRequirementsComplete && round != null && round.shipIsLeaving;
            objectives.Add(new MoonContractObjective(
                ReturnObjectiveText,
                shipLeaving ? 1 : 0,
                1,
                false,
                MoonContractObjectiveKind.Action,
                ReturnObjectiveKey,
                false,
                false));
            return objectives;
        }

        private static List<MoonContractObjective> GetContractObjectives(MoonContractType contractType)
        {
            // The five Lgu types share one runtime, which receives the type to tell them apart.
            switch (contractType)
            {
                case MoonContractType.Whistleblower:
                    return GetWhistleblowerObjectives();
                case MoonContractType.BlackoutAudit:
                    return GetBlackoutAuditObjectives();
                case MoonContractType.ShadowRaid:
                    return GetShadowRaidObjectives();
                case MoonContractType.ContainmentBreach:
                    return GetContainmentBreachObjectives();
                case MoonContractType.Survey:
                    return GetSurveyObjectives();
                case MoonContractType.Payload:
                    return Payload.PayloadContract.GetObjectives();
                case MoonContractType.WasteDisposal:
                    return WasteDisposal.WasteDisposalContract.GetObjectives();
                case MoonContractType.PestControl:
                    return PestControl.PestControlContract.GetObjectives();
                case MoonContractType.LguDataRetrieval:
                case MoonContractType.LguExtermination:
                case MoonContractType.LguExtraction:
                case MoonContractType.LguExorcism:
                case MoonContractType.LguDefusal:
                    return Lgu.LguContractRuntime.GetObjectives(contractType);
                // Every type not listed, None included, gets the salvage objectives. For None,
                // GetObjectives returns that list without the return objective.
                default:
                    return GetSalvageObjectives();
            }
        }


        internal static void UpdateActiveContractMechanics()
        {
            // The elapsed time is charged in finally, so a frame whose update throws is still
            // counted against the shared budget for Time.frameCount.
            long frameBudgetStart = Stopwatch.GetTimestamp();
            try
            {
                UpdateActiveContractMechanicsCore();
            }
            finally
            {
                ContractRuntimeFrameBudget.Shared.Charge(
                    Time.frameCount,
                    ContractRuntimeFrameBudget.ElapsedMilliseconds(frameBudgetStart));
            }
        }

        private static void UpdateActiveContractMechanicsCore()
        {
            // Each MarkMechanicsStep records the time since the cursor under a step label and
            // returns the new cursor. The steps therefore time back to back, and a step that is
            // skipped adds nothing.
            long cursor = Stopwatch.GetTimestamp();

            // The handler registration and Ensure calls run every frame before any contract logic,
            // so messages and snapshots can be handled even while no contract is active.
            TryRegisterAssignmentSnapshotHandler();
            cursor = MarkMechanicsStep(MechanicsStepRegisterHandler, cursor);
            EnsureBlacksiteDepartureHandler();
            EnsureSurveyBeaconsInShipHandler();
            ContractProgressionNetwork.EnsureNetworkHandlers();
            cursor = MarkMechanicsStep(MechanicsStepProgressionHandlers, cursor);

            // The round-end broadcast and the effect runtime tick on every frame, including in
            // orbit, because they run before the activity check below.
            MoonContractRoundEndState.TickPendingRoundEndBroadcast();

            ContractEffectRuntime.Tick();
            cursor = MarkMechanicsStep(MechanicsStepRoundEndBroadcast, cursor);

            // Periodic replication for the host.
            if ((Unity.Netcode.NetworkManager.Singleton?.IsServer ?? false)
                && Time.realtimeSinceStartup >= _nextAssignmentSnapshotAt)
            {
                // Only the host replicates. The next send time is set before sending, so a failing
                // send is retried 5 seconds later instead of on every frame.
                _nextAssignmentSnapshotAt = Time.realtimeSinceStartup + 5f;
                SendAssignmentSnapshot();
                SendBlackoutZoneSnapshot();
                cursor = MarkMechanicsStep(MechanicsStepSnapshotBroadcast, cursor);
            }

            if (!IsContractRuntimeActive())
            {
                // Orbit, shutdown, and disconnect all route through this local check.
                if (HasInactiveBlackoutState())
                {
                    ClearInactiveBlackoutState("contract runtime inactive");
                }

                // Forgetting the contract here makes the first landed frame count as a transition,
                // and clearing the branch label keeps inactive frames out of the per-contract
                // timing.
                _lastRuntimeContract = MoonContractType.None;
                _nextWhistleblowerGuardSweepAt = 0f;
                _mechanicsBranchLabel = null;
                return;
            }

            MoonContractType currentContract = GetCurrentContract();
            HandleRuntimeContractTransition(currentContract);
            cursor = MarkMechanicsStep(MechanicsStepContractTransition, cursor);
            // Names the branch for the timing report. It is set before the switch and stays set
            // even for contract types with no case below.
            _mechanicsBranchLabel = currentContract.ToString();

            switch (currentContract)
            {
                case MoonContractType.BlackoutAudit:
                    UpdateBlackoutAudit();
                    break;

                case MoonContractType.ShadowRaid:
                    UpdateShadowRaidMarkerState();
                    break;

                case MoonContractType.Whistleblower:
                    UpdateWhistleblowerContract();
                    break;

                case MoonContractType.ContainmentBreach:
                    UpdateContainmentBreach();
                    break;

                case MoonContractType.Survey:
                    UpdateSurvey();
                    break;

                case MoonContractType.Payload:
                    Payload.PayloadContract.UpdateRuntime();
                    break;

                case MoonContractType.WasteDisposal:
                    // Only WasteDisposal runs inside a timing collection that records its
                    // sub-steps, and the scope is disposed as soon as its update returns. None and
                    // salvage fall through the switch with no update.
                    using (MoonContractTimingScope.Collection timing =
                        new MoonContractTimingScope.Collection(MoonContractRuntimePatch.SubStepRecorder))
                    {
                        WasteDisposal.WasteDisposalContract.UpdateRuntime();
                    }
                    break;

                case MoonContractType.PestControl:
                    PestControl.PestControlContract.UpdateRuntime();
                    break;

                case MoonContractType.LguDataRetrieval:
                case MoonContractType.LguExtermination:
                case MoonContractType.LguExtraction:
                case MoonContractType.LguExorcism:
                case MoonContractType.LguDefusal:
                    Lgu.LguContractRuntime.UpdateRuntime(currentContract);
                    break;
            }

            MarkMechanicsStep(MechanicsStepContractBranch, cursor);
        }

        private static void HandleRuntimeContractTransition(MoonContractType currentContract)
        {
            // Runs once per active frame. Leftover blackout state is cleared whenever the active
            // contract is not BlackoutAudit, and the whistleblower guard sweep runs when
            // ShouldRunWhistleblowerGuardSweep allows it.
            bool contractChanged = _lastRuntimeContract != currentContract;
            if (contractChanged)
            {
                // On a change, cleanup is skipped only when entering BlackoutAudit from another
                // contract. Example: None→BlackoutAudit keeps the state, BlackoutAudit→Survey
                // clears it, and Survey→Payload clears it.
                if (_lastRuntimeContract == MoonContractType.BlackoutAudit || currentContract != MoonContractType.BlackoutAudit)
                {
                    if (HasInactiveBlackoutState())
                    {
                        ClearInactiveBlackoutState($"contract changed from {_lastRuntimeContract} to {currentContract}");
                    }
                }

                _lastRuntimeContract = currentContract;
            }
            else if (currentContract != MoonContractType.BlackoutAudit && HasInactiveBlackoutState())
            {
                // With an unchanged contract other than BlackoutAudit, any blackout state that
                // appears later is still cleared on the next frame.
                ClearInactiveBlackoutState($"active contract is {currentContract}");
            }

            // contractChanged is passed so that the sweep check can respond to a new contract as
            // well as to its own throttle.
            if (ShouldRunWhistleblowerGuardSweep(currentContract, contractChanged))
            {
                // Throttled sweep: late spawn paths can add roamers after activation.
                RemoveWhistleblowerFromLevelSpawnPools(currentContract);
                RemoveNonContractWhistleblowers(currentContract);
            }
        }

        private static bool IsContractRuntimeActive()
        {
            // The contract runtime is active only after landing and before the ship starts
            // leaving. Any of the three phase flags switches it off, and so does a missing
            // StartOfRound.
            StartOfRound round = StartOfRound.Instance;
            return round != null
                && !round.inShipPhase
                && !round.shipIsLeaving
                && round.shipHasLanded;
        }

        internal static void PrimeCurrentContractForRound()
        {
            // A full-round boundary: the next run reset is not a duplicate.
            ReleaseRunResetGuard();
            // The guard is released first, so a run reset issued after priming in this round is
            // handled as new. Per-contract priming then runs, and the effect roll is frozen last.
            MoonContractType contract = GetCurrentContract();
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Priming round contract: {GetCurrentContractDebugContext()}.");

            switch (contract)
            {
                case MoonContractType.BlackoutAudit:
                    // Resets the blackout power timer before the first audit update of the round.
                    _blackoutNextPowerForceTime = 0f;
                    if (IsContractRuntimeActive())
                    {
                        UpdateBlackoutAudit();
                    }
                    break;
                case MoonContractType.ContainmentBreach:
                    if (IsContractRuntimeActive())
                    {
                        EnsureContainmentInteriorPowerOn("round prime");
                        LockdownGates.EnsurePrepared();
                    }
                    break;
                case MoonContractType.Whistleblower:
                    if (IsContractRuntimeActive())
                    {
                        UpdateWhistleblowerContract();
                    }
                    break;
            }

            StartOfRound primedRound = StartOfRound.Instance;
            // Freezing happens even for None and for rounds that are not active yet. A null level
            // is passed through when no round is loaded.
            FreezeEffectRollForRound(primedRound != null ? primedRound.currentLevel : null);
        }

        internal static void WarnItemDropshipMemberMissing(string member, string effect)
        {
            // Warns at most once per missing member under the signature log scope, so a per-frame
            // caller does not flood the log.
            if (!ZENRIRIXCore.Diagnostics.LogGate.Once(
                "Contracted.ItemDropship." + member,
                ZENRIRIXCore.Diagnostics.LogScope.Signature))
            {
                return;
            }

            GameNetworkManager manager = GameNetworkManager.Instance;
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Dropship] ItemDropship.{member} was not found (game version {(manager != null ? manager.gameVersionNum.ToString() : "unknown")}); {effect}; check that Contracted supports this Lethal Company version.");
        }

        /// <summary>
        /// Clamps negative input to zero and shows whole minutes without wrapping into hours.
        /// Example: 125 gives "02:05", 3600 gives "60:00" and -4 gives "00:00".
        /// </summary>
        private static string FormatCountdown(int seconds)
        {
            seconds = Mathf.Max(0, seconds);
            int minutes = seconds / 60;
            int secs = seconds % 60;
            return $"{minutes:00}:{secs:00}";
        }

        /// <summary>
        /// Looks for a matching levelID first and returns the first match. If none matches, the ID
        /// is tried as an array index. Example: if the level IDs are 0, 1 and 3 and ID 2 is
        /// requested, the level at index 2 (ID 3) is returned.
        /// </summary>
        private static SelectableLevel FindLevelById(int levelId)
        {
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (levels == null)
            {
                return null;
            }

            foreach (SelectableLevel level in levels)
            {
                if (level != null && level.levelID == levelId)
                {
                    return level;
                }
            }

            if (levelId >= 0 && levelId < levels.Length && levels[levelId] != null)
            {
                return levels[levelId];
            }

            return null;
        }

        /// <summary>
        /// The key is the level's position in StartOfRound.levels, found by reference. A level
        /// missing from that array falls back to its levelID, and a null level gives -1. Index keys
        /// and ID fallbacks share one key space in the roll and summary maps.
        /// </summary>
        private static int GetAssignmentKey(SelectableLevel level)
        {
            int levelIndex = FindLevelIndex(level);
            if (levelIndex >= 0)
            {
                return levelIndex;
            }

            return level != null ? level.levelID : -1;
        }

        /// <summary>
        /// Matches by reference, not by levelID, so a different SelectableLevel instance with the
        /// same ID gives -1.
        /// </summary>
        internal static int FindLevelIndex(SelectableLevel level)
        {
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            if (level == null || levels == null)
            {
                return -1;
            }

            for (int i = 0; i < levels.Length; i++)
            {
                if (ReferenceEquals(levels[i], level))
                {
                    return i;
                }
            }

            return -1;
        }

        private static string FormatLevelForLog(SelectableLevel level)
        {
            if (level == null)
            {
                return "<none>";
            }

            // Prefers the planet name. A blank planet name falls back to the asset name, and a
            // missing asset name falls back to "<unnamed>".
            string displayName = !string.IsNullOrWhiteSpace(level.PlanetName)
                ? level.PlanetName
                : level.name ?? "<unnamed>";

            return $"{displayName} (index={FindLevelIndex(level)}, levelID={level.levelID}, asset='{level.name ?? "<unnamed>"}')";
        }

        /// <summary>
        /// Keeps only the dungeon flows on which the contract is eligible, judging each flow by its
        /// name. A null list, an empty list or the None contract returns the input unfiltered, or a
        /// new empty list when the input is null. Null entries are dropped without being reported.
        /// The result can be empty when every flow is rejected.
        /// </summary>
        private static List<IntWithRarity> FilterDungeonFlowsForContract(
            RoundManager round,
            SelectableLevel level,
            MoonContractType contract,
            List<IntWithRarity> entries,
            out string reason)
        {
            reason = string.Empty;
            if (entries == null || entries.Count == 0 || contract == MoonContractType.None)
            {
                return entries ?? new List<IntWithRarity>();
            }

            ContractSelectionProfile profile = ContractsBootstrap.ContractSelection?.Get(contract);

            // An interior allow list in the contract profile is enough to produce a reason, even
            // when no flow was removed.
            bool configuredInterior = profile != null && profile.InteriorAllows.Count > 0;
            List<IntWithRarity> filtered = new List<IntWithRarity>();
            List<string> skippedNames = new List<string>();
            // One ContractRollInputs instance is shared by every entry in this call.
            ContractRollInputs rollInputs = new ContractRollInputs();
            for (int i = 0; i < entries.Count; i++)
            {
                IntWithRarity entry = entries[i];
                if (entry == null)
                {
                    continue;
                }

                // Example: a flow type at index 4 named Level2Flow is judged as "Level2Flow#4".
                string dungeonName = GetDungeonFlowName(round, entry.id);
                ContractEligibilityDecision eligibility =
                    EvaluateContractEligibility(level, contract, rollInputs, dungeonName, false);
                if (!eligibility.Allowed)
                {
                    skippedNames.Add(dungeonName);
                    continue;
                }

                filtered.Add(entry);
            }

            // Example: with 3 entries and one rejected flow, the reason reads "interior config
            // kept 2/3 (filtered: Level2Flow#4)". Repeated names are listed once, compared without
            // regard to case.
            if (skippedNames.Count > 0 || configuredInterior)
            {
                reason = $"interior config kept {filtered.Count}/{entries.Count}";
                if (skippedNames.Count > 0)
                {
                    reason += " (filtered: " + string.Join(", ", skippedNames.Distinct(StringComparer.OrdinalIgnoreCase)) + ")";
                }
            }

            return filtered;
        }

        /// <summary>
        /// Returns "name#id" when the ID indexes a flow with a usable name. Returns just "#id" for
        /// a missing round, an out-of-range ID or a blank name, so two different IDs never share a
        /// label.
        /// </summary>
        private static string GetDungeonFlowName(RoundManager round, int dungeonTypeId)
        {
            if (round == null || round.dungeonFlowTypes == null || dungeonTypeId < 0 || dungeonTypeId >= round.dungeonFlowTypes.Length)
            {
                return $"#{dungeonTypeId}";
            }

            string name = round.dungeonFlowTypes[dungeonTypeId]?.dungeonFlow?.name;
            return string.IsNullOrWhiteSpace(name) ? $"#{dungeonTypeId}" : $"{name}#{dungeonTypeId}";
        }

        private static bool IsNoContractLevelLocally(SelectableLevel level)
        {
            // The one shared decision lives in Core; this is its Company policy adapter.
            return MoonExclusionRule.IsExcluded(level, true);
        }

        // Memoised EffectTable: parsed once per config value.
        internal static ContractEffectTable GetCachedContractEffectTable(
            BepInEx.Configuration.ConfigEntry<string> entry,
            ContractEffectDirection direction,
            bool quotaOverhaulFallback = false,
            bool withoutRewardXp = false)
        {
            // The cache key is the config definition, the entry's text (null read as empty) and
            // the XP flag. Editing the value therefore parses a new table, and the old entry stays
            // in the map. Warnings are logged only on the parse that creates an entry, because
            // cache hits return before the log loop.
            if (entry == null)
            {
                return null;
            }

            System.ValueTuple<BepInEx.Configuration.ConfigDefinition, string, bool> identity =
                new System.ValueTuple<BepInEx.Configuration.ConfigDefinition, string, bool>(
                    entry.Definition, entry.Value ?? string.Empty, withoutRewardXp);
            ContractEffectTable cached;
            if (EffectTables.TryGetValue(identity, out cached))
            {
                return cached;
            }

            List<string> warnings = new List<string>();
            ContractEffectTable parsed;
            // The XP-free variant is derived from the full table through a recursive call, so the
            // full table is cached first and both parse at most once.
            if (withoutRewardXp)
            {
                parsed = ContractEffectConfig.WithoutRewardXp(
                    GetCachedContractEffectTable(entry, direction, quotaOverhaulFallback, false),
                    warnings);
            }
            else
            {
                parsed = quotaOverhaulFallback
                    ? ContractEffectConfig.ParseQuotaOverhaulFallback(identity.Item2, direction, warnings)
                    : ContractEffectConfig.Parse(identity.Item2, direction, warnings);
            }

            EffectTables.Add(identity, parsed);
            foreach (string warning in warnings)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[{entry.Definition.Section}] {entry.Definition.Key}: {warning}");
            }

            return parsed;
        }

        /// <summary>
        /// The None contract gets the empty offer for its direction, and every direction other than
        /// Reward counts as a penalty. Otherwise the contract's optional override table and the
        /// shared per-tier table are both handed to Resolve for the given tier.
        /// </summary>
        internal static ContractEffectOffer GetContractEffectOffer(MoonContractType contract, char tier, ContractEffectDirection direction)
        {
            if (contract == MoonContractType.None)
            {
                return direction != ContractEffectDirection.Reward
                    ? EmptyPenaltyOffer
                    : EmptyRewardOffer;
            }

            ContractSelectionProfile profile = ContractsBootstrap.ContractSelection?.Get(contract);
            BepInEx.Configuration.ConfigEntry<string> overrideEntry = direction == ContractEffectDirection.Reward
                ? profile?.RewardEffectsOverride
                : profile?.PenaltyEffectsOverride;
            return ContractEffectConfig.Resolve(
                direction,
                tier,
                GetOfferTable(overrideEntry, direction, false),
                GetOfferTable(direction == ContractEffectDirection.Reward
                    ? ContractsBootstrap.ContractRewardEffectsByTier
                    : ContractsBootstrap.ContractPenaltyEffectsByTier, direction, false));
        }

        /// <summary>
        /// Returns the QuotaOverhaul fallback offer for the tier, or null when that config entry is
        /// missing.
        /// </summary>
        private static ContractEffectOffer GetQuotaOverhaulFallbackOffer(char tier,
            ContractEffectDirection direction)
        {
            ContractEffectTable fallback = GetOfferTable(direction == ContractEffectDirection.Reward
                    ? ContractsBootstrap.QuotaOverhaulRewardEffectsByTier
                    : ContractsBootstrap.QuotaOverhaulPenaltyEffectsByTier, direction, true);
            return fallback?.Get(tier);
        }

        /// <summary>
        /// When a reward table contains reward XP that cannot be paid now, the cached XP-free
        /// variant is returned in its place. Penalty tables always come back unchanged.
        /// </summary>
        private static ContractEffectTable GetOfferTable(
            BepInEx.Configuration.ConfigEntry<string> entry,
            ContractEffectDirection direction,
            bool quotaOverhaulFallback)
        {
            ContractEffectTable table = GetCachedContractEffectTable(entry, direction, quotaOverhaulFallback, false);
            if (direction == ContractEffectDirection.Reward
                && table != null
                && table.HoldsRewardXp
                && !ContractEffectRuntime.RewardXp.CanPay())
            {
                return GetCachedContractEffectTable(entry, direction, quotaOverhaulFallback, true);
            }

            return table;
        }

        internal static ContractEffectPlan GetContractEffectPlanForCurrentMoon(ContractEffectDirection direction, bool quotaOverhaulOwnsQuota)
        {
            return GetContractEffectPlanForLevel(StartOfRound.Instance?.currentLevel, direction, quotaOverhaulOwnsQuota);
        }

        internal static ContractEffectPlan GetContractEffectPlanForLevel(SelectableLevel level, ContractEffectDirection direction, bool quotaOverhaulOwnsQuota)
        {
            // Without a roll (no level, remote authority or no contract), the empty plan for the
            // direction is returned. Otherwise the roll is planned for this direction, and any
            // effects dropped because QuotaOverhaul owns the quota are counted.
            ContractEffectRoll roll = GetRolledEffects(level);
            if (roll == null)
            {
                return direction != ContractEffectDirection.Reward
                    ? EmptyPenaltyPlan
                    : EmptyRewardPlan;
            }

            int droppedQuotaOverhaulEffects;
            // The dropped-effect warning fires once for each contract, tier and direction.
            ContractEffectPlan plan = roll.Plan(direction, quotaOverhaulOwnsQuota, out droppedQuotaOverhaulEffects);
            if (droppedQuotaOverhaulEffects > 0
                && ZENRIRIXCore.Diagnostics.LogGate.Once(
                    $"Contracted.Effects.quotaOverhaulDropped.{roll.Contract}.{roll.Tier}.{direction}",
                    ZENRIRIXCore.Diagnostics.LogScope.Signature))
            {
                // Name the contract: droppedQuotaOverhaulEffects only counts the shortfall.
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Effects] QuotaOverhaul fallback for {MoonContractCatalog.Get(roll.Contract).DisplayName} " + $"tier {roll.Tier}: {droppedQuotaOverhaulEffects} effect(s) beyond 8 dropped.");
            }

            return plan;
        }

        internal static string GetContractEffectSummaryForLevel(SelectableLevel level, ContractEffectDirection direction)
        {
            // One summary built in one place (ContractEffectSummaryText); remote clients
            // read the replicated summary.
            string summaryText;
            // On remote clients the summary replicated for this assignment key is used as is. Only
            // the no-contract wording rule is applied on top of it.
            if (AssignmentEffectSummaries.TryGetRemoteSummary(
                    IsAssignmentAuthorityRemote(), GetAssignmentKey(level), direction, out summaryText))
            {
                return MoonContractNoContractRule.EffectSummary(
                    PresentsNoContract(level), StartOfRound.Instance?.isChallengeFile ?? false, summaryText);
            }

            // ownership.Yielded controls how the plan treats QuotaOverhaul, and MathOn controls
            // whether quota effects are kept at all.
            QuotaOwnership ownership = QuotaOverhaulRules.Ownership;
            ContractEffectPlan plan = GetContractEffectPlanForLevel(level, direction, ownership.Yielded);
            if (!ownership.MathOn)
            {
                // No quota math, no quota effects.
                plan = ContractEffectConfig.WithoutQuotaEffects(plan);
            }

            // Hazard Pay lives in this summary, never in the effect pool.
            int hazardPayPercent = direction == ContractEffectDirection.Reward
                && HazardPayRule.Pays(
                    GetContractForLevel(level) != MoonContractType.None,
                    true, // the contract's reward is what funds it
                    ownership.MathOn)
                && QuotaOverhaulRules.TryGetHazardPayPercent(level, out int hazardPay, out string _)
                ? hazardPay
                : 0;

            // The no-contract rule decides the final text. Both the host path and the remote path
            // pass through it, so they present levels without a contract the same way.
            return MoonContractNoContractRule.EffectSummary(
                PresentsNoContract(level),
                StartOfRound.Instance?.isChallengeFile ?? false,
                ContractEffectSummaryText.Build(plan, hazardPayPercent));
        }

        internal static string GetContractEffectSummaryForLevel(int levelIndex, ContractEffectDirection direction)
        {
            StartOfRound round = StartOfRound.Instance;
            // An index outside the level array gives an empty summary instead of throwing.
            if (round == null || round.levels == null || levelIndex < 0 || levelIndex >= round.levels.Length)
            {
                return string.Empty;
            }

            return GetContractEffectSummaryForLevel(round.levels[levelIndex], direction);
        }

        /// <summary>
        /// An unknown ID resolves to a null level, which gives the empty plan for the direction.
        /// </summary>
        internal static string GetContractEffectSummaryForLevelId(int levelId, ContractEffectDirection direction)
        {
            return GetContractEffectSummaryForLevel(FindLevelById(levelId), direction);
        }


        /// <summary>
        /// The capture count for the current risk tier comes from the balance config and is clamped
        /// by the capture-progress rules.
        /// </summary>
        internal static int GetPestControlCapturesRequiredForCurrentMoon()
        {
            return PestControl.PestControlCaptureProgress.ClampRequired(
                ContractsBootstrap.PestControlBalance.CaptureCount(GetCurrentRiskTier()));
        }

        private static ContractEffectRoll GetRolledEffects(SelectableLevel level)
        {
            // Only the assignment authority rolls effects, so remote clients get null here and
            // rely on the replicated summaries.
            if (level == null || IsAssignmentAuthorityRemote())
            {
                return null;
            }

            MoonContractType contract = GetContractForLevel(level);
            if (contract == MoonContractType.None)
            {
                return null;
            }

            int moonIndex = GetAssignmentKey(level);
            ContractEffectRoll existingRoll;
            // A cached roll made for a different contract on the same key is ignored and rerolled.
            if (EffectRolls.TryGetValue(moonIndex, out existingRoll)
                && existingRoll.Contract != contract)
            {
                existingRoll = null;
            }

            // Locked on landing: every preview and the landing sequence read
            // the same frozen result.
            if (existingRoll != null && moonIndex == _landedEffectRollKey)
            {
                return existingRoll;
            }

            // While the roll is not frozen, the offers are rebuilt on every call. The cached roll
            // is reused only when IsFrom confirms the tier and all four offers are the ones it was
            // made from, so a config change produces a new roll.
            char tier = GetRiskTier(level);
            ContractEffectOffer rewardEffects = GetContractEffectOffer(contract, tier, ContractEffectDirection.Reward);
            ContractEffectOffer rewardFallbackEffects = GetQuotaOverhaulFallbackOffer(tier, ContractEffectDirection.Reward);
            ContractEffectOffer penaltyEffects = GetContractEffectOffer(contract, tier, ContractEffectDirection.Penalty);
            ContractEffectOffer penaltyFallbackEffects = GetQuotaOverhaulFallbackOffer(tier, ContractEffectDirection.Penalty);
            if (existingRoll != null && existingRoll.IsFrom(tier, rewardEffects, rewardFallbackEffects, penaltyEffects, penaltyFallbackEffects))
            {
                return existingRoll;
            }

            // The cycle key stored at assignment is preferred. When it is unset (int.MinValue), a
            // key is built from the current StartOfRound, and it becomes the first input to the
            // roll seed together with the level, planet, contract, tier and save name.
            int cycleKey = _assignmentCycleKey != int.MinValue ? _assignmentCycleKey : BuildCycleKey(StartOfRound.Instance);
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            int rollSeed = ContractEffectRoll.Seed(
                cycleKey,
                level.levelID,
                level.PlanetName,
                contract,
                tier,
                networkManager != null ? networkManager.currentSaveFileName : null);
            ContractEffectRoll roll = ContractEffectRoll.Roll(
                contract,
                tier,
                rewardEffects,
                rewardFallbackEffects,
                penaltyEffects,
                penaltyFallbackEffects,
                rollSeed);
            // Rolls for key -1 (null level) are not cached and are rolled again on every call.
            if (moonIndex >= 0)
            {
                EffectRolls[moonIndex] = roll;
            }

            return roll;
        }

        private static void DropUnheldEffectRolls()
        {
            // The landed roll and locked assignments are still in use and are kept.
            UnheldEffectRollKeys.Clear();
            // Keys are gathered into a buffer first, because removing entries from the dictionary
            // while enumerating its keys would throw InvalidOperationException.
            foreach (int key in EffectRolls.Keys)
            {
                if (key != _landedEffectRollKey && !LockedAssignments.ContainsKey(key))
                {
                    UnheldEffectRollKeys.Add(key);
                }
            }

            for (int i = 0; i < UnheldEffectRollKeys.Count; i++)
            {
                EffectRolls.Remove(UnheldEffectRollKeys[i]);
            }
        }
    }
}
