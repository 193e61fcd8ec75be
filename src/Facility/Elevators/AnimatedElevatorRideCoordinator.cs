/*
 * Moves a navmesh-driven enemy between the two floors of an animated elevator when no complete
 * navmesh path reaches its destination. A static cache of elevators is built by scanning scene
 * AnimatedObjectTrigger components and deriving a lower and an upper floor anchor for each. The
 * cache is rebuilt when the round manager or round key changes. Each instance runs one ride as a
 * staged state machine. TryHandleDestination picks a route and the first stage, and later calls
 * through TryContinueRide advance it via TickRide: approach and call the car, wait for it, board,
 * ride, then exit. The caller's delegates issue destinations, pause and log, and a true
 * restartRoute asks the caller to plan its path again.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;


namespace TelviVia.Facility.Elevators
{
    /// <summary>
    /// Each instance holds the state of at most one ride, while the elevator cache and its
    /// bookkeeping are static and shared by every instance.
    /// </summary>
    internal sealed class AnimatedElevatorRideCoordinator
    {
        /// <summary>
        /// A candidate ride chosen by TryFindRideRoute. SourceApproach is a navmesh point near the
        /// source floor's anchor. TargetExit is a navmesh point near the target anchor, or the raw
        /// anchor when no navmesh point was found.
        /// </summary>
        private readonly struct HellevatorRoute
        {
            internal readonly HellevatorInfo Elevator;
            internal readonly FloorInfo SourceFloor;
            internal readonly FloorInfo TargetFloor;
            internal readonly Vector3 SourceApproach;
            internal readonly Vector3 TargetExit;

            internal HellevatorRoute(HellevatorInfo elevator, FloorInfo sourceFloor, FloorInfo targetFloor, Vector3 sourceApproach, Vector3 targetExit)
            {
                Elevator = elevator;
                SourceFloor = sourceFloor;
                TargetFloor = targetFloor;
                SourceApproach = sourceApproach;
                TargetExit = targetExit;
            }
        }

        /// <summary>
        /// One detected elevator. TryCreateInfo swaps the anchors when needed, so Lower's anchor y
        /// is never above Upper's.
        /// </summary>
        private readonly struct HellevatorInfo
        {
            internal readonly GameObject Root;
            internal readonly AnimatedObjectTrigger Trigger;
            internal readonly Transform AnimContainer;
            internal readonly Transform Body;
            internal readonly FloorInfo Lower;
            internal readonly FloorInfo Upper;

            internal HellevatorInfo(GameObject root, AnimatedObjectTrigger trigger, Transform animContainer, Transform body, FloorInfo lower, FloorInfo upper)
            {
                Root = root;
                Trigger = trigger;
                AnimContainer = animContainer;
                Body = body;
                Lower = lower;
                Upper = upper;
            }

            /// <summary>
            /// Unity's overloaded comparison treats destroyed objects as null, so a cached elevator
            /// whose objects were destroyed turns invalid here rather than throwing later.
            /// </summary>
            internal bool IsValid
            {
                get { return Root != null && Trigger != null && AnimContainer != null && Body != null; }
            }
        }

        /// <summary>
        /// A floor stop identified by its label ("lower" or "upper" as built in TryCreateInfo) and
        /// a world-space anchor point.
        /// </summary>
        private readonly struct FloorInfo
        {
            internal readonly string Label;
            internal readonly Vector3 Anchor;

            internal FloorInfo(string label, Vector3 anchor)
            {
                Label = label;
                Anchor = anchor;
            }

            /// <summary>
            /// Compares labels only, so two floors count as the same even if their anchors differ;
            /// within one elevator the labels are distinct.
            /// </summary>
            internal bool SameFloor(FloorInfo other)
            {
                return string.Equals(Label, other.Label, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Wraps a NavMeshPath in a using block so its corners are cleared once a path query is
        /// done.
        /// </summary>
        private sealed class NavMeshPathScope : IDisposable
        {
            internal readonly NavMeshPath Path = new NavMeshPath();

            public void Dispose()
            {
                Path.ClearCorners();
            }
        }

        /// <summary>
        /// None means idle. A ride normally runs ApproachCall, WaitingForCar, ApproachBoard,
        /// Riding, though it starts at ApproachBoard when the car already waits at the source
        /// floor, and ApproachBoard falls back to ApproachCall if the car leaves.
        /// </summary>
        private enum RideStage
        {
            None,
            ApproachCall,
            WaitingForCar,
            ApproachBoard,
            Riding
        }

        /// <summary>
        /// An elevator is skipped only when both the actor and the final destination are farther
        /// than this, measured horizontally, from its root.
        /// </summary>
        private const float MaxElevatorRouteHorizontalDistance = 120f;
        /// <summary>
        /// Anchor pairs closer than this in height are rejected as not being two separate floors.
        /// </summary>
        private const float MinimumFloorHeight = 4f;
        /// <summary>
        /// Search radius for every NavMesh.SamplePosition call that snaps door points and restore
        /// positions onto the navmesh.
        /// </summary>
        private const float DoorApproachSampleDistance = 8f;
        private const float DoorApproachNearDistance = 1.35f;
        private const float BoardAlignmentRange = 1.5f;
        /// <summary>
        /// Stall detection only runs while the actor is between DoorApproachNearDistance and this
        /// distance from the approach point.
        /// </summary>
        private const float ApproachStallDistance = 1.75f;
        private const float ApproachStallSeconds = 1.35f;
        /// <summary>
        /// The distance must shrink by more than this for the move to count as progress that
        /// restarts the stall timer.
        /// </summary>
        private const float ApproachProgressEpsilon = 0.35f;
        /// <summary>
        /// Lower bound on how close in height the car must be to a floor anchor; IsCarAtFloor
        /// raises it to 8% of the shaft height when that is larger.
        /// </summary>
        private const float TravelArrivalThreshold = 1.65f;
        /// <summary>
        /// Arrival at a floor is not accepted until this long after the call or travel toggle.
        /// </summary>
        private const float TravelMinimumSeconds = 2f;
        private const float CallWaitMaximumSeconds = 14f;
        private const float RideMaximumSeconds = 60f;
        /// <summary>
        /// Minimum spacing between elevator toggles, enforced by TryToggleElevator through
        /// _nextToggleAllowedAt.
        /// </summary>
        private const float ToggleCooldownSeconds = 1f;
        private const float ProgressLogIntervalSeconds = 1.5f;
        /// <summary>
        /// WaitPauseSeconds and CommandPauseSeconds are passed to the caller's pause delegate: the
        /// short one while waiting or riding, the longer one after each toggle or exit.
        /// </summary>
        private const float WaitPauseSeconds = 0.18f;
        private const float CommandPauseSeconds = 0.35f;

        /// <summary>
        /// Shared by all instances. HasAvailableElevator removes invalid entries, and
        /// RefreshElevatorCache clears the list when the round changes.
        /// </summary>
        private static readonly List<HellevatorInfo> CachedElevators = new List<HellevatorInfo>();
        /// <summary>
        /// Root instance ids already logged as detected, so each elevator is logged once per round.
        /// </summary>
        private static readonly HashSet<int> LoggedDetections = new HashSet<int>();
        /// <summary>
        /// Round identity used by RefreshElevatorCache. _cacheBuilt starts false, so the first
        /// refresh builds the cache whatever these hold.
        /// </summary>
        private static RoundManager _cachedRound;
        private static int _cachedRoundKey = int.MinValue;
        private static bool _cacheBuilt;
        /// <summary>
        /// Limits the missing-anchor message to one per cache rebuild.
        /// </summary>
        private static bool _loggedMissingAnchors;

        private RideStage _stage;
        private HellevatorInfo _activeElevator;
        private FloorInfo _sourceFloor;
        private FloorInfo _targetFloor;
        private Vector3 _sourceApproach;
        private Vector3 _targetExit;
        private Vector3 _finalDestination;
        /// <summary>
        /// Stall tracking for IsNearOrStalled: the last approach target, the best distance seen and
        /// when progress was last made. ResetApproachTracking clears them on every stage change.
        /// </summary>
        private Vector3 _lastApproachDestination;
        private float _lastApproachDistance = float.PositiveInfinity;
        private float _lastApproachProgressAt;
        /// <summary>
        /// Time before which LogProgress drops messages.
        /// </summary>
        private float _nextProgressLogAt;
        private float _nextToggleAllowedAt;
        /// <summary>
        /// Set when a call or travel toggle succeeds. It is the base for the minimum wait, the call
        /// timeout and the ride timeout.
        /// </summary>
        private float _travelStartedAt;
        /// <summary>
        /// Parent the actor had before boarding, restored by RestoreActorFromManualCarry.
        /// </summary>
        private Transform _originalParent;
        private bool _actorParented;
        /// <summary>
        /// The agent's updatePosition, updateRotation and isStopped from before boarding. They are
        /// read only while _savedAgentState is true.
        /// </summary>
        private bool _savedAgentState;
        private bool _agentUpdatePosition;
        private bool _agentUpdateRotation;
        private bool _agentWasStopped;

        internal bool RideInProgress
        {
            get { return _stage != RideStage.None; }
        }

        /// <summary>
        /// Refreshes the cache, then scans it from the end, removing invalid entries until it meets
        /// a valid one and returns true. Entries before that one are not checked on this call. An
        /// empty cache returns false.
        /// </summary>
        internal static bool HasAvailableElevator(Action<string> log = null)
        {
            RefreshElevatorCache(log);
            for (int i = CachedElevators.Count - 1; i >= 0; i--)
            {
                if (CachedElevators[i].IsValid)
                {
                    return true;
                }

                CachedElevators.RemoveAt(i);
            }

            return false;
        }

        /// <summary>
        /// Advances an active ride. It returns false with restartRoute false when idle. If the
        /// actor, agent or elevator is gone, or this side no longer owns or serves the actor, it
        /// aborts, puts the actor back on the navmesh and asks for a replan. The final destination
        /// is refreshed each call for logging.
        /// </summary>
        internal bool TryContinueRide(
            EnemyAI actor,
            NavMeshAgent agent,
            Vector3 finalDestination,
            Action<Vector3> issueDestination,
            Action<float> pause,
            Action<string> log,
            out Vector3 issuedDestination,
            out bool restartRoute)
        {
            issuedDestination = Vector3.zero;
            restartRoute = false;
            if (_stage == RideStage.None)
            {
                return false;
            }

            if (actor == null || agent == null || !HasActorAuthority(actor) || !_activeElevator.IsValid)
            {
                AbortRide(actor, agent, log, "missing actor/agent/authority/elevator");
                restartRoute = true;
                return false;
            }

            _finalDestination = finalDestination;
            return TickRide(actor, agent, issueDestination, pause, log, out issuedDestination, out restartRoute);
        }

        /// <summary>
        /// Entry point for each destination request. An active ride is continued. Otherwise a ride
        /// is started only when the agent is enabled on the navmesh, this side has authority, and
        /// TryFindRideRoute finds that no complete path exists but an elevator can bridge the
        /// floors. A false return leaves normal navigation to the caller.
        /// </summary>
        internal bool TryHandleDestination(
            EnemyAI actor,
            NavMeshAgent agent,
            Vector3 finalDestination,
            Action<Vector3> issueDestination,
            Action<float> pause,
            Action<string> log,
            out Vector3 issuedDestination,
            out bool restartRoute)
        {
            issuedDestination = Vector3.zero;
            restartRoute = false;
            if (_stage != RideStage.None)
            {
                return TryContinueRide(actor, agent, finalDestination, issueDestination, pause, log, out issuedDestination, out restartRoute);
            }

            if (actor == null || agent == null || !HasActorAuthority(actor) || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            if (!TryFindRideRoute(actor, agent, finalDestination, log, out HellevatorRoute route))
            {
                return false;
            }

            _activeElevator = route.Elevator;
            _sourceFloor = route.SourceFloor;
            _targetFloor = route.TargetFloor;
            _sourceApproach = route.SourceApproach;
            _targetExit = route.TargetExit;
            _finalDestination = finalDestination;
            // A car already waiting at the source floor skips the call and wait stages.
            _stage = IsCarAtFloor(_activeElevator, _sourceFloor) ? RideStage.ApproachBoard : RideStage.ApproachCall;
            _nextProgressLogAt = 0f;
            _nextToggleAllowedAt = 0f;
            // Clears stall data left from any earlier ride, so stall detection starts fresh.
            ResetApproachTracking();

            if (log != null)
            {
                log("Animated elevator route selected: elevator='" + _activeElevator.Root.name + "', source=" + _sourceFloor.Label
                    + ", target=" + _targetFloor.Label + ", car=" + CurrentCarFloorLabel(_activeElevator)
                    + ", approach=" + FormatVector(_sourceApproach) + ", exit=" + FormatVector(_targetExit)
                    + ", final=" + FormatVector(finalDestination) + ".");
            }

            // The first tick runs at once, so the caller receives the approach destination on this
            // same call.
            return TickRide(actor, agent, issueDestination, pause, log, out issuedDestination, out restartRoute);
        }

        /// <summary>
        /// Clears ride fields only; it neither reparents the actor nor restores the agent. Callers
        /// that may be mid-ride restore first, as CompleteRide and AbortRide do. The saved agent
        /// values are kept but ignored once _savedAgentState is false.
        /// </summary>
        internal void Reset()
        {
            _stage = RideStage.None;
            _activeElevator = default(HellevatorInfo);
            _sourceFloor = default(FloorInfo);
            _targetFloor = default(FloorInfo);
            _sourceApproach = Vector3.zero;
            _targetExit = Vector3.zero;
            _finalDestination = Vector3.zero;
            _originalParent = null;
            _actorParented = false;
            _savedAgentState = false;
            _nextToggleAllowedAt = 0f;
            _travelStartedAt = 0f;
            ResetApproachTracking();
            _nextProgressLogAt = 0f;
        }

        /// <summary>
        /// Runs one step of the current stage. True means the coordinator is steering this tick and
        /// issuedDestination is where the actor was sent. False with restartRoute means the ride
        /// ended or was aborted. Any exception aborts the ride, so the actor is never left parented
        /// to the car.
        /// </summary>
        private bool TickRide(
            EnemyAI actor,
            NavMeshAgent agent,
            Action<Vector3> issueDestination,
            Action<float> pause,
            Action<string> log,
            out Vector3 issuedDestination,
            out bool restartRoute)
        {
            issuedDestination = _sourceApproach;
            restartRoute = false;
            try
            {
                switch (_stage)
                {
                    // Walk to the source floor's door point, then toggle the elevator to call the
                    // car.
                    case RideStage.ApproachCall:
                        issuedDestination = _sourceApproach;
                        if (issueDestination != null)
                        {
                            issueDestination(issuedDestination);
                        }

                        // Waits until the actor is within reach of the approach point or has
                        // stopped making progress close to it.
                        if (!IsNearOrStalled(actor, agent, _sourceApproach))
                        {
                            LogProgress(log, "Animated elevator approach call: elevator='" + _activeElevator.Root.name + "', floor=" + _sourceFloor.Label
                                + ", actor=" + FormatVector(actor.transform.position) + ", approach=" + FormatVector(_sourceApproach)
                                + ", car=" + CurrentCarFloorLabel(_activeElevator) + ".");
                            return true;
                        }

                        // A false toggle here is usually the cooldown. The stage stays the same,
                        // so the call is retried on the next tick.
                        if (!TryToggleElevator(_activeElevator, log, "call to " + _sourceFloor.Label))
                        {
                            return true;
                        }

                        _stage = RideStage.WaitingForCar;
                        _travelStartedAt = Time.time;
                        ResetApproachTracking();
                        if (pause != null) pause(CommandPauseSeconds);
                        if (log != null)
                        {
                            log("Animated elevator call: elevator='" + _activeElevator.Root.name + "', requestedFloor=" + _sourceFloor.Label + ", actor=" + FormatVector(actor.transform.position) + ".");
                        }
                        return true;

                    // Keeps the actor at the approach point until the car reaches the source
                    // floor, but for at least TravelMinimumSeconds after the call. The call times
                    // out after CallWaitMaximumSeconds.
                    case RideStage.WaitingForCar:
                        issuedDestination = _sourceApproach;
                        if (issueDestination != null)
                        {
                            issueDestination(issuedDestination);
                        }

                        if (IsCarAtFloor(_activeElevator, _sourceFloor) && Time.time >= _travelStartedAt + TravelMinimumSeconds)
                        {
                            _stage = RideStage.ApproachBoard;
                            ResetApproachTracking();
                            if (log != null)
                            {
                                log("Animated elevator arrived for boarding: elevator='" + _activeElevator.Root.name + "', floor=" + _sourceFloor.Label + ", car=" + FormatVector(GetCarReferencePosition(_activeElevator)) + ".");
                            }
                            return true;
                        }

                        if (Time.time >= _travelStartedAt + CallWaitMaximumSeconds)
                        {
                            AbortRide(actor, agent, log, "call timed out waiting for " + _sourceFloor.Label);
                            restartRoute = true;
                            return false;
                        }

                        if (pause != null) pause(WaitPauseSeconds);
                        LogProgress(log, "Animated elevator waiting: elevator='" + _activeElevator.Root.name + "', requestedFloor=" + _sourceFloor.Label + ", car=" + CurrentCarFloorLabel(_activeElevator) + ", actor=" + FormatVector(actor.transform.position) + ".");
                        return true;

                    // The car must still be at the source floor. If it moved, the ride returns to
                    // ApproachCall and calls the car again.
                    case RideStage.ApproachBoard:
                        issuedDestination = _sourceApproach;
                        if (!IsCarAtFloor(_activeElevator, _sourceFloor))
                        {
                            _stage = RideStage.ApproachCall;
                            ResetApproachTracking();
                            if (log != null)
                            {
                                log("Animated elevator boarding interrupted: elevator='" + _activeElevator.Root.name + "', car moved to " + CurrentCarFloorLabel(_activeElevator) + "; recalling " + _sourceFloor.Label + ".");
                            }
                            return true;
                        }

                        if (issueDestination != null)
                        {
                            issueDestination(issuedDestination);
                        }

                        // Boards when the actor is near, has stalled near the door, or is within
                        // BoardAlignmentRange of it. Otherwise it keeps walking.
                        if (!IsNearOrStalled(actor, agent, _sourceApproach) && Vector3.Distance(actor.transform.position, _sourceApproach) > BoardAlignmentRange)
                        {
                            LogProgress(log, "Animated elevator boarding approach: elevator='" + _activeElevator.Root.name + "', floor=" + _sourceFloor.Label
                                + ", actor=" + FormatVector(actor.transform.position) + ", approach=" + FormatVector(_sourceApproach) + ".");
                            return true;
                        }

                        // Boarding failures and travel-toggle failures abort at once instead of
                        // retrying, because the actor may already have been moved into the car.
                        if (!TryBoardActor(actor, agent, _activeElevator, log))
                        {
                            AbortRide(actor, agent, log, "boarding failed");
                            restartRoute = true;
                            return false;
                        }

                        if (!TryToggleElevator(_activeElevator, log, "travel to " + _targetFloor.Label))
                        {
                            AbortRide(actor, agent, log, "travel toggle failed");
                            restartRoute = true;
                            return false;
                        }

                        _stage = RideStage.Riding;
                        _travelStartedAt = Time.time;
                        // While riding, the issued destination is the actor's own position, so the
                        // caller does not send it elsewhere.
                        issuedDestination = actor.transform.position;
                        if (pause != null) pause(CommandPauseSeconds);
                        if (log != null)
                        {
                            log("Animated elevator travel start: elevator='" + _activeElevator.Root.name + "', from=" + _sourceFloor.Label + ", to=" + _targetFloor.Label + ", actor=" + FormatVector(actor.transform.position) + ", car=" + FormatVector(GetCarReferencePosition(_activeElevator)) + ".");
                        }
                        return true;

                    // Each tick re-applies carrying and waits until the car reaches the target
                    // floor, for at least TravelMinimumSeconds and at most RideMaximumSeconds
                    // after the travel toggle.
                    case RideStage.Riding:
                        KeepActorCarried(actor, agent, _activeElevator);
                        issuedDestination = actor.transform.position;
                        if (Time.time >= _travelStartedAt + TravelMinimumSeconds && IsCarAtFloor(_activeElevator, _targetFloor))
                        {
                            // Success still sets restartRoute so the caller plans from the exit on
                            // the new floor, while the true return reports that this tick was
                            // handled.
                            CompleteRide(actor, agent, issueDestination, pause, log, out issuedDestination);
                            restartRoute = true;
                            return true;
                        }

                        if (Time.time >= _travelStartedAt + RideMaximumSeconds)
                        {
                            AbortRide(actor, agent, log, string.Format("travel timed out toward {0} after {1:F0}s", _targetFloor.Label, RideMaximumSeconds));
                            restartRoute = true;
                            return false;
                        }

                        if (pause != null) pause(WaitPauseSeconds);
                        LogProgress(log, "Animated elevator riding: elevator='" + _activeElevator.Root.name + "', target=" + _targetFloor.Label + ", car=" + CurrentCarFloorLabel(_activeElevator) + ", actor=" + FormatVector(actor.transform.position) + ".");
                        return true;
                }
            }
            catch (Exception exc)
            {
                AbortRide(actor, agent, log, "exception: " + exc.Message);
                restartRoute = true;
                return false;
            }

            // Reached only for a stage the switch does not handle, such as None. It clears the
            // state and asks for a replan.
            Reset();
            restartRoute = true;
            return false;
        }

        /// <summary>
        /// Chooses the elevator that best bridges a gap in the navmesh. The cheapest candidate
        /// wins: the complete path length to the source door point plus 0.2 times the horizontal
        /// distance from the target anchor to the destination. For example, a path of 20 and a
        /// remaining distance of 15 score 20 + 3 = 23. Candidates whose source and target floors
        /// match, or whose source door cannot be reached, are skipped.
        /// </summary>
        private static bool TryFindRideRoute(EnemyAI actor, NavMeshAgent agent, Vector3 finalDestination, Action<string> log, out HellevatorRoute route)
        {
            route = default(HellevatorRoute);
            RefreshElevatorCache(log);
            if (CachedElevators.Count == 0)
            {
                return false;
            }

            // A destination that is already fully reachable never triggers a ride.
            if (HasCompletePath(agent, finalDestination))
            {
                return false;
            }

            float bestScore = float.PositiveInfinity;
            for (int i = 0; i < CachedElevators.Count; i++)
            {
                HellevatorInfo elevator = CachedElevators[i];
                if (!elevator.IsValid)
                {
                    continue;
                }

                if (PlanarDistance(actor.transform.position, elevator.Root.transform.position) > MaxElevatorRouteHorizontalDistance &&
                    PlanarDistance(finalDestination, elevator.Root.transform.position) > MaxElevatorRouteHorizontalDistance)
                {
                    continue;
                }

                // Floors are picked by height alone, so an actor and a destination nearest the
                // same anchor need no ride.
                FloorInfo sourceFloor = NearestFloorByHeight(elevator, actor.transform.position);
                FloorInfo targetFloor = NearestFloorByHeight(elevator, finalDestination);
                if (sourceFloor.SameFloor(targetFloor))
                {
                    continue;
                }

                Vector3 sourceApproach;
                if (!TryResolveDoorPoint(actor.transform.position, sourceFloor.Anchor, out sourceApproach))
                {
                    continue;
                }

                Vector3 targetExit;
                // Only the source door point must resolve, because the actor has to walk there.
                // The exit falls back to the anchor and is snapped again when the actor is
                // restored.
                if (!TryResolveDoorPoint(finalDestination, targetFloor.Anchor, out targetExit))
                {
                    targetExit = targetFloor.Anchor;
                }

                float sourcePathLength;
                if (!TryCalculateCompletePath(agent, sourceApproach, out sourcePathLength))
                {
                    continue;
                }

                float targetToFinal = PlanarDistance(finalDestination, targetFloor.Anchor);
                float score = sourcePathLength + targetToFinal * 0.2f;
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                route = new HellevatorRoute(elevator, sourceFloor, targetFloor, sourceApproach, targetExit);
            }

            // bestScore stays infinite only when no candidate passed every check.
            return !float.IsPositiveInfinity(bestScore);
        }

        /// <summary>
        /// Both the owning client and the server count as controlling the actor.
        /// </summary>
        private static bool HasActorAuthority(EnemyAI actor)
        {
            return actor != null && (actor.IsOwner || actor.IsServer);
        }

        /// <summary>
        /// Snaps the destination onto the navmesh within 4 units when it can, so a destination
        /// slightly off the mesh is still judged reachable. Any failed or partial path reports
        /// false.
        /// </summary>
        private static bool HasCompletePath(NavMeshAgent agent, Vector3 destination)
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            Vector3 path_destination = destination;
            NavMeshHit destination_hit;
            if (NavMesh.SamplePosition(destination, out destination_hit, 4f, NavMesh.AllAreas))
            {
                path_destination = destination_hit.position;
            }

            using (NavMeshPathScope scope = new NavMeshPathScope())
            {
                if (!agent.CalculatePath(path_destination, scope.Path))
                {
                    return false;
                }

                return scope.Path.status == NavMeshPathStatus.PathComplete;
            }
        }

        /// <summary>
        /// Unlike HasCompletePath, this does not snap the destination. It succeeds only for a
        /// complete path and returns its length summed from the corners.
        /// </summary>
        private static bool TryCalculateCompletePath(NavMeshAgent agent, Vector3 destination, out float pathLength)
        {
            pathLength = float.PositiveInfinity;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            using (NavMeshPathScope scope = new NavMeshPathScope())
            {
                if (!agent.CalculatePath(destination, scope.Path))
                {
                    return false;
                }

                if (scope.Path.status != NavMeshPathStatus.PathComplete)
                {
                    return false;
                }

                pathLength = EstimatePathLength(scope.Path);
                return true;
            }
        }

        /// <summary>
        /// Decides when the approach is done. Within DoorApproachNearDistance (1.35) it is true.
        /// Beyond ApproachStallDistance (1.75) it is false and tracking resets. In between, an
        /// agent whose remaining path is short also counts. Otherwise stall timing applies: at
        /// distance 1.6 seeded at t = 10, a reading of 1.5 at t = 11 is not progress, since it
        /// needs less than 1.25, so at t = 11.35 it returns true.
        /// </summary>
        private bool IsNearOrStalled(EnemyAI actor, NavMeshAgent agent, Vector3 approachDestination)
        {
            if (actor == null)
            {
                return false;
            }

            float distance = Vector3.Distance(actor.transform.position, approachDestination);
            if (distance <= DoorApproachNearDistance)
            {
                ResetApproachTracking();
                return true;
            }

            if (distance > ApproachStallDistance)
            {
                ResetApproachTracking();
                return false;
            }

            if (agent != null && agent.enabled && agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance <= DoorApproachNearDistance)
            {
                return true;
            }

            // Seeds the tracking when the target moved by more than BoardAlignmentRange, when
            // there is no earlier reading, or at time zero.
            if (Vector3.Distance(_lastApproachDestination, approachDestination) > BoardAlignmentRange ||
                float.IsInfinity(_lastApproachDistance) ||
                Time.time <= 0f)
            {
                _lastApproachDestination = approachDestination;
                _lastApproachDistance = distance;
                _lastApproachProgressAt = Time.time;
                return false;
            }

            if (distance + ApproachProgressEpsilon < _lastApproachDistance)
            {
                _lastApproachDistance = distance;
                _lastApproachProgressAt = Time.time;
                return false;
            }

            return Time.time - _lastApproachProgressAt >= ApproachStallSeconds;
        }

        /// <summary>
        /// Teleports the actor onto the car floor and parents it under the animated container, so
        /// the animation carries it. The agent is first stopped and its position sync turned off,
        /// so it does not pull the actor back. If anything throws, the actor is restored at the
        /// source door point and false is returned.
        /// </summary>
        private bool TryBoardActor(EnemyAI actor, NavMeshAgent agent, HellevatorInfo elevator, Action<string> log)
        {
            if (actor == null || !elevator.IsValid)
            {
                return false;
            }

            try
            {
                // Saved before the agent is touched. SaveAgentState ignores later calls within the
                // same ride, so the pre-boarding values are never overwritten.
                SaveAgentState(agent);
                _originalParent = actor.transform.parent;
                Vector3 boardPoint = GetBoardPoint(elevator, agent);
                if (agent != null && agent.enabled)
                {
                    if (agent.isOnNavMesh)
                    {
                        agent.ResetPath();
                    }

                    agent.isStopped = true;
                    agent.updatePosition = false;
                }

                actor.transform.position = boardPoint;
                // worldPositionStays keeps the board point in world space while the parent
                // changes.
                actor.transform.SetParent(elevator.AnimContainer, true);
                // Keeps the networked server position in step with the teleport.
                actor.serverPosition = actor.transform.position;
                _actorParented = true;
                if (log != null)
                {
                    log("Animated elevator board: elevator='" + elevator.Root.name + "', body='" + elevator.Body.name + "', board=" + FormatVector(boardPoint) + ".");
                }
                return true;
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log("Animated elevator board failed: " + exc.Message);
                }

                RestoreActorFromManualCarry(actor, agent, _sourceApproach, log);
                return false;
            }
        }

        /// <summary>
        /// Called every riding tick. It re-parents the actor if the flag says it is not parented,
        /// and keeps the agent stopped with no path. Agent errors are ignored so carrying goes on,
        /// and serverPosition tracks the car as it moves.
        /// </summary>
        private void KeepActorCarried(EnemyAI actor, NavMeshAgent agent, HellevatorInfo elevator)
        {
            if (actor == null || !elevator.IsValid)
            {
                return;
            }

            if (!_actorParented)
            {
                actor.transform.SetParent(elevator.AnimContainer, true);
            }

            if (agent != null && agent.enabled)
            {
                try
                {
                    if (agent.isOnNavMesh && agent.hasPath)
                    {
                        agent.ResetPath();
                    }
                    agent.isStopped = true;
                    agent.updatePosition = false;
                }
                catch
                {
                }
            }

            actor.serverPosition = actor.transform.position;
        }

        /// <summary>
        /// Ends a successful ride. The actor is unparented and warped to the target exit, then sent
        /// toward it, before the state is cleared.
        /// </summary>
        private void CompleteRide(
            EnemyAI actor,
            NavMeshAgent agent,
            Action<Vector3> issueDestination,
            Action<float> pause,
            Action<string> log,
            out Vector3 issuedDestination)
        {
            issuedDestination = _targetExit;
            RestoreActorFromManualCarry(actor, agent, _targetExit, log);
            if (issueDestination != null)
            {
                issueDestination(_targetExit);
            }
            if (pause != null) pause(CommandPauseSeconds);

            if (log != null)
            {
                log("Animated elevator travel end: elevator='" + _activeElevator.Root.name + "', arrived=" + _targetFloor.Label + ", exit=" + FormatVector(_targetExit) + ", final=" + FormatVector(_finalDestination) + ".");
            }

            Reset();
        }

        /// <summary>
        /// Puts the actor back on solid ground and clears the ride. The start point is the source
        /// door point, or the actor's position when that point is zero, which means unset. If the
        /// elevator is still valid, the point is moved to the door of the floor the car is nearest,
        /// so an actor carried partway lands beside the car's current floor.
        /// </summary>
        private void AbortRide(EnemyAI actor, NavMeshAgent agent, Action<string> log, string reason)
        {
            Vector3 safePoint = _sourceApproach != Vector3.zero ? _sourceApproach : (actor != null ? actor.transform.position : Vector3.zero);
            if (_activeElevator.IsValid)
            {
                FloorInfo currentFloor = NearestFloorByHeight(_activeElevator, GetCarReferencePosition(_activeElevator));
                Vector3 carFloorPoint;
                if (TryResolveDoorPoint(safePoint, currentFloor.Anchor, out carFloorPoint))
                {
                    safePoint = carFloorPoint;
                }
            }

            RestoreActorFromManualCarry(actor, agent, safePoint, log);
            if (log != null)
            {
                log("Animated elevator ride aborted: reason=" + reason + ", safe=" + FormatVector(safePoint) + ".");
            }

            Reset();
        }

        /// <summary>
        /// Undoes boarding in order: unparent, restore the agent's update flags, snap the target
        /// onto the navmesh within 8 units, warp the agent, then set the transform and server
        /// position. A second warp to a re-sampled point runs if the first did not succeed. The
        /// finally block clears the carry flags even when a step throws.
        /// </summary>
        private void RestoreActorFromManualCarry(EnemyAI actor, NavMeshAgent agent, Vector3 targetPosition, Action<string> log)
        {
            try
            {
                if (actor != null && _actorParented)
                {
                    actor.transform.SetParent(_originalParent, true);
                }

                if (agent != null && agent.enabled)
                {
                    // Without saved state, position sync is forced back on and rotation sync is
                    // left as it is.
                    agent.updatePosition = _savedAgentState ? _agentUpdatePosition : true;
                    agent.updateRotation = _savedAgentState ? _agentUpdateRotation : agent.updateRotation;
                    if (agent.isOnNavMesh)
                    {
                        agent.ResetPath();
                    }
                }

                Vector3 adjusted_position = targetPosition;
                NavMeshHit hit;
                if (NavMesh.SamplePosition(targetPosition, out hit, DoorApproachSampleDistance, NavMesh.AllAreas))
                {
                    adjusted_position = hit.position;
                }

                bool warped = false;
                if (agent != null && agent.enabled)
                {
                    try
                    {
                        warped = agent.Warp(adjusted_position);
                        // Without saved state the agent is left moving, so the caller's next
                        // destination takes effect.
                        agent.isStopped = _savedAgentState ? _agentWasStopped : false;
                    }
                    catch (Exception warp_exc)
                    {
                        if (log != null)
                        {
                            log("Animated elevator agent restore warp skipped: " + warp_exc.Message);
                        }
                    }
                }

                if (actor != null)
                {
                    actor.transform.position = adjusted_position;
                    actor.serverPosition = adjusted_position;
                }

                if (!warped && agent != null && agent.enabled && NavMesh.SamplePosition(adjusted_position, out hit, DoorApproachSampleDistance, NavMesh.AllAreas))
                {
                    try
                    {
                        agent.Warp(hit.position);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log("Animated elevator restore failed: " + exc.Message);
                }
            }
            finally
            {
                _actorParented = false;
                _originalParent = null;
                _savedAgentState = false;
            }
        }

        /// <summary>
        /// Records the agent's flags once per ride. Only RestoreActorFromManualCarry, through its
        /// finally block, and Reset clear the flag.
        /// </summary>
        private void SaveAgentState(NavMeshAgent agent)
        {
            if (agent == null || _savedAgentState)
            {
                return;
            }

            _savedAgentState = true;
            _agentUpdatePosition = agent.updatePosition;
            _agentUpdateRotation = agent.updateRotation;
            _agentWasStopped = agent.isStopped;
        }

        /// <summary>
        /// Fires the elevator's animation trigger as a non-player, once per cooldown. The cooldown
        /// is set before the attempt, so a trigger that throws still blocks retries for
        /// ToggleCooldownSeconds. It returns false for an invalid elevator, during the cooldown or
        /// on an exception.
        /// </summary>
        private bool TryToggleElevator(HellevatorInfo elevator, Action<string> log, string reason)
        {
            if (!elevator.IsValid)
            {
                return false;
            }

            if (Time.time < _nextToggleAllowedAt)
            {
                return false;
            }

            _nextToggleAllowedAt = Time.time + ToggleCooldownSeconds;
            try
            {
                elevator.Trigger.TriggerAnimationNonPlayer(false, false, false);
                if (log != null)
                {
                    log(string.Format(
                        "Animated elevator toggle: elevator='{0}', reason={1}, boolValue={2}, car={3}.",
                        elevator.Root.name,
                        reason,
                        elevator.Trigger.boolValue,
                        FormatVector(GetCarReferencePosition(elevator))));
                }
                return true;
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log("Animated elevator toggle failed: elevator='" + elevator.Root.name + "', reason=" + reason + ", error=" + exc.Message + ".");
                }
                return false;
            }
        }

        /// <summary>
        /// Keeps the static cache in step with the current round. A change of round manager or
        /// round key clears the cache and logging flags. The scene is then scanned once per round:
        /// each trigger that looks like an elevator is resolved to its root, each root is taken
        /// once, with the first trigger found winning, and it is kept only if TryCreateInfo
        /// succeeds.
        /// </summary>
        private static void RefreshElevatorCache(Action<string> log)
        {
            RoundManager roundManager = RoundManager.Instance;
            int roundKey = GetRoundKey();
            if (!ReferenceEquals(roundManager, _cachedRound) || roundKey != _cachedRoundKey)
            {
                CachedElevators.Clear();
                LoggedDetections.Clear();
                _cachedRound = roundManager;
                _cachedRoundKey = roundKey;
                _cacheBuilt = false;
                _loggedMissingAnchors = false;
            }

            if (_cacheBuilt)
            {
                return;
            }

            _cacheBuilt = true;
            CachedElevators.Clear();

            AnimatedObjectTrigger[] triggers = UnityEngine.Object.FindObjectsOfType<AnimatedObjectTrigger>();
            if (triggers == null || triggers.Length == 0)
            {
                return;
            }

            HashSet<int> seenRoots = new HashSet<int>();
            for (int i = 0; i < triggers.Length; i++)
            {
                AnimatedObjectTrigger trigger = triggers[i];
                if (trigger == null)
                {
                    continue;
                }

                GameObject root = ResolveHellevatorRoot(trigger);
                if (root == null)
                {
                    continue;
                }

                int instanceId = root.GetInstanceID();
                if (!seenRoots.Add(instanceId))
                {
                    continue;
                }

                HellevatorInfo info;
                if (!TryCreateInfo(root, trigger, log, out info))
                {
                    continue;
                }

                CachedElevators.Add(info);
                if (LoggedDetections.Add(instanceId) && log != null)
                {
                    log("Animated elevator detected: root='" + root.name + "', lower=" + FormatVector(info.Lower.Anchor) + ", upper=" + FormatVector(info.Upper.Anchor)
                        + ", car=" + FormatVector(GetCarReferencePosition(info)) + ", " + string.Format("height={0:F1}m.", Mathf.Abs(info.Upper.Anchor.y - info.Lower.Anchor.y)));
                }
            }
        }

        /// <summary>
        /// Mixes the map seed and the active scene handle. For example, seed 5 and handle 3 give 5
        /// * 397 = 1985, and 1985 XOR 3 = 1986. Multiplication binds before XOR, and unchecked lets
        /// large seeds wrap around.
        /// </summary>
        private static int GetRoundKey()
        {
            int mapSeed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            int sceneHandle = SceneManager.GetActiveScene().handle;
            return unchecked(mapSeed * 397 ^ sceneHandle);
        }

        /// <summary>
        /// Walks up from the trigger to the nearest ancestor whose name starts with the elevator
        /// prefix. If there is none, the trigger's own object is used when it passes
        /// LooksLikeHellevatorRoot, and otherwise null is returned.
        /// </summary>
        private static GameObject ResolveHellevatorRoot(AnimatedObjectTrigger trigger)
        {
            if (trigger == null || !LooksLikeHellevatorTrigger(trigger))
            {
                return null;
            }

            Transform current = trigger.transform;
            while (current != null)
            {
                if (current.name.StartsWith("ACF_Hellevator", StringComparison.OrdinalIgnoreCase))
                {
                    return current.gameObject;
                }

                current = current.parent;
            }

            GameObject candidate = trigger.gameObject;
            if (!LooksLikeHellevatorRoot(candidate, trigger))
            {
                return null;
            }

            return candidate;
        }

        /// <summary>
        /// Builds elevator info from a root. The root must look like an elevator and contain an
        /// AnimContainer and an ElevatorMainBody, looked up first by path and then by a
        /// case-insensitive deep search. It also needs lower and upper anchors at least
        /// MinimumFloorHeight apart; the lower anchor becomes "lower" and the higher one "upper".
        /// </summary>
        private static bool TryCreateInfo(GameObject root, AnimatedObjectTrigger trigger, Action<string> log, out HellevatorInfo info)
        {
            info = default(HellevatorInfo);
            if (root == null || trigger == null)
            {
                return false;
            }

            InteractTrigger interactTrigger = root.GetComponent<InteractTrigger>() ?? root.GetComponentInChildren<InteractTrigger>(true);
            bool is_hellevator_candidate = LooksLikeHellevatorRoot(root, trigger) || LooksLikeHellevatorInteract(interactTrigger);
            if (!is_hellevator_candidate)
            {
                return false;
            }

            Transform animContainer = root.transform.Find("AnimContainer") ?? FindChildByName(root.transform, "AnimContainer");
            Transform body = root.transform.Find("AnimContainer/ElevatorMainBody") ?? FindChildByName(root.transform, "ElevatorMainBody");
            if (animContainer == null || body == null)
            {
                return false;
            }

            Vector3 anchorA;
            Vector3 anchorB;
            // Both lookups must succeed before the height gap is checked. A gap under 4 units
            // rejects the candidate just as a missing anchor does.
            if (!TryFindFloorAnchor(root.transform, false, out anchorA) || !TryFindFloorAnchor(root.transform, true, out anchorB) || Mathf.Abs(anchorB.y - anchorA.y) < MinimumFloorHeight)
            {
                if (!_loggedMissingAnchors)
                {
                    _loggedMissingAnchors = true;
                    if (log != null)
                    {
                        log("Animated elevator candidate skipped: root='" + root.name + "' missing usable LowerOuter/UpperOuter anchors.");
                    }
                }
                return false;
            }

            // Anchors are named by transform names, so they are ordered by height here to keep
            // Lower below Upper.
            if (anchorB.y < anchorA.y)
            {
                Vector3 swap = anchorA;
                anchorA = anchorB;
                anchorB = swap;
            }

            info = new HellevatorInfo(root, trigger, animContainer, body, new FloorInfo("lower", anchorA), new FloorInfo("upper", anchorB));
            return true;
        }

        /// <summary>
        /// A trigger must qualify first. Then either the root's name prefix or a nearby
        /// InteractTrigger whose hover text mentions the elevator is enough.
        /// </summary>
        private static bool LooksLikeHellevatorRoot(GameObject root, AnimatedObjectTrigger trigger)
        {
            if (root == null || trigger == null || !LooksLikeHellevatorTrigger(trigger))
            {
                return false;
            }

            if (root.name.StartsWith("ACF_Hellevator", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            InteractTrigger interactTrigger = root.GetComponent<InteractTrigger>() ?? root.GetComponentInChildren<InteractTrigger>(true);
            return LooksLikeHellevatorInteract(interactTrigger);
        }

        /// <summary>
        /// Only bool-style triggers driving an "Open" animation parameter, compared without regard
        /// to case, are considered.
        /// </summary>
        private static bool LooksLikeHellevatorTrigger(AnimatedObjectTrigger trigger)
        {
            return trigger != null && trigger.isBool && string.Equals(trigger.animationString, "Open", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeHellevatorInteract(InteractTrigger trigger)
        {
            return trigger != null && !string.IsNullOrEmpty(trigger.hoverTip) && trigger.hoverTip.IndexOf("Use Elevator", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds a floor anchor in three tiers, each averaging its matches. First come transforms
        /// named with the floor word and "outer", then any transform named with the floor word,
        /// then the world-space centres of box colliders with both words. It returns false only
        /// when all three find nothing.
        /// </summary>
        private static bool TryFindFloorAnchor(Transform root, bool upper, out Vector3 anchor)
        {
            anchor = Vector3.zero;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            if (TryAverageNamedTransforms(transforms, upper, true, out anchor))
            {
                return true;
            }

            if (TryAverageNamedTransforms(transforms, upper, false, out anchor))
            {
                return true;
            }

            BoxCollider[] colliders = root.GetComponentsInChildren<BoxCollider>(true);
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                BoxCollider boxCollider = colliders[i];
                if (boxCollider == null)
                {
                    continue;
                }

                if (!NameMatchesFloor(boxCollider.name, upper, true))
                {
                    continue;
                }

                sum += boxCollider.transform.TransformPoint(boxCollider.center);
                count++;
            }

            if (count <= 0)
            {
                return false;
            }

            anchor = sum / count;
            return true;
        }

        /// <summary>
        /// Averages the world positions of all matching transforms, including inactive ones. For
        /// example, matches at y = 0 and y = 2 give an anchor at y = 1.
        /// </summary>
        private static bool TryAverageNamedTransforms(Transform[] transforms, bool upper, bool requireOuter, out Vector3 anchor)
        {
            anchor = Vector3.zero;
            if (transforms == null)
            {
                return false;
            }

            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform transform = transforms[i];
                if (transform == null || !NameMatchesFloor(transform.name, upper, requireOuter))
                {
                    continue;
                }

                sum += transform.position;
                count++;
            }

            if (count <= 0)
            {
                return false;
            }

            anchor = sum / count;
            return true;
        }

        /// <summary>
        /// Matches by case-insensitive substring. For example, "LowerOuterDoor" matches the lower
        /// floor whether or not "outer" is required, while "LowerFrame" matches only when it is
        /// not. A name holding both "upper" and "lower" matches either floor.
        /// </summary>
        private static bool NameMatchesFloor(string name, bool upper, bool requireOuter)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string lowered = name.ToLowerInvariant();
            bool floor = upper ? lowered.Contains("upper") : lowered.Contains("lower");
            if (!floor)
            {
                return false;
            }

            return !requireOuter || lowered.Contains("outer");
        }

        /// <summary>
        /// Returns the first case-insensitive match in GetComponentsInChildren order, which
        /// includes the root itself and inactive children, or null.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] == null)
                {
                    continue;
                }

                if (string.Equals(transforms[i].name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return transforms[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a floor anchor into a walkable point. It first samples around the anchor itself.
        /// Failing that, it steps outward horizontally from the anchor toward the reference point
        /// at six growing offsets, from 1.5 to 14 units, using world forward when the reference is
        /// almost straight above or below. If nothing is found it reports false and returns the
        /// anchor unchanged.
        /// </summary>
        private static bool TryResolveDoorPoint(Vector3 reference, Vector3 anchor, out Vector3 point)
        {
            NavMeshHit hit;
            if (NavMesh.SamplePosition(anchor, out hit, DoorApproachSampleDistance, NavMesh.AllAreas))
            {
                point = hit.position;
                return true;
            }

            Vector3 outward = reference - anchor;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = Vector3.forward;
            }

            outward.Normalize();
            float[] offsets = new float[] { 1.5f, 3f, 5f, 7f, 10f, CallWaitMaximumSeconds };
            for (int i = 0; i < offsets.Length; i++)
            {
                if (NavMesh.SamplePosition(anchor + outward * offsets[i], out hit, DoorApproachSampleDistance, NavMesh.AllAreas))
                {
                    point = hit.position;
                    return true;
                }
            }

            point = anchor;
            return false;
        }

        /// <summary>
        /// Stands the actor at the horizontal centre of the car body's bounds, on the bounds' floor
        /// raised by the agent's base offset, clamped at zero. For example, bounds from y = 10 to
        /// 13 with a base offset of 0.5 give y = 10.5. Without bounds it uses the body's pivot.
        /// </summary>
        private static Vector3 GetBoardPoint(HellevatorInfo elevator, NavMeshAgent agent)
        {
            Bounds bodyBounds;
            if (TryGetBodyBounds(elevator.Body, out bodyBounds))
            {
                Vector3 point = bodyBounds.center;
                point.y = bodyBounds.min.y + (agent != null ? Mathf.Max(0f, agent.baseOffset) : 0f);
                return point;
            }

            return elevator.Body.position;
        }

        /// <summary>
        /// Merges the world bounds of non-trigger colliders under the body, inactive ones included.
        /// Renderer bounds are used only when no such collider exists, and it returns false when
        /// neither is found.
        /// </summary>
        private static bool TryGetBodyBounds(Transform body, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (body == null)
            {
                return false;
            }

            bool initialized = false;
            Collider[] colliders = body.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }

                if (!initialized)
                {
                    bounds = collider.bounds;
                    initialized = true;
                    continue;
                }

                bounds.Encapsulate(collider.bounds);
            }

            if (initialized)
            {
                return true;
            }

            Renderer[] renderers = body.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                if (!initialized)
                {
                    bounds = renderer.bounds;
                    initialized = true;
                    continue;
                }

                bounds.Encapsulate(renderer.bounds);
            }

            return initialized;
        }

        /// <summary>
        /// Compares the body's height with the floor anchor's. For anchors at y = 0 and y = 30 the
        /// tolerance is max(1.65, 2.4) = 2.4, so a body at y = 28 counts as at the upper floor and
        /// one at y = 27 does not.
        /// </summary>
        private static bool IsCarAtFloor(HellevatorInfo elevator, FloorInfo floor)
        {
            if (!elevator.IsValid)
            {
                return false;
            }

            float threshold = Mathf.Max(TravelArrivalThreshold, Mathf.Abs(elevator.Upper.Anchor.y - elevator.Lower.Anchor.y) * 0.08f);
            float height = Mathf.Abs(GetCarReferencePosition(elevator).y - floor.Anchor.y);
            return height <= threshold;
        }

        private static FloorInfo NearestFloorByHeight(HellevatorInfo elevator, Vector3 position)
        {
            float lowerDistance = Mathf.Abs(position.y - elevator.Lower.Anchor.y);
            float upperDistance = Mathf.Abs(position.y - elevator.Upper.Anchor.y);
            // Ties go to the lower floor.
            return upperDistance < lowerDistance ? elevator.Upper : elevator.Lower;
        }

        /// <summary>
        /// Falls back from body to container to root, and to the origin when all are missing.
        /// </summary>
        private static Vector3 GetCarReferencePosition(HellevatorInfo elevator)
        {
            if (elevator.Body != null)
            {
                return elevator.Body.position;
            }

            if (elevator.AnimContainer != null)
            {
                return elevator.AnimContainer.position;
            }

            return elevator.Root != null ? elevator.Root.transform.position : Vector3.zero;
        }

        private static string CurrentCarFloorLabel(HellevatorInfo elevator)
        {
            if (!elevator.IsValid)
            {
                return "<none>";
            }

            FloorInfo floor = NearestFloorByHeight(elevator, GetCarReferencePosition(elevator));
            return floor.Label;
        }

        /// <summary>
        /// After this, the next IsNearOrStalled call within its stall band seeds fresh readings.
        /// </summary>
        private void ResetApproachTracking()
        {
            _lastApproachDestination = Vector3.zero;
            _lastApproachDistance = float.PositiveInfinity;
            _lastApproachProgressAt = 0f;
        }

        /// <summary>
        /// Lets at most one progress message through per ProgressLogIntervalSeconds; the first
        /// always passes because the timestamp starts at zero.
        /// </summary>
        private void LogProgress(Action<string> log, string message)
        {
            if (log == null || Time.time < _nextProgressLogAt)
            {
                return;
            }

            _nextProgressLogAt = Time.time + ProgressLogIntervalSeconds;
            log(message);
        }

        /// <summary>
        /// Sums the straight segments between corners. A path with fewer than two corners measures
        /// 0, which gives the lowest possible score in route selection.
        /// </summary>
        private static float EstimatePathLength(NavMeshPath path)
        {
            if (path == null || path.corners == null || path.corners.Length < 2)
            {
                return 0f;
            }

            float length = 0f;
            Vector3 previous = path.corners[0];
            for (int i = 1; i < path.corners.Length; i++)
            {
                Vector3 current = path.corners[i];
                length += Vector3.Distance(previous, current);
                previous = current;
            }

            return length;
        }

        /// <summary>
        /// Ignores height, so points on different floors directly above each other are at distance
        /// 0.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Two decimal places per axis, used for every vector in log messages.
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return string.Format("({0:F2}, {1:F2}, {2:F2})", value.x, value.y, value.z);
        }
    }
}
