/*
 * Keeps the server-driven state for per-round moon escalations: The Stranger, Blacksite Retrieval,
 * and calls into the Congregation state. UpdateRuntimeCore runs each frame, with a few preparation
 * steps on every peer; then, only on the server during a landed round, it rolls one escalation
 * kind and afterwards updates just that kind. ResetRunState clears all of it between runs and can
 * defer despawning spawned entities until CompleteDeferredTeardown runs. GetActiveObjectives and
 * ActiveTitle report whichever escalation is live, checking Stranger first, then Blacksite, then
 * Congregation. Each step is timed with Stopwatch timestamps passed to RecordRuntimeStep under a
 * label.
 */
using DunGen;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Payload;
using ZENRIRIXCore.Moons;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations.Congregation;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations._Shared
{
    internal static partial class MoonEscalationState
    {
        /// <summary>
        /// Set when ResetRunState is asked to defer entity teardown; CompleteDeferredTeardown acts
        /// only while it is true and clears it first, so a second call does nothing.
        /// </summary>
        private static bool _departureTeardownPending;

        // ----------------------------------------------------------------
        // Blacksite Retrieval — scheduled state and instance references.
        // ----------------------------------------------------------------

        private static bool _scheduled;
        /// <summary>
        /// Set when ScheduleBlacksiteRetrieval rejects the current contract or level; it stops
        /// further Blacksite updates and makes BlacksiteRaidPossibleThisRound false until
        /// ResetRunState clears it.
        /// </summary>
        private static bool _rollFailed;
        private static bool _active;
        private static bool _landingInProgress;
        private static bool _announcementShown;
        private static bool _complete;
        /// <summary>
        /// Time.time at which TryStartBlacksiteRetrieval is first attempted, set by
        /// ScheduleBlacksiteRetrieval to the current time plus the chosen delay.
        /// </summary>
        private static float _triggerTime;
        /// <summary>
        /// Compared with Time.time each frame while _landingInProgress is set; once 90 seconds have
        /// passed, the landing is aborted.
        /// </summary>
        private static float _landingStartTime;
        private static int _cratesTotal;
        private static int _cratesOpened;
        private static BlacksiteLandingPlan _pendingPlan;
        private static Vector3 _pendingOutsideMain;
        private static Vector3 _pendingInsideMain;
        private static Vector3 _pendingInsideFireExit;
        private static Vector3 _pendingOutsideFireExit;

        private static BlacksiteShipController _blacksiteShip;
        private static BlacksiteRetrievalMissionController _blacksiteMission;
        private static float _nextExtractionCheckTime;

        // ----------------------------------------------------------------
        // Soldier deployment and landing placement state.
        // ----------------------------------------------------------------

        private static int _landingBeginStep;
        /// <summary>
        /// While non-null during a landing or an active mission, this is drained each frame by
        /// UpdateBlacksiteRetrievalEscalation; a failed drain aborts the whole landing.
        /// </summary>
        private static SoldierDeployment _soldierDeployment;
        private static BlacksiteShipController _launchShip;
        private static BlacksiteRetrievalMissionController _launchMission;
        private static Vector3 _landingShip;
        private static Vector3 _landingMain;
        private static BlacksiteEntranceApproach _landingApproach;
        private static float _landingFootToDeck;
        private static BlacksiteLandingPlacementJob _landingJob;
        private static float _landingSearchStarted;
        private static float _landingSearchReportAt;
        private static BlacksiteLandingPlacementCache _landingPlacementCache;
        private static bool _debugForceRoundEnded;
        private static RuntimeEscalationKind? _debugForcedKind;
        private static float _debugForcedDelaySeconds;
        /// <summary>
        /// Holds the refusal text from the last armed debug force that ApplyDebugForce declined;
        /// ResetRunState clears it.
        /// </summary>
        private static string _debugForceLastRefusal;

        // ----------------------------------------------------------------
        // Custom message tags.
        // ----------------------------------------------------------------

        private const string MsgState = "lgu.contracts.escalation.blacksite.state";
        /// <summary>
        /// Sent from a client to the server by RequestOpenBlacksiteCrate, carrying the crate's
        /// network id as one ulong.
        /// </summary>
        private const string MsgCrateOpenRequest = "lgu.contracts.escalation.blacksite.crate.request";
        private const string MsgCrateOpened = "lgu.contracts.escalation.blacksite.crate.opened";

        // ----------------------------------------------------------------
        // The Stranger — scheduled state and instance reference.
        // ----------------------------------------------------------------

        private const string BundyStandalonePluginTypeName = "Bundy.BundyPlugin, Bundy";
        private const string BundyChainsawEnemyTypeFieldName = "ChainsawEnemyType";
        private const double StrangerSpawnCacheFrameBudgetMilliseconds = 2d;

        /// <summary>
        /// All Stranger flags, timers and references below are returned to their defaults by
        /// ResetRunState.
        /// </summary>
        private static bool _strangerScheduled;
        private static bool _strangerActive;
        private static bool _strangerComplete;
        private static bool _strangerFailed;
        private static float _strangerTriggerTime;
        private static float _strangerActiveStartTime;
        private static EnemyAI _strangerEnemy;
        private static PlayerControllerB _strangerTarget;
        private static Coroutine _strangerSpawnRoutine;
        private static AsyncInstantiateOperation<GameObject> _strangerInstantiateOperation;
        private static bool _strangerSpawnInProgress;
        private static StrangerSpawnPlacementCache _strangerSpawnPlacementCache;
        private static Coroutine _strangerSpawnPlacementCacheRoutine;
        private static bool _strangerBundyPrefabPrewarmed;

        // ----------------------------------------------------------------
        // Runtime step timing window.
        // ----------------------------------------------------------------

        internal const double SlowPassThresholdMilliseconds = 25d;
        private const float RuntimeWindowSeconds = 10f;
        internal const double RuntimeWindowReportMillisecondsPerFrame = 0.15;
        private const int MaxWindowSteps = 96;
        private static int _windowStepCount;
        private static int _windowFrames;
        private static double _windowMilliseconds;
        private static double _windowMaxMilliseconds;
        internal const double SustainedRuntimeReportMillisecondsPerFrame = 0.5;

        // ----------------------------------------------------------------
        // Shared escalation accessors.
        // ----------------------------------------------------------------

        internal static bool HasActiveEscalation =>
            _strangerActive
            || IsBlacksiteActive
            || CongregationEscalationState.IsActive;

        /// <summary>
        /// Uses the same precedence as HasActiveEscalation; when neither Stranger nor Blacksite is
        /// active, it returns whatever Congregation reports.
        /// </summary>
        internal static string ActiveTitle
        {
            get
            {
                if (_strangerActive)
                    return "THE STRANGER";
                if (IsBlacksiteActive)
                    return "BLACKSITE RETRIEVAL";
                return CongregationEscalationState.ActiveTitle;
            }
        }

        // ----------------------------------------------------------------
        // Run lifecycle.
        // ----------------------------------------------------------------

        internal static void ResetRunState(bool deferEntityTeardown = false)
        { 
            // The spawn routine and placement cache are stopped before their handle fields are
            // nulled further down, because clearing the fields first would drop the only
            // references to work still running.
            CancelStrangerSpawn("run reset");
            StopStrangerSpawnPlacementCache("run reset");
            // Deferred teardown leaves spawned objects and the hard-drive objective in place and
            // only marks them pending; immediate teardown resets the objective and despawns now.
            // Congregation is given the same choice.
            if (deferEntityTeardown)
            {
                _departureTeardownPending = true;
            }
            else
            {
                _departureTeardownPending = false;
                BlacksiteHardDriveObjectiveService.ResetRunState();
                DespawnSpawnedObjects();
            }
            CongregationEscalationState.ResetRunState(deferEntityTeardown);

            // Unrolled makes UpdateRuntimeCore roll a new escalation on the next landed server
            // frame.
            _runtimeEscalation = RuntimeEscalationKind.Unrolled;
            _scheduled = false;
            _rollFailed = false;
            _active = false;

            _strangerScheduled = false;
            _strangerActive = false;
            _strangerComplete = false;
            _strangerFailed = false;
            _strangerTriggerTime = 0f;
            _strangerActiveStartTime = 0f;
            _strangerEnemy = null;
            _strangerTarget = null;
            _strangerTargetPlayerIndex = -1;
            _strangerSpawnRoutine = null;
            _strangerInstantiateOperation = null;
            _strangerSpawnInProgress = false;
            _strangerSpawnPlacementCache = null;
            _strangerBundyPrefabPrewarmed = false;
            _landingInProgress = false;
            _announcementShown = false;
            _complete = false;
            _triggerTime = 0f;
            _landingStartTime = 0f;
            _cratesTotal = 0;
            _cratesOpened = 0;
            _pendingPlan = default;
            _pendingOutsideMain = Vector3.zero;
            _pendingInsideMain = Vector3.zero;
            _pendingInsideFireExit = Vector3.zero;
            _pendingOutsideFireExit = Vector3.zero;
            // Reset to an empty array rather than null, so any reader can iterate it without a
            // null check.
            _pendingInteriorClearRoute = Array.Empty<Vector3>();

            _blacksiteShip = null;
            _blacksiteMission = null;
            BlacksiteSoldiers.Clear();
            _nextExtractionCheckTime = 0f;
            _debugForcedKind = null;
            _debugForcedDelaySeconds = 0f;
            _debugForceLastRefusal = null;

            // Clears the cached entrances, any landing placement job and soldier deployment, and
            // stops the hitch tracer, so nothing from the previous round carries over.
            RoundEntranceCache.Clear();
            ResetLandingPlacementJob();
            ResetSoldierDeployment();
            BlacksiteHitchTracer.Stop();
        }

        /// <summary>
        /// Finishes a teardown that ResetRunState deferred; it does nothing unless a deferral is
        /// pending.
        /// </summary>
        internal static void CompleteDeferredTeardown(string reason)
        {
            if (!_departureTeardownPending)
                return;

            _departureTeardownPending = false;
            // Counts entries whose Unity bool conversion is true, meaning not yet destroyed,
            // before despawning; for example, 3 tracked objects with one already destroyed gives 2
            // in the log.
            int survivors = SpawnedObjects.Count(o => o);

            BlacksiteHardDriveObjectiveService.ResetRunState();

            DespawnSpawnedObjects();
            CongregationEscalationState.CompleteDeferredTeardown(reason);
            // Monster targeting is reset only on this deferred path; ResetRunState does not call
            // it.
            BlacksiteMonsterTargeting.Reset();
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Escalation] Deferred departure teardown ran ({reason}); " +
                $"{survivors} object(s) still standing when it did.");
        }

        // ----------------------------------------------------------------
        // Per-frame update. Switches on the rolled runtime escalation;
        // only the rolled kind's update method runs each frame.
        // ----------------------------------------------------------------

        private static void UpdateRuntimeCore()
        {
            // Each step records a Stopwatch timestamp and then passes it to RecordRuntimeStep with
            // a label, so per-step cost is measured one step at a time.
            long idleSampleStarted = Stopwatch.GetTimestamp();
            EnsureNetworkHandlers();
            RecordRuntimeStep("EnsureNetworkHandlers", idleSampleStarted);

            idleSampleStarted = Stopwatch.GetTimestamp();
            CongregationEscalationState.UpdateRuntime(false);
            RecordRuntimeStep("Congregation.UpdateRuntime(idle)", idleSampleStarted);

            idleSampleStarted = Stopwatch.GetTimestamp();
            // Audio preparation and prewarm run on every peer before the round and server gates
            // below. They are told to prepare only while Blacksite is the rolled kind and not yet
            // complete.
            BlacksiteAudioPolicy.PrepareRuntimeAudio(
                _runtimeEscalation == RuntimeEscalationKind.BlacksiteRetrieval && !_complete);
            RecordRuntimeStep("Blacksite.AudioPreparation", idleSampleStarted);

            idleSampleStarted = Stopwatch.GetTimestamp();
            BlacksiteRuntimePrewarm.Advance(
                _runtimeEscalation == RuntimeEscalationKind.BlacksiteRetrieval && !_complete);
            RecordRuntimeStep("Blacksite.Prewarm", idleSampleStarted);

            // Everything after this runs only on the server, and only while the ship has landed,
            // is not leaving and is not in ship phase.
            if (!IsRoundRuntimeActive())
                return;
            if (!IsServer())
                return;

            BlacksiteHitchTracer.EnsureServer();

            idleSampleStarted = Stopwatch.GetTimestamp();
            UpdateStrangerReference();
            RecordRuntimeStep("UpdateStrangerReference", idleSampleStarted);

            // The roll is tried on the first qualifying frame. If the kind is still Unrolled
            // afterwards, it is tried again on the next frame.
            if (_runtimeEscalation == RuntimeEscalationKind.Unrolled)
            {
                idleSampleStarted = Stopwatch.GetTimestamp();
                RollRuntimeEscalation();
                RecordRuntimeStep("RollRuntimeEscalation", idleSampleStarted);
            }

            // Unrolled has no case here, so a frame that is still unrolled does nothing further;
            // None returns at once.
            switch (_runtimeEscalation)
            {
                case RuntimeEscalationKind.None:
                    return;

                case RuntimeEscalationKind.Stranger:
                    idleSampleStarted = Stopwatch.GetTimestamp();
                    UpdateStrangerEscalation();
                    RecordRuntimeStep("UpdateStrangerEscalation", idleSampleStarted);
                    return;

                case RuntimeEscalationKind.Congregation:
                    // Congregation's own selection is scheduled only once, when it has neither
                    // rolled nor become active; after that only the update with scheduling enabled
                    // runs, unlike the earlier idle call with false.
                    if (!CongregationEscalationState.HasRolledOrActive)
                    {
                        idleSampleStarted = Stopwatch.GetTimestamp();
                        CongregationEscalationState.ScheduleRuntimeSelection();
                        RecordRuntimeStep(
                            "Congregation.ScheduleRuntimeSelection",
                            idleSampleStarted);
                    }
                    idleSampleStarted = Stopwatch.GetTimestamp();
                    CongregationEscalationState.UpdateRuntime(true);
                    RecordRuntimeStep(
                        "Congregation.UpdateRuntime(schedule)",
                        idleSampleStarted);
                    return;

                case RuntimeEscalationKind.BlacksiteRetrieval:
                    idleSampleStarted = Stopwatch.GetTimestamp();
                    UpdateBlacksiteRetrievalEscalation();
                    RecordRuntimeStep(
                        "UpdateBlacksiteRetrievalEscalation",
                        idleSampleStarted);
                    return;
            }
        }

        // ----------------------------------------------------------------
        // Objective contribution.
        // ----------------------------------------------------------------

        internal static List<MoonContractObjective> GetActiveObjectives()
        {
            // The Stranger objective is a status shown as 0/1 that turns 1/1 when complete; the
            // label and key depend on whether the local player is the hunted target.
            if (_strangerActive)
            {
                bool iAmTheTarget = IsLocalPlayerStrangerTarget();
                string label = iAmTheTarget ? "IT IS HUNTING YOU" : "SURVIVE THE HUNT";
                return new List<MoonContractObjective>
                {
                    new MoonContractObjective(
                        label,
                        _strangerComplete ? 1 : 0,
                        1,
                        false,
                        MoonContractObjectiveKind.Status,
                        iAmTheTarget ? "stranger.hunted" : "stranger.hunt",
                        true,
                        false)
                };
            }

            // A live mission controller builds its own objective, which takes precedence over the
            // placeholder below.
            BlacksiteRetrievalMissionController mission = BlacksiteHardDriveObjectiveService.ActiveMission;
            if (mission)
                return new List<MoonContractObjective> { mission.BuildObjective() };

            // Covers the gap where Blacksite is marked active but no mission controller exists
            // yet, by showing a locate step at 0 of 1.
            if (_active)
            {
                return new List<MoonContractObjective>
                {
                    new MoonContractObjective(
                        "Locate the blacksite hard drive",
                        0,
                        1,
                        false,
                        MoonContractObjectiveKind.Action,
                        "blacksite.locate",
                        false,
                        false)
                };
            }

            return CongregationEscalationState.GetActiveObjectives();
        }

        // ----------------------------------------------------------------
        // Runtime escalation roll - one mutually exclusive selection per ship-to-moon episode.
        // ----------------------------------------------------------------

        // Debug force is consumed first (once), then No Escalation and each escalation's force tiers,
        // then a normal weighted roll when debug left the kind unselected. The draw order itself is
        // the tested RuntimeEscalationDraw subject; this method owns only Config/env state gathering
        // and applying a concluded outcome.
        private static void RollRuntimeEscalation()
        {
            // TryUse consumes the armed force; a null refusal means ApplyDebugForce accepted it,
            // and the normal flow then stops at the ArmedForce step.
            bool debugCommitted = false;
            if (ArmedDebugForce.TryUse(out var force))
            {
                string refusal = ApplyDebugForce(force.Item1, force.Item2);
                debugCommitted = refusal == null;
                if (!debugCommitted)
                {
                    _debugForceLastRefusal = refusal;
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.Escalation] Armed debug force of {FormatRuntimeEscalation(force.Item1)} refused: {refusal}");
                }
            }

            // Gate state is gathered once and shared by the force tiers and the weighted roll — a force
            // tier applies to the current level or not at all.
            bool currentLevelEligible = !debugCommitted && CanCurrentLevelReceiveEscalation();
            MoonContractType contract = MoonContractType.None;
            bool contractResolved = false;
            var switches = new RuntimeEscalationSwitches();
            // Config values and contract state are read only for an eligible level; otherwise the
            // switches stay at their defaults and the draw is given only the eligibility result.
            if (currentLevelEligible)
            {
                contract = MoonContractState.GetCurrentContract();
                contractResolved = MoonContractState.IsCurrentContractResolved();
                switches = new RuntimeEscalationSwitches
                {
                    StrangerEnabled = ContractsBootstrap.StrangerEscalationEnabled.Value,
                    StrangerForce = ContractsBootstrap.StrangerEscalationForce.Value,
                    CongregationEnabled = ContractsBootstrap.CultEscalationEnabled.Value,
                    CongregationForce = ContractsBootstrap.CultEscalationForce.Value,
                    BlacksiteEnabled = ContractsBootstrap.BlacksiteRetrievalEnabled.Value,
                    BlacksiteForce = ContractsBootstrap.BlacksiteRetrievalForce.Value,
                    BlacksiteContractEligible =
                        BlacksiteRetrievalRules.IsContractReadyToSchedule(contract, contractResolved)
                };
            }

            var forceStep = RuntimeEscalationDraw.Forces(
                debugCommitted, currentLevelEligible, in switches,
                out RuntimeEscalationKind forcedKind, out string forcedReason);
            // The armed debug force already applied its kind, so nothing is selected or broadcast
            // here.
            if (forceStep == RuntimeEscalationDrawStep.ArmedForce)
                return;
            // An ineligible moon stores the kind supplied by the draw and broadcasts it, without
            // the usual selection log.
            if (forceStep == RuntimeEscalationDrawStep.MoonGate)
            {
                _runtimeEscalation = forcedKind;
                ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts.Escalation] Runtime escalation skipped; current moon is not eligible.");
                SendStateToAll();
                return;
            }

            if (forceStep == RuntimeEscalationDrawStep.Roll)
            {
                // Only logs why Blacksite gets zero weight; the draw itself reads
                // BlacksiteContractEligible from the switches.
                if (switches.BlacksiteEnabled && !switches.BlacksiteContractEligible)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Blacksite] Selection gate rejected contract {contract}; " +
                        $"force={switches.BlacksiteForce}, resolved={contractResolved}, weight=0.");
                }

                // Congregation's weight stays 0 when it is disabled; otherwise the weather gate
                // can scale the configured chance or return 0 because of a banned weather, named
                // in blockedBy.
                float congregationGate = 0f;
                if (switches.CongregationEnabled)
                {
                    congregationGate = CongregationWeatherGate.CurrentWeight(
                        ContractsBootstrap.CultEscalationChance.Value,
                        out string blockedBy);
                    if (blockedBy != null)
                        ContractsBootstrap.Log?.LogInfo(
                            "[MoonContracts.Cult] Weight 0 this round: weather '" + blockedBy + "' is in Congregation Banned Weathers.");
                }

                var weights = new RuntimeEscalationWeights
                {
                    None = ContractsBootstrap.EscalationNoneChance.Value,
                    Stranger = ContractsBootstrap.StrangerEscalationChance.Value,
                    Congregation = congregationGate,
                    Blacksite = ContractsBootstrap.BlacksiteRetrievalChance.Value
                };
                // UnityRandomValue supplies the draw's random number, so the roll uses Unity's
                // random state.
                forcedKind = RuntimeEscalationDraw.Roll(in switches, in weights, UnityRandomValue, out forcedReason);
            }

            // Both a force-tier result and a weighted-roll result arrive here; the kind is stored,
            // logged and sent to all peers.
            SelectRuntimeEscalation(forcedKind, forcedReason);
        }

        /// <summary>
        /// Reports whether a Blacksite raid can still happen this round, before or after the roll.
        /// Unbound config entries make it false.
        /// </summary>
        internal static bool BlacksiteRaidPossibleThisRound()
        {
            if (ContractsBootstrap.BlacksiteRetrievalEnabled == null
                || ContractsBootstrap.BlacksiteRetrievalForce == null
                || ContractsBootstrap.BlacksiteRetrievalChance == null)
                return false;
            // Counts as debug when the kind is already debug-forced, or when, still unrolled, an
            // armed force bound to landing targets Blacksite.
            bool debug = IsDebugForced(RuntimeEscalationKind.BlacksiteRetrieval)
                || (_runtimeEscalation == RuntimeEscalationKind.Unrolled
                    && ArmedDebugForce.BoundToLanding
                    && ArmedDebugForce.Value.Item1 == RuntimeEscalationKind.BlacksiteRetrieval);
            bool allowed = debug || ContractsBootstrap.BlacksiteRetrievalEnabled.Value;
            bool force = ContractsBootstrap.BlacksiteRetrievalForce.Value;
            float weight = ContractsBootstrap.BlacksiteRetrievalChance.Value;
            // Without debug or force, a zero weight rules the raid out; for example, enabled with
            // force off and chance 0 returns false here.
            if (!allowed || (!debug && !force && weight <= 0f))
                return false;
            if (!CanCurrentLevelReceiveEscalation(debug))
                return false;
            if (!BlacksiteRetrievalRules.IsContractReadyToSchedule(
                    MoonContractState.GetCurrentContract(),
                    MoonContractState.IsCurrentContractResolved()))
                return false;
            // True only while the roll is pending or Blacksite was the rolled kind, and scheduling
            // has neither failed nor completed.
            return (_runtimeEscalation == RuntimeEscalationKind.Unrolled
                    || _runtimeEscalation == RuntimeEscalationKind.BlacksiteRetrieval)
                && !_rollFailed && !_complete;
        }

        private static void SelectRuntimeEscalation(RuntimeEscalationKind kind, string reason)
        {
            _runtimeEscalation = kind;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Escalation] Runtime escalation selected: {FormatRuntimeEscalation(kind)} ({reason}).");
            SendStateToAll();
        }

        /// <summary>
        /// Unrolled and any other unlisted value fall to the default and print as "unrolled".
        /// </summary>
        private static string FormatRuntimeEscalation(RuntimeEscalationKind kind)
        {
            switch (kind)
            {
                case RuntimeEscalationKind.None:
                    return "none";
                case RuntimeEscalationKind.Stranger:
                case RuntimeEscalationKind.Congregation:
                case RuntimeEscalationKind.BlacksiteRetrieval:
                    return EscalationForceRule.Title(kind);
                default:
                    return "unrolled";
            }
        }

        // ----------------------------------------------------------------
        // Shared gates.
        // ----------------------------------------------------------------

        internal static bool CanCurrentLevelReceiveEscalation(bool debugForced = false)
        {
            // A missing level, or one with enemy and scrap spawning turned off, never receives an
            // escalation. Debug forcing bypasses only the moon exclusion list.
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            if (level == null || !level.spawnEnemiesAndScrap)
                return false;
            return debugForced || !MoonExclusionRule.IsExcluded(level);
        }

        private static bool IsRoundRuntimeActive()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null
                && !round.inShipPhase
                && !round.shipIsLeaving
                && round.shipHasLanded;
        }

        /// <summary>
        /// A soldier counts as living only while it is non-null, spawned, not dead and not yet
        /// boarded.
        /// </summary>
        internal static bool HasLivingBlacksiteSoldiers =>
            BlacksiteSoldiers.Exists(s => s != null && !s.isEnemyDead && !s.HasBoardedShip && s.IsSpawned);
        /// <summary>
        /// An existing mission controller keeps Blacksite active even when _active is false.
        /// </summary>
        internal static bool IsBlacksiteActive => _active || BlacksiteHardDriveObjectiveService.ActiveMission != null;

        /// <summary>
        /// Runs every server frame while Blacksite is the rolled kind. It returns early unless the
        /// feature is enabled or debug-forced.
        /// </summary>
        private static void UpdateBlacksiteRetrievalEscalation()
        {
            if (!ContractsBootstrap.BlacksiteRetrievalEnabled.Value && !IsDebugForced(RuntimeEscalationKind.BlacksiteRetrieval))
                return;

            // A landing that has run 90 seconds or more is aborted before any further deployment
            // work is done.
            if (_landingInProgress && Time.time - _landingStartTime >= 90f)
            {
                using (new MoonContractTimingScope("Blacksite.LandingTimeout"))
                    AbortBlacksiteLanding("ship landing timed out");
                return;
            }
            // During a landing or an active mission, this branch always returns, so the scheduling
            // steps below run only while Blacksite is idle.
            if (_landingInProgress || _active)
            {
                if (_soldierDeployment != null)
                {
                    long drainStarted = Stopwatch.GetTimestamp();
                    // The hitch scope names the slice by phase, inbound aircraft or soldier
                    // deployment, and that name also labels the timing record.
                    BlacksiteHitchScope scope = _landingInProgress
                        ? BlacksiteHitchScope.AircraftInbound
                        : BlacksiteHitchScope.SoldierDeploySlice;
                    bool drained;
                    using (BlacksiteHitchTracer.Scope(scope))
                        drained = DrainSoldierDeployment();
                    RecordRuntimeStep(BlacksiteHitchLedger.Name(scope), drainStarted, subStep: true);
                    if (!drained)
                    {
                        using (new MoonContractTimingScope("Blacksite.DeploymentAbort"))
                            AbortBlacksiteLanding("native soldier deployment failed mid-slice");
                        return;
                    }
                }
                if (_active)
                {
                    using (new MoonContractTimingScope("Blacksite.Extraction"))
                        UpdateBlacksiteExtraction();
                }
                return;
            }
            if (_complete || _rollFailed)
                return;
            if (_active)
                return;
            // Before scheduling, some contracts make Blacksite wait for the payload cart to spawn;
            // this frame ends while that rule says to wait.
            if (!_scheduled
                && BlacksiteRetrievalRules.WaitsForPayloadCart(
                       MoonContractState.GetCurrentContract(),
                       PayloadContract.CartSpawned))
                return;

            if (!_scheduled)
            {
                using (new MoonContractTimingScope("Blacksite.Schedule"))
                    ScheduleBlacksiteRetrieval();
            }

            // After scheduling, the start is tried on every frame once the trigger time is
            // reached, until an earlier branch starts returning.
            if (_scheduled && Time.time >= _triggerTime)
            {
                using (new MoonContractTimingScope("Blacksite.TryStart"))
                    TryStartBlacksiteRetrieval();
            }
        }
        // ----------------------------------------------------------------
        // Crate open networking.
        // ----------------------------------------------------------------

        internal static void RequestOpenBlacksiteCrate(ShadowRaidCargoCrate crate)
        {
            // Crates that are missing, destroyed or already opened are ignored.
            if (!crate || crate.Opened)
                return;

            // The host opens the crate directly for its own player; only clients send a request
            // message.
            if (IsServer())
            {
                var localPlayer = GameNetworkManager.Instance?.localPlayerController
                                  ?? StartOfRound.Instance?.localPlayerController;
                crate.OpenFromServer(localPlayer);
                return;
            }

            EnsureNetworkHandlers();
            NetworkManager netManager = NetworkManager.Singleton;
            // A client that is not connected and listening, or has no messaging manager, sends
            // nothing.
            if (netManager?.CustomMessagingManager == null || !netManager.IsClient || !netManager.IsListening)
                return;

            // 8 bytes hold exactly the ulong network id written below; ReliableSequenced delivery
            // keeps the requests in order.
            using var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
            ulong crateId = crate.NetworkId;
            writer.WriteValueSafe(crateId);
            netManager.CustomMessagingManager.SendNamedMessage(
                MsgCrateOpenRequest,
                NetworkManager.ServerClientId,
                writer,
                NetworkDelivery.ReliableSequenced);
        }

        internal static void NotifyBlacksiteCrateOpened(ShadowRaidCargoCrate crate)
        {
            // Nothing is sent unless a mission is active.
            BlacksiteRetrievalMissionController mission = BlacksiteHardDriveObjectiveService.ActiveMission;
            if (!mission)
                return;

            // Sends id 0 when the crate reference is already gone. Only the server then updates
            // mission progress.
            SendCrateOpened(crate ? crate.NetworkId : 0UL);
            if (mission.IsServer)
                BlacksiteHardDriveObjectiveService.UpdateMissionServer(mission);
        }

        private static void ScheduleBlacksiteRetrieval()
        {
            MoonContractType contract = MoonContractState.GetCurrentContract();
            bool debugForced = IsDebugForced(RuntimeEscalationKind.BlacksiteRetrieval);
            if (!BlacksiteRetrievalRules.CanSchedule(
                    contract,
                    CanCurrentLevelReceiveEscalation(debugForced),
                    debugForced || ContractsBootstrap.BlacksiteRetrievalEnabled.Value))
            {
                // Rejection is final for the run, because _rollFailed blocks later scheduling
                // attempts.
                _rollFailed = true;

                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Blacksite] Scheduling rejected for contract {contract}.");
                return;
            }

            bool force = ContractsBootstrap.BlacksiteRetrievalForce.Value;
            float minDelay = ContractsBootstrap.BlacksiteRetrievalMinDelaySeconds.Value;
            // The maximum is raised to at least the minimum; for example, min 60 and max 30 gives
            // Range(60, 60), which is 60 seconds.
            float maxDelay = Mathf.Max(minDelay, ContractsBootstrap.BlacksiteRetrievalMaxDelaySeconds.Value);

            // Debug forcing uses its own delay rule, the force setting starts at once with 0
            // delay, and otherwise the delay is drawn uniformly between min and max.
            float delay = debugForced ? DebugForcedDelay(minDelay, maxDelay) :
                force ? 0f : Random.Range(minDelay, maxDelay);

            _triggerTime = Time.time + delay;
            _scheduled = true;

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] " +
                $"Blacksite Retrieval scheduled in {Mathf.Max(0f, _triggerTime - Time.time):0}s.");
        }

        /// <summary>
        /// True only when the ship prefab, soldier prefab and soldier enemy type are all loaded.
        /// </summary>
        private static bool HasBlacksiteFlightAssets()
        {
            return ContractAssetLoader.BlacksiteShipPrefab != null
                && ContractAssetLoader.BlacksiteSoldierPrefab != null
                && ContractAssetLoader.BlacksiteSoldierEnemyType != null;
        }

        /// <summary>
        /// True only when both baton animation assets, the dropped baton and the crate prefab are
        /// all available.
        /// </summary>
        private static bool HasBlacksiteEquipmentAssets()
        {
            return BlacksiteEquipmentAssets.Load<RuntimeAnimatorController>("BlacksiteBatonRuntime") != null
                && BlacksiteEquipmentAssets.Load<Avatar>("BlacksiteBatonAvatar") != null
                && BlacksiteEquipmentAssets.DroppedBaton != null
                && ContractAssetLoader.BlacksiteCratePrefab != null;
        }
    }
}
