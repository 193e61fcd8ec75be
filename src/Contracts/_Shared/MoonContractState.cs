/*
 * Gives every selectable moon a contract type for the current cycle and answers lookups by level
 * index, by levelID or by level object. RefreshAssignments rolls one seeded, weighted pick per
 * level. It then lays locked assignments over the rolled ones, and the server broadcasts the
 * result. Lookups lazily trigger a refresh when Assignments is empty. When this peer is not the
 * network authority, unresolved levels read as None. The class also holds state fields that the
 * blackout, containment, survey and whistleblower mechanics in its other partial parts use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.Whistleblower;
using ZENRIRIXCore.Diagnostics;
using Random = UnityEngine.Random;

namespace TelviVia.Contracts._Shared
{
    internal static partial class MoonContractState
    {
        private static Dictionary<string, List<string>> _constellationMoonMap;
        private const string AssignmentSnapshotMessage = "TelviVia.ContractAssignments.v3";
        private const string BlackoutZoneSnapshotMessage = "TelviVia.BlackoutZones.v1";
        private const string BlackoutSurgeMessage = "TelviVia.BlackoutSurge.v1";
        /// <summary>
        /// DisableCurrentContractForRound sets this to zero after it changes the current level's
        /// assignment.
        /// </summary>
        private static float _nextAssignmentSnapshotAt;
        private const string BlackoutFallbackBreakerNamePrefix = "BlackoutAuditFallbackBreakerBox";
        private const float BlackoutBreakerDefaultMountHeight = 1.15f;
        private const float BlackoutBreakerDefaultWallInset = 0.22f;
        private const float BlackoutBreakerMaxWallProbeDistance = 2.4f;
        private const float BlackoutBreakerMarkerMatchRadius = 2f;
        private const float BlackoutBreakerMaxPlanFloorGap = 1.25f;
        private static IndoorMapHazard[] _blackoutOriginalIndoorMapHazards;
        private static SelectableLevel _blackoutOriginalIndoorMapHazardsLevel;
        private const float BlackoutInitWarningIntervalSeconds = 5f;
        private static float _nextInitWarningAt;
        private static BlackoutFallbackInit _blackoutFallbackInit;
        private static bool _blackoutAwaitingHostBreakers;
        private const int BlackoutFixtureSweepLightsPerPass = 64;
        private static Light[] _blackoutFixtureSweepLights;
        private static Bounds[] _blackoutFixtureSweepTileBounds;
        private static HashSet<Light> _blackoutFixtureSweepSeenLights;
        private static int _blackoutFixtureSweepCursor;
        private static int _blackoutFixtureSweepAdded;
        private const float BlackoutBreakerDistressFallbackForward = 0.2f;
        private const float BlackoutBreakerDistressFallbackUp = 0.25f;
        private const float BlackoutBreakerDistressMaxForward = 0.4f;
        private const float BlackoutBreakerDistressMaxLateral = 0.3f;
        private const float BlackoutBreakerDistressMaxVertical = 0.5f;
        private const float BlackoutBreakerBodyRendererMaxSize = 1.6f;
        private static bool _blackoutPowerForced;
        private static bool _blackoutForceInProgress;
        private static float _blackoutNextPowerForceTime;
        private static float _blackoutZoneEnforceUntil;
        private static float _blackoutNextAmbientPulseTime;
        private static float _blackoutAmbientPulseEndTime;
        private const int BlackoutNightVisionSlotsPerPass = 4;
        private static int _blackoutNightVisionSweepCursor;
        private const float BlackoutRestoreFlickerDelaySeconds = 0.2f;
        private const float BlackoutRestoreFlickerBatchSeconds = 0.05f;
        private const int BlackoutRestoreFlickerBatches = 4;
        private static float _blackoutRestoreFlickerNextTime;
        private static int _blackoutRestoreFlickerBatch;
        private static float _blackoutAmbientPulseStartTime;
        private const float BlackoutSurgePlayerBiasRadius = 14f;
        private const float BlackoutSurgePlayerBiasChance = 0.75f;
        private const float BlackoutUnresolvedWarnSeconds = 30f;
        private static List<BreakerBox> _blackoutSnapshotRebuildBreakers;
        private static List<bool> _blackoutSnapshotRebuildRestored;
        private static bool _blackoutInitialized;
        private static BreakerBox _blackoutBreaker;
        private static bool _blackoutCompleted;
        private static bool _blackoutUnsupportedThisRound;
        private static bool _whistleblowerExtracted;
        private static bool _blacksiteDepartureHandlerRegistered;
        private static bool _containmentStarted;
        private static bool _containmentCompleted;
        private static float _containmentInsideSeconds;
        private static float _containmentNextWaveTime;
        private static float _containmentNextUpdateTime;
        private static float _containmentLastUpdateTime;
        private static float _containmentEntryTime;
        private static float _containmentLockdownWarningTime;
        private static float _containmentLockdownStartTime;
        private static float _containmentNextPowerRestoreTime;
        private static BreakerBox _containmentBreakerBox;
        private const float ContainmentWaveAlarmPulseSeconds = 7f;
        private static int _containmentWave;
        private static int _containmentPendingWaveSpawns;
        private static int _containmentPendingWaveNumber;
        private static int _containmentPendingWaveSpawned;
        private static int _containmentCreditedWave;
        private static System.Random _containmentRandom;
        private static List<ContainmentEnemyCandidate> _containmentEnemyPool;
        private static List<EnemyVent> _containmentVents;
        private static bool _containmentLockdownLinePlayed;
        private static bool _containmentLockedDown;
        private static bool _containmentEndSequencePlayed;
        private static bool _containmentPowerRestored;
        private static bool _runResetDeferralPending;
        internal const string ReturnObjectiveText = "Return to orbit";
        internal const string ReturnObjectiveKey = "contract.return";
        private static bool _poweredLightAnimatorsAbsentThisRound;
        private const string BlackoutLocateKey = "blackout.locate";
        private static int _locateTileBoundsCount;
        private static Dungeon _locateTileBoundsDungeon;
        private static int _salvageKnownTotalValue;
        private static bool _surveyEmptyScanLogged;
        private static List<SurveyTarget> _surveyTargets;
        private static bool _surveyTargetsInitialized;
        private static bool _surveyDropshipCarrying;
        private static bool _surveyDronesDelivered;
        private static bool _surveyShipFallbackSpent;
        private static bool _surveyBeaconsInShip;
        private static bool _surveyBeaconGrabbed;
        private static System.Reflection.MethodInfo _surveyDropshipLandMethod;
        private static Transform _surveyExteriorEntrance;
        private static float _surveyExteriorEntranceRetryAt;
        private const float SurveyExteriorEntranceRetrySeconds = 2f;
        private const int MaxSurveyDrones = 8;
        private const int SurveyTileScanTilesPerPass = 8;
        private static List<Tile> _surveyScanSource;
        private static List<Tile> _surveyScanQualified;
        private static List<Vector3> _surveyScanEntrances;
        private static int _surveyScanCursor;
        private static bool _surveyBeaconsInShipHandlerRegistered;
        private const int ShipBeaconSettleFrames = 10;
        private const int ItemFloorMask = 268437760;
        private const float ShipBeaconSpacing = 0.6f;
        private const int ShipBeaconsPerRow = 4;
        private static int _markerTimingCount;
        private static float _nextMarkerTimingLogAt;
        private const double MarkerBreakdownAlwaysMilliseconds = 10d;
        private const int MechanicsStepRegisterHandler = 0;
        private const int MechanicsStepProgressionHandlers = 1;
        private const int MechanicsStepRoundEndBroadcast = 2;
        private const int MechanicsStepSnapshotBroadcast = 3;
        private const int MechanicsStepContractTransition = 4;
        private const int MechanicsStepContractBranch = 5;
        private static string _mechanicsBranchLabel;
        private const float WhistleblowerGuardSweepIntervalSeconds = 2f;
        private static float _nextWhistleblowerGuardSweepAt;
        private static WhistleblowerEnemyAI _whistleblowerEnemy;
        private static int _whistleblowerEscapeCount;
        private static bool _whistleblowerNeutralized;
        private const float WhistleblowerEnemyScanIntervalSeconds = 0.5f;
        private static float _nextWhistleblowerEnemyScanAt;
        private const int WhistleblowerCandidateRetainCount = 96;
        private const float WhistleblowerScanBudgetMilliseconds = 1.5f;
        private static GameObject[] _whistleblowerScanNodes;
        private static List<WhistleblowerSpawnCandidate> _whistleblowerScanBest;
        private static List<Vector3> _whistleblowerScanEntrances;
        private static Tile[] _whistleblowerScanTiles;
        private static int _whistleblowerScanCursor;
        private static bool _whistleblowerPlacementResolved;
        private static Vector3 _whistleblowerPlacementPosition;

        /// <summary>
        /// Puts the roll state back to its unset values. The int.MinValue sentinels make
        /// RolledAssignmentSeed rebuild the seed, and a different cycle key makes the next in-ship
        /// refresh roll again. ReleaseRunResetGuard runs last, so a lobby reset also clears that
        /// guard.
        /// </summary>
        internal static void ResetLobbyState()
        {
            Assignments.Clear();
            LockedAssignments.Clear();
            EffectRolls.Clear();
            _landedEffectRollKey = -1;
            _assignmentCycleKey = int.MinValue;
            _assignmentSeed = int.MinValue;
            ReleaseRunResetGuard();
        }

        /// <summary>
        /// Rerolls every level's contract from a seed derived from the cycle key. It logs the
        /// result and, on the server, broadcasts it. Callers pass force to reroll even when
        /// assignments already exist. They pass clearLocks to drop the pins set by
        /// LockContractForLevel and the record of ended one-shot contracts.
        /// </summary>
        internal static void RefreshAssignments(string reason, bool force = false, bool clearLocks = false)
        {
            // The snapshot handler is registered before any early return, so a client can still
            // receive the host's assignments even though it never rolls its own.
            TryRegisterAssignmentSnapshotHandler();
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.levels == null)
            {
                return;
            }

            // Clients connected to a host never roll. This leaves their Assignments untouched, and
            // lookups on them fall back to None for levels they do not hold.
            if (IsAssignmentAuthorityRemote())
            {
                return;
            }

            int cycleKey = BuildCycleKey(start);
            // Without force, existing assignments are only rerolled while in the ship phase and
            // only when the cycle key has changed. On a moon, or in orbit within the same cycle,
            // the current roll is kept.
            if (!force && Assignments.Count > 0)
            {
                if (!start.inShipPhase)
                {
                    return;
                }

                if (_assignmentCycleKey == cycleKey)
                {
                    return;
                }
            }

            // Clearing locks also clears the landed effect roll key and the ended one-shot
            // indices, so all three start fresh together.
            if (clearLocks)
            {
                _landedEffectRollKey = -1;
                LockedAssignments.Clear();
                EndedOneShotContractIndices.Clear();
            }

            // The old map is copied before clearing, so AssignmentsChangedFromPrevious can compare
            // the new roll against it.
            PreviousAssignments.Clear();
            foreach (KeyValuePair<int, MoonContractType> pair in Assignments)
            {
                PreviousAssignments[pair.Key] = pair.Value;
            }

            Assignments.Clear();
            _assignmentCycleKey = cycleKey;
            _assignmentSeed = BuildAssignmentSeed(start, cycleKey);
            ContractRollInputs inputs = new ContractRollInputs();
            // A failure in list validation is only logged, once per session. The roll below still
            // runs, because validation only produces warnings.
            try
            {
                ValidateContractLists(start, inputs);
            }
            catch (Exception ex)
            {
                if (LogGate.Once("Contracted.Config.validateFailed", LogScope.Session))
                {
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts.Config] Allow/deny list check threw " + ex.GetType().Name + ": " + ex.Message + "; the allow/deny lists are not checked on this re-roll; later failures are not logged; the contract roll is unaffected, so check the Contracted allow/deny list spelling by hand.");
                }
            }

            // Created only when some level gets None with a reason; LogAssignmentSnapshot accepts
            // it being null.
            Dictionary<int, string> noneReasons = null;
            for (int i = 0; i < start.levels.Length; i++)
            {
                SelectableLevel level = start.levels[i];
                if (level == null)
                {
                    continue;
                }

                // The assignment seed is passed in the parameter named cycleKey. The level's ID
                // and name hash are mixed in, so each moon rolls independently under one seed.
                MoonContractType contract = PickContractForLevel(level, _assignmentSeed, inputs, out string noneReason);
                if (noneReason != null)
                {
                    if (noneReasons == null)
                    {
                        noneReasons = new Dictionary<int, string>();
                    }

                    noneReasons[i] = noneReason;
                }

                // Each contract is stored under its array index and also under its levelID when
                // that differs and is still free. For example, index 5 with levelID 3 skips the
                // alias if index 3 already wrote key 3. Index 3 with levelID 5 writes key 5, but
                // index 5 overwrites it later, so the array index wins on a collision.
                Assignments[i] = contract;
                if (level.levelID >= 0 && level.levelID != i && !Assignments.ContainsKey(level.levelID))
                {
                    Assignments[level.levelID] = contract;
                }
            }

            // Locks are applied after the roll, so a contract pinned for the cycle survives
            // rerolls until clearLocks is passed.
            foreach (KeyValuePair<int, MoonContractType> locked in LockedAssignments)
            {
                Assignments[locked.Key] = locked.Value;
            }

            // The forced overlay and the effect-roll pruning run on the merged map, after the
            // rolled and locked entries are in place.
            ApplyForcedContractOverlay(start);
            DropUnheldEffectRolls();
            string message = string.Format("[MoonContracts] Refreshed assignments ({0}, cycle={1}, seed={2}, mapSeed={3}).", reason, cycleKey, _assignmentSeed, start.randomMapSeed);
            // Repeated refreshes that produce the same map log at Debug; only an actual change is
            // logged at Info.
            if (AssignmentsChangedFromPrevious())
            {
                ContractsBootstrap.Log?.LogInfo(message);
            }
            else
            {
                ContractsBootstrap.Log?.LogDebug(message);
            }

            LogAssignmentSnapshot(start, reason, noneReasons);
            // Only the server broadcasts. Offline play, where NetworkManager is null or not the
            // server, keeps the roll local.
            if (NetworkManager.Singleton?.IsServer ?? false)
            {
                SendAssignmentSnapshot();
            }

            MoonContractShipMonitor.RefreshCurrent();
        }

        /// <summary>
        /// Reports a change if the counts differ or if any current key is missing from the old map
        /// or maps to a different contract. Because the counts are equal by that point, checking
        /// one direction is enough.
        /// </summary>
        private static bool AssignmentsChangedFromPrevious()
        {
            if (PreviousAssignments.Count != Assignments.Count)
            {
                return true;
            }

            foreach (KeyValuePair<int, MoonContractType> pair in Assignments)
            {
                if (!PreviousAssignments.TryGetValue(pair.Key, out MoonContractType previous) || previous != pair.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes one line listing every non-None assignment, plus the current level even when it
        /// is None. For a None entry, the reason from the roll is appended, for example
        /// "4:&lt;level&gt;=None(zero weight)".
        /// </summary>
        private static void LogAssignmentSnapshot(StartOfRound start, string reason, Dictionary<int, string> noneReasons)
        {
            if (start?.levels == null)
            {
                return;
            }

            List<string> entries = new List<string>();
            for (int i = 0; i < start.levels.Length; i++)
            {
                SelectableLevel level = start.levels[i];
                if (level == null)
                {
                    continue;
                }

                Assignments.TryGetValue(i, out MoonContractType contract);
                // The cast to object compares references directly, skipping Unity's overloaded
                // equality operator.
                if (contract == MoonContractType.None && (object)level != start.currentLevel)
                {
                    continue;
                }

                string noneReason = null;
                bool hasNoneReason = contract == MoonContractType.None && noneReasons != null && noneReasons.TryGetValue(i, out noneReason);
                entries.Add(string.Format("{0}:{1}={2}{3}", i, FormatLevelForLog(level), contract, hasNoneReason ? "(" + noneReason + ")" : string.Empty));
            }

            string summary = entries.Count > 0 ? string.Join("; ", entries) : "no non-salvage assignments";
            ContractsBootstrap.Log?.LogInfo("[MoonContracts] Assignment snapshot (" + reason + "): " + GetCurrentContractDebugContext() + "; assignments=" + summary);
        }

        internal static MoonContractType GetCurrentContract()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.currentLevel == null)
            {
                return MoonContractType.None;
            }

            return GetContractForLevel(start.currentLevel);
        }

        /// <summary>
        /// True once the current level's key has an assignment, locked or rolled. Without one, only
        /// the authority (host or offline) counts as resolved, because it can roll locally. A
        /// client must wait for the host's data.
        /// </summary>
        internal static bool IsCurrentContractResolved()
        {
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            if (level == null)
            {
                return false;
            }

            int key = GetAssignmentKey(level);
            if (key >= 0 && (LockedAssignments.ContainsKey(key) || Assignments.ContainsKey(key)))
            {
                return true;
            }

            return !IsAssignmentAuthorityRemote();
        }

        internal static MoonContractType GetContractForLevel(int levelIndex)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.levels == null || levelIndex < 0 || levelIndex >= start.levels.Length)
            {
                return MoonContractType.None;
            }

            return GetContractForLevel(start.levels[levelIndex]);
        }

        /// <summary>
        /// When no level matches the ID, the ID itself is tried as an Assignments key. This works
        /// because RefreshAssignments also stores contracts under levelID aliases.
        /// </summary>
        internal static MoonContractType GetContractForLevelId(int levelId)
        {
            SelectableLevel level = FindLevelById(levelId);
            if (level != null)
            {
                return GetContractForLevel(level);
            }

            if (Assignments.Count == 0)
            {
                RefreshAssignments("lazy level id lookup", true, false);
            }

            if (Assignments.TryGetValue(levelId, out MoonContractType contract))
            {
                return contract;
            }

            return MoonContractType.None;
        }

        /// <summary>
        /// Precedence is a locked entry, then an assigned entry, then None on a client, and last a
        /// fresh local roll. An empty map first forces a refresh. On a client that refresh returns
        /// early, so it is retried on every call until assignments arrive.
        /// </summary>
        internal static MoonContractType GetContractForLevel(SelectableLevel level)
        {
            if (level == null)
            {
                return MoonContractType.None;
            }

            if (Assignments.Count == 0)
            {
                RefreshAssignments("lazy init", true, false);
            }

            int key = GetAssignmentKey(level);
            if (key >= 0 && LockedAssignments.TryGetValue(key, out MoonContractType locked))
            {
                return locked;
            }

            if (key >= 0 && Assignments.TryGetValue(key, out MoonContractType assigned))
            {
                return assigned;
            }

            if (IsAssignmentAuthorityRemote())
            {
                return MoonContractType.None;
            }

            // The fallback roll is not stored, and it ignores locks and the forced overlay. It is
            // deterministic for a given seed, level ID, planet name and configured weights.
            return PickContractForLevel(level, RolledAssignmentSeed(StartOfRound.Instance), new ContractRollInputs(), out _);
        }

        /// <summary>
        /// Uses the stored seed when a refresh has set one. Otherwise it derives the seed the
        /// refresh would build, without saving it.
        /// </summary>
        private static int RolledAssignmentSeed(StartOfRound start)
        {
            if (_assignmentSeed == int.MinValue)
            {
                return BuildAssignmentSeed(start, BuildCycleKey(start));
            }

            return _assignmentSeed;
        }

        /// <summary>
        /// Remote means a running network session where this peer is not the server. With no
        /// NetworkManager, or one that is not listening, this peer counts as the authority.
        /// </summary>
        private static bool IsAssignmentAuthorityRemote()
        {
            NetworkManager networkManager = NetworkManager.Singleton;
            return networkManager != null && networkManager.IsListening && !networkManager.IsServer;
        }

        internal static bool LockContractForLevel(int levelIndex, string reason)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.levels == null || levelIndex < 0 || levelIndex >= start.levels.Length)
            {
                return false;
            }

            return LockContractForLevel(start.levels[levelIndex], reason, string.Format("levelIndex={0}", levelIndex));
        }

        internal static bool LockContractForLevelId(int levelId, string reason)
        {
            SelectableLevel level = FindLevelById(levelId);
            if (level == null)
            {
                ContractsBootstrap.Log?.LogWarning(string.Format("[MoonContracts] Could not lock contract for levelId={0}; level was not found ({1}).", levelId, reason));
                return false;
            }

            return LockContractForLevel(level, reason, string.Format("levelId={0}", levelId));
        }

        /// <summary>
        /// Pins whatever the level currently resolves to, which may trigger a lazy roll first. It
        /// writes the pin to both Assignments and LockedAssignments under the assignment key only,
        /// not the levelID alias. A negative key refuses the lock and returns false.
        /// </summary>
        private static bool LockContractForLevel(SelectableLevel level, string reason, string source)
        {
            if (level == null)
            {
                return false;
            }

            int key = GetAssignmentKey(level);
            if (key < 0)
            {
                return false;
            }

            MoonContractType contract = GetContractForLevel(level);
            Assignments[key] = contract;
            LockedAssignments[key] = contract;
            ContractsBootstrap.Log?.LogInfo(string.Format("[MoonContracts] Locked contract for {0} at key={1}: {2} ({3}; {4}).", FormatLevelForLog(level), key, contract, source, reason));
            return true;
        }

        internal static bool IsContractLocked(SelectableLevel level)
        {
            int key = GetAssignmentKey(level);
            return key >= 0 && LockedAssignments.ContainsKey(key);
        }

        /// <summary>
        /// On a client, the host's verdict for this level wins when one is held. Otherwise the
        /// level is judged from local data.
        /// </summary>
        public static bool IsNoContractLevel(SelectableLevel level)
        {
            if (level == null)
            {
                return false;
            }

            if (HostNoContractVerdicts.TryGetRemoteVerdict(IsAssignmentAuthorityRemote(), FindLevelIndex(level), level.levelID, out bool verdict))
            {
                return verdict;
            }

            return IsNoContractLevelLocally(level);
        }

        /// <summary>
        /// A level presents as no-contract only when it resolved to None and is also flagged as a
        /// no-contract level. A plain None on a level that takes contracts still presents as
        /// Salvage.
        /// </summary>
        internal static bool PresentsNoContract(SelectableLevel level)
        {
            return level != null && GetContractForLevel(level) == MoonContractType.None && IsNoContractLevel(level);
        }

        /// <summary>
        /// The no-contract flag is only checked for None, so a real contract is never shown as
        /// no-contract.
        /// </summary>
        internal static MoonContractDefinition GetPresentationForLevel(SelectableLevel level)
        {
            MoonContractType contract = GetContractForLevel(level);
            return MoonContractNoContractRule.Present(contract, contract == MoonContractType.None && IsNoContractLevel(level));
        }

        internal static MoonContractDefinition GetPresentationForLevel(int levelIndex)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.levels == null || levelIndex < 0 || levelIndex >= start.levels.Length)
            {
                return MoonContractCatalog.Get(MoonContractType.None);
            }

            return GetPresentationForLevel(start.levels[levelIndex]);
        }

        /// <summary>
        /// If the ID matches no level, the catalog entry for the looked-up contract is used
        /// directly, and the no-contract rule is not applied.
        /// </summary>
        internal static MoonContractDefinition GetPresentationForLevelId(int levelId)
        {
            SelectableLevel level = FindLevelById(levelId);
            if (level != null)
            {
                return GetPresentationForLevel(level);
            }

            return MoonContractCatalog.Get(GetContractForLevelId(levelId));
        }

        /// <summary>
        /// All the name and description helpers below go through the presentation lookup, so
        /// no-contract levels show no-contract text instead of Salvage text.
        /// </summary>
        internal static string GetDisplayNameForLevel(int levelIndex)
        {
            return GetPresentationForLevel(levelIndex).DisplayName;
        }

        internal static string GetDisplayNameForLevelId(int levelId)
        {
            return GetPresentationForLevelId(levelId).DisplayName;
        }

        internal static string GetDisplayNameForLevel(SelectableLevel level)
        {
            return GetPresentationForLevel(level).DisplayName;
        }

        internal static string GetShortNameForLevel(int levelIndex)
        {
            return GetPresentationForLevel(levelIndex).ShortName;
        }

        internal static string GetShortNameForLevelId(int levelId)
        {
            return GetPresentationForLevelId(levelId).ShortName;
        }

        internal static string GetShortNameForLevel(SelectableLevel level)
        {
            return GetPresentationForLevel(level).ShortName;
        }

        internal static string GetGameplayDescriptionForLevel(int levelIndex)
        {
            return GetPresentationForLevel(levelIndex).GameplayDescription;
        }

        internal static string GetGameplayDescriptionForLevelId(int levelId)
        {
            return GetPresentationForLevelId(levelId).GameplayDescription;
        }

        /// <summary>
        /// Turns the current level's contract into Salvage for this round, but only if it still
        /// resolves to expectedContract. Otherwise it returns false and changes nothing. It then
        /// clears the round-start snapshot, refreshes the ship monitor and updates the HUD.
        /// </summary>
        internal static bool DisableCurrentContractForRound(MoonContractType expectedContract, string reason)
        {
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            if (level == null || GetContractForLevel(level) != expectedContract)
            {
                return false;
            }

            ClearCurrentAssignmentForRound(level);
            _nextAssignmentSnapshotAt = 0f;
            MoonContractRoundEndState.ClearRoundStartContractSnapshot(string.Format("{0} unsupported", expectedContract));
            MoonContractShipMonitor.RefreshCurrent();
            ContractHUDManager hud = ContractHUDManager.Instance;
            if (hud != null)
            {
                // The HUD is hidden only when nothing is left to show, meaning no contract and a
                // level that does not support Salvage. Otherwise it redraws with the fallback.
                if (GetCurrentContract() == MoonContractType.None && !CurrentLevelSupportsSalvageContract())
                {
                    hud.Hide(false);
                }
                else
                {
                    hud.ShowContract();
                }
            }

            ContractsBootstrap.Log?.LogWarning("[MoonContracts] " + MoonContractCatalog.Get(expectedContract).DisplayName + " disabled for this round: " + reason + ". Falling back to Salvage.");
            return true;
        }

        /// <summary>
        /// Writes None rather than removing the key. A missing key would make GetContractForLevel
        /// fall through to a fresh local roll that could pick the disabled contract again. The lock
        /// is removed under both the key and the levelID alias. Effect rolls are removed only under
        /// the key.
        /// </summary>
        private static void ClearCurrentAssignmentForRound(SelectableLevel level)
        {
            int key = GetAssignmentKey(level);
            if (key >= 0)
            {
                Assignments[key] = MoonContractType.None;
                LockedAssignments.Remove(key);
                EffectRolls.Remove(key);
            }

            if (level != null && level.levelID >= 0 && level.levelID != key)
            {
                Assignments[level.levelID] = MoonContractType.None;
                LockedAssignments.Remove(level.levelID);
            }
        }

        /// <summary>
        /// Checks the allow and deny lists of every selectable contract except None against known
        /// names. Each kind's name list is built once, on first need, and shared across contracts
        /// through the ref parameters.
        /// </summary>
        private static void ValidateContractLists(StartOfRound start, ContractRollInputs inputs)
        {
            ContractSelectionConfig selection = ContractsBootstrap.ContractSelection;
            if (selection == null)
            {
                return;
            }

            List<string> moonNames = null;
            List<string> interiorNames = null;
            List<string> constellationNames = null;
            for (int i = 0; i < ContractSelectionConfig.SelectableContracts.Length; i++)
            {
                MoonContractType contract = ContractSelectionConfig.SelectableContracts[i];
                ContractSelectionProfile profile = selection.Get(contract);
                if (profile == null || contract == MoonContractType.None)
                {
                    continue;
                }

                ValidateContractList(contract, profile.MoonAllowList, "moon", start, inputs, ref moonNames);
                ValidateContractList(contract, profile.MoonDenyList, "moon", start, inputs, ref moonNames);
                ValidateContractList(contract, profile.InteriorAllowList, "interior", start, inputs, ref interiorNames);
                ValidateContractList(contract, profile.InteriorDenyList, "interior", start, inputs, ref interiorNames);
                ValidateContractList(contract, profile.ConstellationAllowList, "constellation", start, inputs, ref constellationNames);
                ValidateContractList(contract, profile.ConstellationDenyList, "constellation", start, inputs, ref constellationNames);
            }
        }

        /// <summary>
        /// Each config entry is checked once per distinct value. The cache is written only after
        /// known names exist, so an entry checked before any names are available is checked again
        /// on a later refresh. Each unmatched name is reported with suggestions. For interiors,
        /// those suggestions have the text from the final '#' onward removed.
        /// </summary>
        private static void ValidateContractList(MoonContractType contract, ConfigEntry<string> entry, string kind, StartOfRound start, ContractRollInputs inputs, ref List<string> knownNames)
        {
            string value = entry?.Value;
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (ValidatedContractLists.TryGetValue(entry, out string validated) && string.Equals(validated, value, StringComparison.Ordinal))
            {
                return;
            }

            if (knownNames == null)
            {
                knownNames = BuildKnownListNames(kind, start, inputs);
            }

            if (knownNames.Count == 0)
            {
                return;
            }

            ValidatedContractLists[entry] = value;
            List<string> unmatched = ContractEligibilityService.UnmatchedEntries(ContractSelectionProfile.Split(value), knownNames);
            IReadOnlyCollection<string> suggestions = unmatched.Count > 0 && kind == "interior" ? StripFlowIds(knownNames) : knownNames;
            for (int i = 0; i < unmatched.Count; i++)
            {
                ContractConfigWarnings.ReportUnmatched(ContractsBootstrap.Log, contract.ToString(), entry.Definition.Key, kind, unmatched[i], suggestions);
            }
        }

        /// <summary>
        /// Keeps the text before the last '#', so "Name#2" becomes "Name". Names with no '#', or
        /// whose only '#' is the first character, are dropped from the suggestions.
        /// </summary>
        private static List<string> StripFlowIds(List<string> flowNames)
        {
            List<string> stripped = new List<string>(flowNames.Count);
            for (int i = 0; i < flowNames.Count; i++)
            {
                int separator = flowNames[i].LastIndexOf('#');
                if (separator > 0)
                {
                    stripped.Add(flowNames[i].Substring(0, separator));
                }
            }

            return stripped;
        }

        /// <summary>
        /// Moon names come from the levels' planet names, interior names from each dungeon flow
        /// index, and any other kind from the constellation keys in the roll inputs.
        /// </summary>
        private static List<string> BuildKnownListNames(string kind, StartOfRound start, ContractRollInputs inputs)
        {
            List<string> names = new List<string>();
            if (kind == "moon")
            {
                SelectableLevel[] levels = start?.levels;
                for (int i = 0; levels != null && i < levels.Length; i++)
                {
                    if (levels[i] != null && !string.IsNullOrWhiteSpace(levels[i].PlanetName))
                    {
                        names.Add(levels[i].PlanetName);
                    }
                }
            }
            else if (kind == "interior")
            {
                RoundManager roundManager = RoundManager.Instance;
                IndoorMapType[] flowTypes = roundManager?.dungeonFlowTypes;
                for (int i = 0; flowTypes != null && i < flowTypes.Length; i++)
                {
                    names.Add(GetDungeonFlowName(roundManager, i));
                }
            }
            else
            {
                names.AddRange(inputs.ConstellationMoonMap.Keys);
            }

            return names;
        }

        /// <summary>
        /// The seed is cycleKey XOR (levelID * 73856093) XOR the planet-name hash, since
        /// multiplication binds tighter than XOR. A level that cannot receive contracts returns
        /// None with no reason. An empty pool or a zero total weight returns None with a logged
        /// reason.
        /// </summary>
        private static MoonContractType PickContractForLevel(SelectableLevel level, int cycleKey, ContractRollInputs inputs, out string noneReason)
        {
            noneReason = null;
            if (!CanReceiveContract(level))
            {
                return MoonContractType.None;
            }

            System.Random random = new System.Random(cycleKey ^ level.levelID * 73856093 ^ StableHash(level.PlanetName));
            List<KeyValuePair<MoonContractType, int>> pool = BuildWeightedContractPool(level, inputs);
            if (pool.Count == 0)
            {
                noneReason = "no eligible contract";
                return MoonContractType.None;
            }

            int totalWeight = pool.Sum(entry => entry.Value);
            if (totalWeight <= 0)
            {
                noneReason = "zero weight";
                return MoonContractType.None;
            }

            // The weights are walked cumulatively. With a pool of None=2, Survey=1 and Payload=1,
            // the total is 4 and the roll is 0 to 3: 0 and 1 pick None, 2 picks Survey and 3 picks
            // Payload.
            int roll = random.Next(0, totalWeight);
            int cumulative = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                cumulative += pool[i].Value;
                if (roll < cumulative)
                {
                    return pool[i].Key;
                }
            }

            return pool[pool.Count - 1].Key;
        }

        /// <summary>
        /// None is always assignable. Any other contract needs the level to accept contracts and
        /// pass the eligibility rules, and Blackout Audit needs its own extra level check as well.
        /// Rejections are logged only at Debug.
        /// </summary>
        private static bool IsContractAssignableForLevel(SelectableLevel level, MoonContractType contract, ContractRollInputs inputs)
        {
            if (contract == MoonContractType.None)
            {
                return true;
            }

            if (!CanReceiveContract(level))
            {
                return false;
            }

            ContractEligibilityDecision decision = EvaluateContractEligibility(level, contract, inputs, null, false);
            if (!decision.Allowed)
            {
                ContractsBootstrap.Log?.LogDebug(string.Format("[MoonContracts.Eligibility] {0} rejected on '{1}': {2} ({3}).", contract, level?.PlanetName, decision.Reason, decision.Detail));
                return false;
            }

            return contract != MoonContractType.BlackoutAudit || IsBlackoutAssignableForLevel(level);
        }

        /// <summary>
        /// Only contracts with positive weight that pass the eligibility checks enter the pool.
        /// Pool order follows the weight dictionary's enumeration order, which decides which
        /// contract each roll value lands on.
        /// </summary>
        private static List<KeyValuePair<MoonContractType, int>> BuildWeightedContractPool(SelectableLevel level, ContractRollInputs inputs)
        {
            Dictionary<MoonContractType, int> weights = BuildConfiguredContractWeights(level, inputs);
            List<KeyValuePair<MoonContractType, int>> pool = new List<KeyValuePair<MoonContractType, int>>();
            foreach (KeyValuePair<MoonContractType, int> weight in weights)
            {
                if (weight.Value > 0 && IsContractAssignableForLevel(level, weight.Key, inputs))
                {
                    pool.Add(new KeyValuePair<MoonContractType, int>(weight.Key, weight.Value));
                }
            }

            return pool;
        }

        /// <summary>
        /// The base weights come from the selection config. Without that config, a built-in default
        /// is used that gives None weight 2 and every other contract weight 1. Constellation
        /// overrides are then applied, and moon overrides after them.
        /// </summary>
        private static Dictionary<MoonContractType, int> BuildConfiguredContractWeights(SelectableLevel level, ContractRollInputs inputs)
        {
            Dictionary<MoonContractType, int> weights = ContractsBootstrap.ContractSelection != null
                ? ContractsBootstrap.ContractSelection.BuildBaseWeights()
                : ContractConfigRules.ParseContractWeights("None=2,Whistleblower=1,BlackoutAudit=1,ShadowRaid=1,ContainmentBreach=1,Survey=1,Payload=1,PestControl=1,WasteDisposal=1,LguDataRetrieval=1,LguExtermination=1,LguExtraction=1,LguExorcism=1,LguDefusal=1");
            ApplyConstellationWeightOverrides(level, weights, inputs);
            ApplyMoonWeightOverrides(level, weights, inputs);
            return weights;
        }

        /// <summary>
        /// Every moon key that matches the planet name applies its overrides, in dictionary order,
        /// so one level can take overrides from several matching entries.
        /// </summary>
        private static void ApplyMoonWeightOverrides(SelectableLevel level, Dictionary<MoonContractType, int> weights, ContractRollInputs inputs)
        {
            if (level == null || weights == null)
            {
                return;
            }

            foreach (KeyValuePair<string, Dictionary<MoonContractType, int>> moonWeights in inputs.MoonWeights)
            {
                if (ContractConfigRules.NameMatches(level.PlanetName, moonWeights.Key))
                {
                    ApplyWeightOverrides(weights, moonWeights.Value);
                }
            }
        }
    }
}
