using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Facility.Interior.Placement.Authored;
using DunGen.Graph;

namespace TelviVia.Contracts.WasteDisposal
{
    /// Orchestrates the recycled Waste Disposal objective from generated-scrap delivery,
    /// through server-owned incinerator placement, networked charging/burn state, to
    /// contract satisfaction.
    internal static class WasteDisposalContract
    {
        private const string PlacementRequester = "TelviVia.WasteDisposal";
        private const float AuthoredCollisionSkinMeters = 0.05f;

        // Three attempts in one run already means the facility is badly cluttered; further
        // attempts only burn generation time without success probability.
        private const int MaxPlacementAttempts = 3;
        // A round on which the placement request itself is refused (no coroutine host, no
        // round manager) consumes no placement attempt, so it gets its own small budget or
        // the job would be retried every quarter second for the rest of the round.
        private const int MaxPlacementRequestRefusals = 24;
        private const float PlacementRetryBackoffSeconds = 5f;
        private const int AuthoredPosesPerFrame = 4;
        // 4 ms cuts a frame at the next pose, so a pose that overshoots the remaining budget is
        // processed while it is the last one (staging never splits across a frame boundary).
        private const double AuthoredBudgetMilliseconds = 4.0;
        private const string ScrapTargetTimer = "WasteDisposal.Landing.ScrapTarget";
        private const string AuthoredReadinessTimer = "WasteDisposal.Landing.AuthoredReadiness";
        private const string AuthoredResolveTimer = "WasteDisposal.Landing.AuthoredResolve";
        private static readonly string[] AuthoredValidateTimers =
        {
            "WasteDisposal.Landing.AuthoredValidate(1)",
            "WasteDisposal.Landing.AuthoredValidate(2)",
            "WasteDisposal.Landing.AuthoredValidate(3)",
            "WasteDisposal.Landing.AuthoredValidate(4)",
        };
        private const string ProceduralRequestTimer = "WasteDisposal.Landing.ProceduralRequest";

        private static readonly Collider[] AuthoredOverlapBuffer = new Collider[16];

        /// Bounded host readiness wait for authored work: placement records are stable and
        /// resolvable from the moment they are configured, so validation order changes
        /// fallback timing, never which spot a valid fixed priority selects.
        private static float _authoredReadinessWaitStartedAt = -1f;
        /// Host readiness wait for the generated moon scrap value (the value is not final
        /// until the generator has finished placing items). Recording it starts a timer;
        /// staying unresolved past the warn threshold logs why placement is delayed instead
        /// of polling silently forever if the value never arrives.
        private static float _scrapWaitStartedAt = -1f;

        /// A background pass resolves exactly one authored pose, uses idle frame budget,
        /// and spawns only after the complete final fixture is proven free of static and
        /// dynamic hazards. Any timeout, record failure, pose invalidation, or
        /// reservation conflict immediately releases ownership to the current procedural
        /// placement route.
        private static bool _placementRequested;
        private static float _nextPlacementRetryAt;
        private static int _placementFailureCount;
        private static int _placementRequestRefusalCount;
        private static bool _placementAbandoned;
        private static bool _authoredPlacementAttempted;
        private static List<AuthoredInteriorPlacementPose> _authoredPoses;
        private static int _authoredNextPoseIndex;
        /// Emits the authored fixture-readiness status at sparse milestones while the host
        /// barrier is incomplete.
        private static float _authoredReadinessNextProgressLogSeconds;
        // Set only after the role/contract/scrap preconditions are known to hold, so a
        // waiting snapshot from an ordinary round cannot resurrect stale timing state.
        private static int _moonScrapValueSnapshot;
        private static float _targetPercentSnapshot;
        private const float ScrapWaitWarnSeconds = 30f;
        private static bool _scrapWaitWarned;

        /// Highest burn value confirmed this run, recorded at elimination before the
        /// per-attempt controller is despawned (destruction destroys the controller too).
        private static int _successfulBurnValueSnapshot;
        private static bool _located;

        internal const string LocateKey = "waste.locate";
        private const float LocateDistanceMeters = 8f;

        /// Set once the player has walked within reach of the incinerator (or staged it):
        /// locating the chamber is the contract's first concrete objective.
        internal static bool Located => _located;

        /// The incinerator for the round in progress, once placed (create-or-restore).
        internal static WasteDisposalIncineratorController ActiveIncinerator { get; private set; }

        /// Single reset seam: despawn the owned incinerator (destruction destroys the
        /// controller with it) and rearm the once-per-round placement /
        /// failure-backoff flags for the round about to start.
        internal static void ResetRunState()
        {
            // Despawn through the facade so destruction destroys the controller too.
            if (ActiveIncinerator != null)
                WasteDisposalIncineratorRegistry.TryDespawn(ActiveIncinerator);
            // The reference is cleared even if TryDespawn fails, so the next round always starts
            // with no incinerator.
            ActiveIncinerator = null;
            _placementRequested = false;
            _nextPlacementRetryAt = 0f;
            _placementFailureCount = 0;
            _placementRequestRefusalCount = 0;
            _placementAbandoned = false;
            _authoredPlacementAttempted = false;
            _authoredPoses = null;
            _authoredNextPoseIndex = 0;
            // Negative start times mean no wait is armed. The first missing read then records the
            // start instead of warning.
            _authoredReadinessWaitStartedAt = -1f;
            _scrapWaitStartedAt = -1f;
            _scrapWaitWarned = false;
            _authoredReadinessNextProgressLogSeconds = 0f;
            _moonScrapValueSnapshot = 0;
            _targetPercentSnapshot = 0f;
            _successfulBurnValueSnapshot = 0;
            _located = false;
        }

        internal static void RegisterIncinerator(WasteDisposalIncineratorController controller)
        {
            if (controller != null)
                ActiveIncinerator = controller;
        }

        internal static void UnregisterIncinerator(WasteDisposalIncineratorController controller)
        {
            // A confirmed burn must survive despawn: destruction destroys the controller
            // along with everything it staged.
            if (controller != null && controller.IsComplete)
                RecordSuccessfulBurn(controller.BurnedValue);
            // The active reference is cleared only when it is this exact controller. Unregistering
            // a stale one leaves the current incinerator in place.
            if (ActiveIncinerator == controller)
                ActiveIncinerator = null;
        }

        internal static void RecordSuccessfulBurn(int burnedValue)
        {
            // Max keeps the highest burn confirmed this run, so a later, smaller record cannot
            // lower it.
            _successfulBurnValueSnapshot = Mathf.Max(_successfulBurnValueSnapshot, burnedValue);
        }

        /// Host-side runtime step (per-moon placement + restore).
        internal static void UpdateRuntime()
        {
            // Waste Disposal contracts normally revert explicitly when the base route is
            // chosen at the ship terminal. If a later rebound author does not perform that
            // revert, stage state remains isolated to contract-owned projections: never
            // create a scrap target, placement attempt, or placement retry for an already-
            // finalized Base Company round when no search or controller exists yet.
            if (MoonContractState.GetCurrentContract() != MoonContractType.WasteDisposal)
                return;

            // SaveRestore registers the controller BEFORE its post-restore delegate reruns, so this
            // create-or-restore pass cannot spawn a duplicate.
            if (ActiveIncinerator != null || _placementRequested
                || _placementAbandoned || Time.realtimeSinceStartup < _nextPlacementRetryAt)
                return;

            var round = StartOfRound.Instance;
            // Placement runs only on the server while the ship is landed and not leaving. Clients
            // return here and only read the objectives.
            if (!IsServerRuntime() || round == null
                || !round.shipHasLanded || round.inShipPhase || round.shipIsLeaving)
                return;

            var balance = ContractsBootstrap.WasteDisposalBalance;
            if (balance == null) return;

            bool scrapValueReady;
            using (var scrapTargetTiming = new MoonContractTimingScope(ScrapTargetTimer))
            {
                // After the first success, the snapshot is reused so the sizing cannot drift later
                // in the round. A failed lookup leaves the snapshot at 0, so the next poll tries
                // again.
                scrapValueReady = _moonScrapValueSnapshot > 0
                    || TryGetGeneratedMoonScrapValue(out _moonScrapValueSnapshot);
                // The target percent is fixed in the same pass as the scrap value. Both spawn
                // paths and GetObjectives then read one consistent pair.
                if (scrapValueReady && _targetPercentSnapshot <= 0f)
                    _targetPercentSnapshot = GetTargetPercent();
            }
            if (!scrapValueReady)
            {
                var now = Time.realtimeSinceStartup;
                // While the scrap value is missing, polling runs once per second. It ends only
                // when the value arrives or the contract changes. The warning fires once, after 30
                // s.
                _nextPlacementRetryAt = now + 1f;
                // A negative start time means no wait is in progress, so the first missing read
                // only records the time and does not warn.
                if (_scrapWaitStartedAt < 0f)
                    _scrapWaitStartedAt = now;
                else if (!_scrapWaitWarned && now - _scrapWaitStartedAt >= ScrapWaitWarnSeconds)
                {
                    _scrapWaitWarned = true;
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.WasteDisposal] Moon " +
                        $"{MoonContractState.GetLevelDebugName(round.currentLevel)}: waited " +
                        $"{now - _scrapWaitStartedAt:0}s for the generated scrap value and it never " +
                        "arrived, so the incinerator is not placed and the Waste Disposal contract " +
                        "cannot progress; check the host log for scrap generation errors.");
                }
                return;
            }

            // Authored priority is entered only after every runtime fact needed by fallback is
            // captured, then the bounded host-readiness and sync-pose work stays idle-frame
            // budgeted. Every early authored return below has already restored enough state for
            // one ordinary procedural request.
            if (!_authoredPlacementAttempted)
            {
                if (_authoredPoses == null)
                {
                    // The readiness barrier applies only when this dungeon flow has authored
                    // records and the host fixture pass is not done. Flows with no records go
                    // straight through.
                    bool authoredWaitRequired;
                    using (var readinessTiming = new MoonContractTimingScope(AuthoredReadinessTimer))
                        authoredWaitRequired = HasConfiguredAuthoredRecords()
                            && !IsAuthoredReadinessResolved();
                    if (authoredWaitRequired)
                    {
                        // While the fixture pass is unresolved, readiness is checked again after
                        // one second.
                        _nextPlacementRetryAt = Time.realtimeSinceStartup + 1f;
                        return;
                    }
                }

                var authoredStage = StageAuthoredPlacement();
                if (authoredStage == AuthoredStageResult.Pending)
                    return;

                // The attempt is marked done before procedural placement is requested. This way a
                // spawned or fallback result can never re-enter authored staging this round.
                _authoredPlacementAttempted = true;
                _authoredPoses = null;
                _authoredNextPoseIndex = 0;
                if (authoredStage == AuthoredStageResult.Spawned)
                    return;
            }

            using (var requestTiming = new MoonContractTimingScope(ProceduralRequestTimer))
            {
                // A true result means a request is in flight. Only OnPlacementResolved clears
                // _placementRequested, and that blocks duplicate requests until then.
                _placementRequested = FacilityFeaturePlacementApi.RequestLargeBackWallPlacement(
                    PlacementRequester,
                    balance.FixtureWidthMeters.Value,
                    balance.FixtureHeightMeters.Value,
                    balance.FixtureDepthMeters.Value,
                    balance.FrontClearanceMeters.Value,
                    balance.MinEntranceDistanceMeters.Value,
                    OnPlacementResolved);
            }
            // A refused request never reaches OnPlacementResolved. It is counted against its own
            // refusal budget, not the failure budget.
            if (!_placementRequested)
                NotePlacementRequestRefused();
        }

        /// Per-frame objective readout for the contract view. The landing auto-locate below
        /// flips <see cref="Located"/> once the player has walked close (or staged the
        /// incinerator). Before the chamber exists the objectives read the SNAPSHOTS the
        /// procedural sizing used (scrap value + target percent), never a HUD/landscape
        /// guess, so every surface agrees on one source of truth.
        internal static List<MoonContractObjective> GetObjectives()
        {
            // One pass order matches the three stages the crew actually performs:
            // find it, feed it, then trigger the collapse.
            var incinerator = ActiveIncinerator;
            var spawned = incinerator != null;
            var requiredValue = spawned
                ? Mathf.Max(1, incinerator.RequiredValue)
                : Mathf.Max(1, GetRequiredValue());
            // The staged value is capped at the requirement, so the load objective never shows
            // more than 100%.
            var stagedValue = spawned ? Mathf.Min(requiredValue, incinerator.StagedValue) : 0;
            // A run snapshot counts alongside the live controller: outcomes are despawned
            // (the controller's Despawn destroys it), so live state covers Complete and
            // Malfunctioned; the snapshot keeps a solved contract solved.
            var burnConfirmed = (spawned && incinerator.IsComplete) || _successfulBurnValueSnapshot > 0;
            // Once the burn has started the load is full; while loading it shows what is staged.
            // The live state splits Malfunctioned (a collapse and recovery happened) from Complete
            // so the readout can say which story the crew lived through this round.
            var withStand = burnConfirmed || (spawned && incinerator.State > WasteDisposalIncineratorController.IncineratorState.Loading);
            var malfunctioned = spawned && incinerator.State == WasteDisposalIncineratorController.IncineratorState.Malfunctioned;
            // A confirmed burn shows the load as full, even once the live controller is gone.
            if (burnConfirmed)
                stagedValue = requiredValue;

            // Locating latches with |=. Once true it stays true until ResetRunState, even if the
            // player walks away.
            _located |= burnConfirmed || stagedValue > 0
                || (spawned && LocalPlayerHasReachedIncinerator(incinerator));

            return new List<MoonContractObjective>
            {
                new MoonContractObjective("Locate the waste incinerator", _located ? 1 : 0, 1,
                    kind: MoonContractObjectiveKind.Action, key: LocateKey),
                new MoonContractObjective("Load scrap into the chamber", withStand ? requiredValue : stagedValue, requiredValue,
                    kind: MoonContractObjectiveKind.Action, key: "waste.load"),
                new MoonContractObjective(malfunctioned
                        ? "Repair the incinerator and restart the burn"
                        : "Start the burn cycle",
                    burnConfirmed ? 1 : 0, 1,
                    kind: MoonContractObjectiveKind.Action, key: "waste.burn"),
            };
        }

        private static bool LocalPlayerHasReachedIncinerator(WasteDisposalIncineratorController incinerator)
        {
            if (incinerator == null) return false;
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Dead or uncontrolled local players never count as having reached the chamber.
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                return false;
            // A squared-distance test against 8 m, meaning 64 m², avoids a square root each frame.
            return (player.transform.position - incinerator.transform.position).sqrMagnitude
                <= LocateDistanceMeters * LocateDistanceMeters;
        }

        private static void OnPlacementResolved(
            bool ok,
            Vector3 position,
            Quaternion rotation,
            Vector3 interactionPoint,
            string source)
        {
            // The flag is cleared first, on every outcome, so the next UpdateRuntime may issue a
            // new request after a failure or a dropped result.
            _placementRequested = false;
            if (!ok)
            {
                NotePlacementFailure("placement failed: " + source);
                return;
            }

            var round = StartOfRound.Instance;
            // If the round or contract changed while the request was pending, the result is
            // dropped. No failure is counted and nothing is spawned.
            if (!IsServerRuntime()
                || MoonContractState.GetCurrentContract() != MoonContractType.WasteDisposal
                || round == null || round.inShipPhase || round.shipIsLeaving)
                return;

            // Max(1) keeps a missing snapshot from sizing the chamber at zero.
            var scrapValue = Mathf.Max(1, _moonScrapValueSnapshot);
            var targetPercent = _targetPercentSnapshot > 0f
                ? _targetPercentSnapshot
                : GetTargetPercent();

            var incinerator = WasteDisposalIncineratorRegistry.TrySpawn(
                position,
                rotation,
                scrapValue,
                targetPercent);
            if (incinerator == null)
            {
                NotePlacementFailure("networked incinerator spawn failed");
                return;
            }

            ActiveIncinerator = incinerator;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.WasteDisposal] Incinerator spawned via {source} at " +
                $"({position.x:0.0}, {position.y:0.0}, {position.z:0.0}); " +
                $"moonScrap={incinerator.MoonScrapValue}, target={incinerator.TargetPercent:0.#}% (${incinerator.RequiredValue}).");
        }

        private static string DescribeStrandedContract()
        {
            return "Moon " + MoonContractState.GetLevelDebugName(StartOfRound.Instance?.currentLevel)
                + ", dungeon flow '" + ResolveCurrentDungeonFlowName() + "': the Waste Disposal contract stays assigned "
                + "and its objectives cannot progress this round; check the host log for placement "
                + "errors.";
        }

        private static void NotePlacementFailure(string reason)
        {
            // Failures from the procedural callback and from a failed procedural spawn share this
            // counter. Refusals are counted separately.
            _placementFailureCount++;
            if (_placementFailureCount >= MaxPlacementAttempts)
            {
                _placementAbandoned = true;
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.WasteDisposal] Incinerator placement abandoned for this round " +
                    $"after {_placementFailureCount} attempt(s); last reason={reason}. " +
                    $"No further attempts will be made. {DescribeStrandedContract()}");
            }
            else
            {
                // Backoff grows in a straight line: the first failure waits 5 s, the second 10 s,
                // and the third abandons the round instead of waiting.
                _nextPlacementRetryAt =
                    Time.realtimeSinceStartup + PlacementRetryBackoffSeconds * _placementFailureCount;
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.WasteDisposal] Incinerator {reason}; attempt " +
                    $"{_placementFailureCount}/{MaxPlacementAttempts}, retrying in " +
                    $"{PlacementRetryBackoffSeconds * _placementFailureCount:0.#}s.");
            }
        }

        /// The placement request was never accepted (no coroutine host, round manager, or
        /// interior service), so nothing was attempted and no failure attempt was consumed.
        /// Retry on a slow cadence but give up after a bounded number of refusals so
        /// a persistently refusing round can never grind; never declared permanent on the
        /// first refusal.
        private static void NotePlacementRequestRefused()
        {
            _placementRequestRefusalCount++;
            // Every refusal waits the base 5 s with no growth. The 24th refusal abandons, about
            // 115 s after the first one.
            _nextPlacementRetryAt = Time.realtimeSinceStartup + PlacementRetryBackoffSeconds;
            // Only the first refusal and the final give-up are logged, so a refusing round does
            // not fill the log.
            if (_placementRequestRefusalCount == 1)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.WasteDisposal] Incinerator placement request could not be " +
                    $"started (no coroutine host, no round manager, or not the server); retrying every " +
                    $"{PlacementRetryBackoffSeconds:0.#}s for up to {MaxPlacementRequestRefusals} attempts.");
            }
            else if (_placementRequestRefusalCount >= MaxPlacementRequestRefusals)
            {
                // The abandoned flag stops all further UpdateRuntime placement until ResetRunState
                // clears it.
                _placementAbandoned = true;
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.WasteDisposal] Incinerator placement abandoned for this round: " +
                    $"the placement request was refused {_placementRequestRefusalCount} times without " +
                    $"ever starting. No further attempts will be made. {DescribeStrandedContract()}");
            }
        }

        private static bool HasConfiguredAuthoredRecords()
        {
            return AuthoredInteriorPlacementStore
                .GetRecordsForFlow("waste-incinerator", ResolveCurrentDungeonFlowName()).Count > 0;
        }

        private static string ResolveCurrentDungeonFlowName()
        {
            try
            {
                var dungeonFlow = RoundManager.Instance?.dungeonGenerator?.Generator?.DungeonFlow;
                // Unnamed or unreachable flows use one fixed name, so lookups and log lines stay
                // consistent.
                return dungeonFlow != null && !string.IsNullOrEmpty(dungeonFlow.name)
                    ? dungeonFlow.name
                    : "unknown-flow";
            }
            catch
            {
                return "unknown-flow";
            }
        }

        private static bool IsAuthoredReadinessResolved()
        {
            var now = Time.realtimeSinceStartup;
            // The first call arms the readiness timer and resets the progress-log milestone.
            if (_authoredReadinessWaitStartedAt < 0f)
            {
                _authoredReadinessWaitStartedAt = now;
                _authoredReadinessNextProgressLogSeconds = 0f;
            }
            var readiness = AuthoredPlacementRoundReport.HostFacilityPlacementState;
            // The wait time is clamped at zero, so the policy never sees a negative duration.
            var waitedSeconds = Mathf.Max(0f, now - _authoredReadinessWaitStartedAt);
            switch (AuthoredPlacementReadinessPolicy.Evaluate(
                readiness, waitedSeconds, _authoredReadinessNextProgressLogSeconds))
            {
                case AuthoredPlacementReadinessDisposition.Ready:
                    return true;
                // The policy lets the readiness wait end degraded after its timeout, so authored
                // poses are still tried.
                case AuthoredPlacementReadinessDisposition.ProceedDegraded:
                    // One-shot per armed wait (and per round, since the state re-arms via
                    // ResetRunState): say the barrier actually closed rather than going quiet.
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.WasteDisposal] Host fixture pass still incomplete after " +
                        $"{20f:0}s; " +
                        "resolving authored incinerator poses degraded.");
                    return true;
                case AuthoredPlacementReadinessDisposition.LogAndWait:
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.WasteDisposal] Waiting for the host fixture pass before " +
                        $"consuming authored incinerator poses ({readiness.ToDiagnosticString()} " +
                        $"timeout {20f:0}s).");
                    // The next progress line is due 5 s after this one.
                    _authoredReadinessNextProgressLogSeconds = waitedSeconds + 5f;
                    return false;
                default:
                    return false;
            }
        }

        private static AuthoredStageResult StageAuthoredPlacement()
        {
            if (_authoredPoses == null)
            {
                bool resolved;
                List<AuthoredInteriorPlacementPose> poses;
                using (var resolveTiming = new MoonContractTimingScope(AuthoredResolveTimer))
                    resolved = AuthoredInteriorPlacementStore.TryResolvePoses(
                        "waste-incinerator", out poses);
                if (!resolved || poses == null)
                    return AuthoredStageResult.Fallback;
                _authoredPoses = poses;
                _authoredNextPoseIndex = 0;
                // Resolving the poses ends this frame's work. Validation starts on the next call,
                // so the resolve cost and the validation cost never share a frame.
                return AuthoredStageResult.Pending;
            }

            var poseCount = _authoredPoses.Count;
            var frameStopwatchStart = Stopwatch.GetTimestamp();
            var validationTimingStart = MoonContractTimingScope.Timestamp();
            var processedThisFrame = 0;
            while (_authoredNextPoseIndex < poseCount)
            {
                // The index advances before validation, so a pose that fails or spawns is never
                // visited again this round.
                var pose = _authoredPoses[_authoredNextPoseIndex++];
                processedThisFrame++;
                var valid = TryValidateAuthoredPose(
                    pose,
                    out var validatedPosition,
                    out var validatedRotation,
                    out var reasons);
                // A rejected pose keeps the default handle. Only a pose that passes both
                // validation and reservation carries a real reservation into the spawn.
                var reservation = default(FixtureReservationHandle);
                if (!valid)
                {
                    AuthoredPlacementRoundReport.RecordValidationFailed(pose.Record, reasons);
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.WasteDisposal] Authored waste-incinerator " +
                        $"id='{pose.Record?.objectId ?? "<unknown>"}' rejected: {string.Join("; ", reasons)}. Falling back.");
                }
                else if (!TryReserveAuthoredFootprint(
                    pose,
                    validatedPosition,
                    validatedRotation,
                    out reservation,
                    out var conflictReason))
                {
                    // Another already-committed fixture owns the OBB this pose would need:
                    // the pose is no longer actually free, so take the fallback route.
                    valid = false;
                    AuthoredPlacementRoundReport.RecordValidationFailed(
                        pose.Record,
                        new List<string> { conflictReason });
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.WasteDisposal] Authored waste-incinerator " +
                        $"id='{pose.Record?.objectId ?? "<unknown>"}' rejected: {conflictReason}. Falling back.");
                }
                // Reaching here, valid is true only when the pose passed both the physics checks
                // and the reservation, so the handle passed on is a live one.
                if (valid)
                {
                    // The timer slot is picked by how many poses ran this frame (1 to 4). This
                    // matches AuthoredValidateTimers only because AuthoredPosesPerFrame caps the
                    // count at 4.
                    MoonContractTimingScope.Record(
                        AuthoredValidateTimers[processedThisFrame - 1], validationTimingStart);
                    return SpawnAuthoredIncinerator(pose, validatedPosition, validatedRotation, reservation);
                }
                // The batch stops only after a pose has been fully validated and, if valid,
                // spawned, so one pose is never split across frames. At most AuthoredPosesPerFrame
                // poses run per call, and fewer if the 4 ms budget is used up first.
                if (processedThisFrame >= AuthoredPosesPerFrame
                    || ContractRuntimeFrameBudget.ElapsedMilliseconds(frameStopwatchStart)
                        >= AuthoredBudgetMilliseconds)
                    break;
            }
            // Nothing was processed only when the resolved list is empty or already used up, so
            // there is nothing left to wait for and procedural placement takes over.
            if (processedThisFrame == 0)
                return AuthoredStageResult.Fallback;
            MoonContractTimingScope.Record(
                AuthoredValidateTimers[processedThisFrame - 1], validationTimingStart);
            // Running out of poses with none spawned hands off to procedural placement. Otherwise
            // the next UpdateRuntime call resumes at _authoredNextPoseIndex, because that field
            // advanced before each pose was validated.
            return _authoredNextPoseIndex >= poseCount
                ? AuthoredStageResult.Fallback
                : AuthoredStageResult.Pending;
        }

        private static AuthoredStageResult SpawnAuthoredIncinerator(
            AuthoredInteriorPlacementPose pose,
            Vector3 position,
            Quaternion rotation,
            FixtureReservationHandle reservation)
        {
            var scrapValue = Mathf.Max(1, _moonScrapValueSnapshot);
            var targetPercent = _targetPercentSnapshot > 0f ? _targetPercentSnapshot : GetTargetPercent();
            var incinerator = WasteDisposalIncineratorRegistry.TrySpawn(
                position, rotation, scrapValue, targetPercent);
            if (incinerator == null)
            {
                // If the spawn fails, the footprint reserved just before is released. Otherwise
                // the unused volume would block the procedural route and other fixtures.
                FixtureReservationRegistry.Release(reservation);
                AuthoredPlacementRoundReport.RecordResolvedButUnused(
                    pose.Record, "consumer=waste-incinerator reason=spawn-failed");
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.WasteDisposal] Networked incinerator spawn failed for " +
                    "the authored pose; falling back to procedural placement.");
                return AuthoredStageResult.Fallback;
            }

            ActiveIncinerator = incinerator;
            AuthoredPlacementRoundReport.RecordSpawned(pose.Record);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.WasteDisposal] Incinerator spawned via " +
                $"{(string.IsNullOrWhiteSpace(pose.Source) ? "authored" : pose.Source)} " +
                $"at ({position.x:0.0}, {position.y:0.0}, {position.z:0.0}); " +
                $"moonScrap={incinerator.MoonScrapValue}, target={incinerator.TargetPercent:0.#}% (${incinerator.RequiredValue}).");

            // Once the single incinerator exists, every pose not yet visited is reported as
            // resolved but unused.
            var poses = _authoredPoses;
            for (int i = _authoredNextPoseIndex; poses != null && i < poses.Count; i++)
                AuthoredPlacementRoundReport.RecordResolvedButUnused(
                    poses[i].Record, "consumer=waste-incinerator reason=single-incinerator-already-spawned");
            return AuthoredStageResult.Spawned;
        }

        private static bool TryValidateAuthoredPose(
            AuthoredInteriorPlacementPose pose,
            out Vector3 position,
            out Quaternion rotation,
            out List<string> reasons)
        {
            reasons = new List<string>();
            position = pose.WorldPosition;
            const float pitch = 0f;
            // Only the authored yaw is kept. Pitch and roll are zeroed so the fixture always
            // stands upright, whatever the tilt of the recorded rotation.
            rotation = Quaternion.Euler(pitch, pose.WorldRotation.eulerAngles.y, 0f);
            if (pose.Tile == null)
            {
                reasons.Add("resolved-tile-null");
                return false;
            }

            GetFixtureDimensions(out var width, out var height, out var depth, out var frontClearance);
            var round = StartOfRound.Instance;
            var mask = round != null ? round.collidersAndRoomMaskAndDefault : ~0;
            // The floor probe starts 2.5 m above the pose and reaches 6 m, so it finds a floor up
            // to 3.5 m below the authored point.
            if (!Physics.Raycast(pose.WorldPosition + Vector3.up * 2.5f, Vector3.down, out var floorHit, 6f, mask, QueryTriggerInteraction.Ignore))
            {
                reasons.Add("missing-floor");
                return false;
            }
            // The pose is snapped onto the hit floor height. The authored X and Z are kept.
            position = new Vector3(pose.WorldPosition.x, floorHit.point.y, pose.WorldPosition.z);
            var clusterBoxes = WasteDisposalIncineratorVisualAdapter.ResolveEffectiveCollisionBoxes(width, height, depth);
            for (var boxIndex = 0; boxIndex < clusterBoxes.Length; boxIndex++)
            {
                // Each collision box is shrunk by the 0.05 m skin on every axis, with a 0.01 m
                // minimum. For example, a 2.4 m width gives a half extent of 1.2 − 0.05 = 1.15 m.
                // This keeps flush contact with walls from counting as an overlap.
                var halfExtents = Vector3.Max(
                    clusterBoxes[boxIndex].Size * 0.5f
                    - new Vector3(AuthoredCollisionSkinMeters, AuthoredCollisionSkinMeters, AuthoredCollisionSkinMeters),
                    Vector3.one * 0.01f);
                // The box center is raised by the skin so its base clears the floor it rests on.
                // The floor collider is also excluded in HasBlockingOverlap.
                var center = position + rotation
                    * (clusterBoxes[boxIndex].Center + Vector3.up * AuthoredCollisionSkinMeters);
                if (HasBlockingOverlap(center, halfExtents, rotation, floorHit.collider, mask))
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.WasteDisposal] Authored pose overlap in collision box '"
                        + clusterBoxes[boxIndex].Name + "'.");
                    reasons.Add("footprint-cluttered");
                    return false;
                }
            }

            // The clearance box sits directly in front of the fixture. With depth 1.75 and
            // clearance 1.35, its center is 0.875 + 0.675 = 1.55 m forward, at half height.
            var frontCenter = position + rotation
                * new Vector3(0f, height * 0.5f, depth * 0.5f + frontClearance * 0.5f);
            // The half extents are 0.45 of each full size, so the box checked is 90% of the
            // clearance volume. For example, a half depth of 0.6075 m for 1.35 m.
            var frontHalf = new Vector3(width * 0.45f, height * 0.45f, frontClearance * 0.45f);
            if (HasBlockingOverlap(frontCenter, frontHalf, rotation, floorHit.collider, mask))
            {
                reasons.Add("front-cluttered");
                return false;
            }
            // The front floor is probed no more than 1 m beyond the front face, even when the
            // configured clearance is larger.
            if (!Physics.Raycast(
                    position + rotation * new Vector3(0f, 0f, depth * 0.5f + Mathf.Min(frontClearance, 1.0f))
                    + Vector3.up * 2.5f,
                    Vector3.down,
                    out var frontFloor,
                    6f,
                    mask,
                    QueryTriggerInteraction.Ignore))
            {
                reasons.Add("front-missing-floor");
                return false;
            }
            // The front floor point must lie within 1 m of the NavMesh, so players and AI can
            // reach the loading side.
            if (!UnityEngine.AI.NavMesh.SamplePosition(
                    frontFloor.point + Vector3.up * 0.1f, out _, 1.0f, UnityEngine.AI.NavMesh.AllAreas))
            {
                reasons.Add("front-off-navmesh");
                return false;
            }
            return true;
        }

        private static bool TryReserveAuthoredFootprint(
            AuthoredInteriorPlacementPose pose,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationHandle reservation,
            out string conflictReason)
        {
            GetFixtureDimensions(out var width, out var height, out var depth, out var frontClearance);
            var footprint = FacilityFeaturePlacementApi.BuildLargeBackWallFootprint(width, height, depth, frontClearance);
            FixtureReservationConflict conflict;
            // The label carries an authored suffix, and the registry rejects this volume if it
            // intersects a fixture that is already committed.
            if (!FixtureReservationRegistry.TryReserve(
                    FacilityFeaturePlacementApi.BuildExternalLargeFixtureLabel(PlacementRequester) + ":authored",
                    string.IsNullOrWhiteSpace(pose.Source) ? "authored" : pose.Source,
                    footprint,
                    position,
                    rotation,
                    out reservation,
                    out conflict))
            {
                conflictReason = "reserved-volume-conflict " + conflict.ToDiagnosticString();
                return false;
            }
            // Success always reports an empty reason, never null.
            conflictReason = string.Empty;
            return true;
        }

        private static void GetFixtureDimensions(
            out float width,
            out float height,
            out float depth,
            out float frontClearance)
        {
            var balance = ContractsBootstrap.WasteDisposalBalance;
            // Missing balance config falls back to fixed default dimensions. Clamping is then
            // applied the same way as in the procedural path, so both routes size the same volume.
            FacilityFeaturePlacementApi.ClampLargeBackWallDimensions(
                balance != null ? balance.FixtureWidthMeters.Value : 2.4f,
                balance != null ? balance.FixtureHeightMeters.Value : 2.85f,
                balance != null ? balance.FixtureDepthMeters.Value : 1.75f,
                balance != null ? balance.FrontClearanceMeters.Value : 1.35f,
                out width,
                out height,
                out depth,
                out frontClearance);
        }

        private static bool HasBlockingOverlap(
            Vector3 center,
            Vector3 halfExtents,
            Quaternion rotation,
            Collider floorCollider,
            int mask)
        {
            var count = Physics.OverlapBoxNonAlloc(
                center,
                halfExtents,
                AuthoredOverlapBuffer,
                rotation,
                mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = AuthoredOverlapBuffer[i];
                // Only the floor hit by the pose's raycast is ignored. Any other collider,
                // including a second floor mesh, counts as blocking. At most 16 hits are examined
                // per query.
                if (collider != null && !ReferenceEquals(collider, floorCollider))
                    return true;
            }
            return false;
        }

        private static int GetRequiredValue()
        {
            var moonScrapValue = _moonScrapValueSnapshot;
            // With no snapshot yet, a live lookup is used for display only. It does not fill the
            // snapshot.
            if (moonScrapValue <= 0)
                TryGetGeneratedMoonScrapValue(out moonScrapValue);
            return WasteDisposalIncineratorController.CalculateRequiredValue(
                Mathf.Max(1, moonScrapValue),
                GetTargetPercent());
        }

        private static float GetTargetPercent()
        {
            var balance = ContractsBootstrap.WasteDisposalBalance;
            // Missing balance config falls back to a 10% target.
            if (balance == null) return 10f;
            return balance.ForRisk(MoonContractState.GetCurrentRiskTier()).RequiredMoonScrapPercent.Value;
        }

        private static bool TryGetGeneratedMoonScrapValue(out int value)
        {
            value = 0;
            var roundManager = RoundManager.Instance;
            // The game computes totalScrapValueInLevel after scrap placement. Using it first keeps
            // the percentage target independent of tiny channel-specific scrap estimates.
            if (roundManager != null && roundManager.totalScrapValueInLevel > 0.5f)
            {
                value = Mathf.Max(1, Mathf.RoundToInt(roundManager.totalScrapValueInLevel));
                return true;
            }

            // Server-side fallback for closed-scope dummy/mod scraps generated before RoundManager
            // finishes its total. Count only real active item values; never clamp a zero result.
            var grabbables = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            for (int i = 0; i < grabbables.Length; i++)
            {
                var grabbable = grabbables[i];
                if (grabbable == null || grabbable.itemProperties == null) continue;
                if (!grabbable.itemProperties.isScrap || !grabbable.isInFactory
                    || grabbable.isInShipRoom || grabbable.isInElevator) continue;
                // A negative item value adds nothing. An all-zero sum reports not ready instead of
                // being raised to 1.
                value += Mathf.Max(0, grabbable.scrapValue);
            }
            return value > 0;
        }

        private static bool IsServerRuntime()
        {
            // Any one of the three sources is enough to treat this process as the server.
            var networkManager = NetworkManager.Singleton;
            if (networkManager != null && networkManager.IsServer)
                return true;
            var roundManager = RoundManager.Instance;
            if (roundManager != null && roundManager.IsServer)
                return true;
            return NetRole.IsServerOrHost();
        }

        private enum AuthoredStageResult : int
        {
            Pending = 0,
            Spawned = 1,
            Fallback = 2,
        }
    }
}
