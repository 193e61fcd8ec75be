/*
 * Keeps the soldier's navigation state on one tick-driven path. The state covers who writes the
 * body position (the NavMesh agent, a crossing or a seat), timed dwells that hold the agent
 * stopped, and arrival and flood checks that turn state changes into decision requests. Movement
 * calls are wrapped into goals for the motion owner, and rejected requests are logged through rate
 * gates. Live hazard discs are tested against planned or live route corners, and a refused route
 * is swapped for a detour waypoint near the disc when one exists. Payload coupling and passenger
 * holds borrow the crossing and seated writers, so their begin and end calls must be paired.
 */
using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        internal sealed partial class BlacksiteNavigator : IDisposable
        {
            /// <summary>
            /// Climbing always needs both hands and not jumping never does. A plain jump needs them
            /// only when its animator speed, derived from the crossing time, would show the jump
            /// clip. A ship crossing defers to the crossing kind and the current ladder phase.
            /// </summary>
            internal bool RequiresBothHands
            {
                get
                {
                    if (IsWorldClimbing)
                    {
                        return true;
                    }
                    if (!IsJumping)
                    {
                        return false;
                    }
                    return !ShipCrossingKind.HasValue
                        ? BlacksiteTraversalPresentation.ShowsJumpClip(
                            BlacksiteTraversalPresentation.JumpAnimatorSpeed(
                                CrossingSeconds))
                        : BlacksiteLinkCrossing.ShipCrossingTakesHands(
                            ShipCrossingKind.Value,
                            LadderPhase);
                }
            }

            /// <summary>
            /// Stamped with the request time by the melee approach call.
            /// </summary>
            private float _combatDestinationAt = float.NegativeInfinity;
            /// <summary>
            /// Scratch path reused by every reachability walk in this file, so each walk overwrites
            /// the previous one.
            /// </summary>
            private readonly NavMeshPath _navPath = new NavMeshPath();
            /// <summary>
            /// Last flood step seen by the maintenance tick; int.MinValue means no flood was
            /// observed.
            /// </summary>
            private int _floodStep = int.MinValue;
            private string _issuer = "none";
            private float _issuedAt = float.NegativeInfinity;
            /// <summary>
            /// Corner buffer read by the in-force route check, together with _routeCornerCount.
            /// </summary>
            private Vector3[] _routeCorners = new Vector3[16];
            private float _routeCornersIssuedAt = float.NaN;

            /// <summary>
            /// The motion owner gets both the soldier and this navigator, so requests made through
            /// it can call back here.
            /// </summary>
            internal BlacksiteNavigator(BlacksiteSoldierAI soldier)
            {
                _soldier = soldier;
                _motion = new BlacksiteMotionOwner(soldier, this);
            }

            /// <summary>
            /// The first non-null agent sticks, and later calls never replace it. The soldier's own
            /// agent field is filled only when it is still empty.
            /// </summary>
            internal void Bind(NavMeshAgent agent)
            {
                if (_agent == null)
                {
                    _agent = agent;
                }

                if (_soldier.agent == null && _agent != null)
                {
                    _soldier.agent = _agent;
                }
            }

            /// <summary>
            /// Lazily builds the interaction coordinator once an agent is bound. It is never
            /// rebuilt after disposal.
            /// </summary>
            internal void EnsureInteractions()
            {
                if (!_disposed && _interactionCoordinator == null && _agent != null)
                {
                    _interactionCoordinator = new BlacksiteInteractionCoordinator(_soldier, _agent);
                }
            }

            /// <summary>
            /// Idempotent. The ladder and jump are released before the coordinator and motion state
            /// are cleared, and the writer returns to the agent, so a reused navigator starts
            /// agent-driven with no dwell.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                ReleaseWorldLadder();
                ReleaseJump("dispose");
                _interactionCoordinator?.Dispose();
                _interactionCoordinator = null;
                _motion.Clear();
                _bodyWriter = BlacksiteBodyWriter.Agent;
                _dwellUntil = 0f;
                _dwellReason = null;
                _patrolAlertUntil = 0f;
                _shipQueueSince = 0f;
                _directBoardShip = null;
            }

            /// <summary>
            /// Zero or negative durations are ignored. A dwell can only be lengthened: at t=10,
            /// Dwell(2) sets the end to 12, and a later Dwell(1) at t=10.5 ends at 11.5, which is
            /// not later, so it is dropped and the earlier reason stays.
            /// </summary>
            internal void Dwell(float seconds, string reason)
            {
                if (seconds <= 0f)
                {
                    return;
                }

                var until = Time.time + seconds;
                // Patrol alerts keep their own deadline, so ending one cannot cut short a combat
                // or interaction dwell, and the reverse holds too.
                if (reason == "patrolAlert")
                {
                    if (until <= _patrolAlertUntil)
                    {
                        return;
                    }

                    _patrolAlertUntil = until;
                }
                else
                {
                    if (until <= _dwellUntil)
                    {
                        return;
                    }

                    _dwellUntil = until;
                    _dwellReason = reason;
                }

                // Runs only when a deadline was actually extended.
                _motion.StopAgent();
            }

            /// <summary>
            /// The agent is resumed only when no other dwell is running and the agent owns the
            /// body; otherwise the other owner decides when motion restarts.
            /// </summary>
            internal void EndPatrolAlert()
            {
                if (_patrolAlertUntil <= 0f)
                {
                    return;
                }

                _patrolAlertUntil = 0f;
                if (!InDwell && _bodyWriter == BlacksiteBodyWriter.Agent)
                {
                    _motion.ResumeAgent();
                }
            }

            /// <summary>
            /// Clears both deadlines at once, unlike EndPatrolAlert.
            /// </summary>
            internal void EndDwell()
            {
                _dwellUntil = 0f;
                _dwellReason = null;
                _patrolAlertUntil = 0f;
                if (_bodyWriter == BlacksiteBodyWriter.Agent)
                {
                    _motion.ResumeAgent();
                }
            }

            /// <summary>
            /// Only the agent writer can hand over to a crossing. The call returns false while
            /// seated or already crossing, so two crossings never overlap.
            /// </summary>
            internal bool BeginCrossing(string reason)
            {
                if (_bodyWriter != BlacksiteBodyWriter.Agent)
                {
                    return false;
                }

                _bodyWriter = BlacksiteBodyWriter.Crossing;
                _motion.StopAgent();
                return true;
            }

            internal void EndCrossing(Vector3 at)
            {
                if (_bodyWriter == BlacksiteBodyWriter.Crossing)
                {
                    HandBack(at);
                }
            }

            /// <summary>
            /// Takes the body unconditionally, overriding a crossing if one is active.
            /// </summary>
            internal void BeginSeat(string reason)
            {
                _bodyWriter = BlacksiteBodyWriter.Seated;
                _motion.StopAgent();
            }

            internal void EndSeat(Vector3 at)
            {
                if (_bodyWriter == BlacksiteBodyWriter.Seated)
                {
                    HandBack(at);
                }
            }

            /// <summary>
            /// Returns the body to the agent after a crossing or seat. Movement resumes unless a
            /// dwell is still running.
            /// </summary>
            private void HandBack(Vector3 at)
            {
                _bodyWriter = BlacksiteBodyWriter.Agent;
                if (!InDwell)
                {
                    _motion.ResumeAgent();
                }

                // An enabled agent that was moved off the mesh is rebound at the hand-back point.
                // A soldier aboard the ship is left alone.
                if (_agent != null && _agent.enabled && !_agent.isOnNavMesh && !_soldier._boardedShip)
                {
                    BindAt(at, "hand-back");
                }

                // Forces a fresh destination, because the route held before the crossing or seat
                // may no longer fit the new position.
                RequestImmediateDestinationRefresh();
            }

            /// <summary>
            /// Runs once per update and does nothing after disposal. Its order matters: dwell
            /// expiry, mesh recovery and the interaction leg all update the issued destination
            /// before arrival is judged from it. Only rising edges of arrival, route-end and
            /// ground-route flags request decisions, so a steady state does not spam the decision
            /// loop.
            /// </summary>
            internal void TickMaintenance()
            {
                if (_disposed)
                {
                    return;
                }

                _motion.Tick();
                // An expired dwell is cleared and triggers an outcome decision. While the dwell
                // runs, the agent is stopped again each tick in case something resumed it.
                if (DwellUntil > 0f)
                {
                    if (!InDwell)
                    {
                        EndDwell();
                        _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
                    }
                    else if (_bodyWriter == BlacksiteBodyWriter.Agent)
                    {
                        _motion.StopAgent();
                    }
                }
                EnsureOnNavMesh();
                _interactionCoordinator?.TickGateInReach(
                    BodyHeldOnRoute,
                    _issuedDestination);

                // The goal is captured before TickLeg may replace the issued destination, so the
                // note records the goal the interaction step serves.
                var goalBeforeInteraction = CommitmentGoal;
                if (_interactionCoordinator != null &&
                    _interactionCoordinator.TickLeg(out var interactionDestination))
                {
                    RecordInteractionStep(interactionDestination);
                    NoteIssuedGoal(goalBeforeInteraction, "interaction");
                }

                // While a path is pending, the previous arrival flags are kept, so a recalculating
                // path does not briefly report departure.
                var pathState = PathState;
                var goalArrived = _issuedGoalArrived;
                var routeEndReached = _atRouteEnd;
                if (pathState != BlacksitePathState.Pending)
                {
                    goalArrived = false;
                    routeEndReached = false;
                    if (_hasIssuedDestination)
                    {
                        var arrivalTolerance = ArrivalTolerance;
                        var pathEndGap = PathEndGapOf(pathState);
                        var pathMayStopShort = BlacksiteMotionPolicy.PathStopsShort(
                            pathState,
                            pathEndGap,
                            arrivalTolerance);
                        var soldierPosition = _soldier.transform.position;
                        // Arrival counts at the final goal, or at the intermediate destination
                        // when the current leg is an interaction or detour waypoint.
                        goalArrived = ArrivedOn(
                            _issuedGoal,
                            soldierPosition,
                            arrivalTolerance,
                            pathMayStopShort) ||
                                (IssuedWaypointLeg && ArrivedOn(
                                    _issuedDestination,
                                    soldierPosition,
                                    arrivalTolerance,
                                    pathMayStopShort));
                        // Standing at the route end is only considered when the policy says the
                        // path may stop short of the goal.
                        routeEndReached = pathMayStopShort &&
                            BlacksiteMotionPolicy.StandsAtRouteEnd(
                                pathState,
                                pathEndGap,
                                RemainingDistance,
                                EffectiveStoppingDistance,
                                arrivalTolerance);
                    }
                }

                var groundRouteLegDue = _motion.GroundRouteAdvanceDue ||
                    _motion.GroundRouteJoinDue;
                // Each clause fires only on the tick its flag turns true. A route end that the
                // motion owner has already asked about is skipped.
                if (goalArrived && !_issuedGoalArrived ||
                    (groundRouteLegDue && !_groundRouteLegDue) ||
                    (routeEndReached && !_atRouteEnd &&
                        !_motion.RouteEndAsked(pathState, RouteEnd)))
                {
                    _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
                }

                _issuedGoalArrived = goalArrived;
                _groundRouteLegDue = groundRouteLegDue;
                _atRouteEnd = routeEndReached;

                // A decision is requested when the flood plane crosses into a new step. Appearing
                // or vanishing floods are excluded, because either side would be int.MinValue.
                var floodStep = CurrentFloodStep();
                if (floodStep != _floodStep &&
                    floodStep != int.MinValue &&
                    _floodStep != int.MinValue)
                {
                    _soldier.RequestDecision(BlacksiteDecisionCause.World);
                }

                _floodStep = floodStep;
                _interactionCoordinator?.TickMissedLink();
                // Any change of body writer, from any caller, ends up as a crossing decision here.
                if (_bodyWriter != _observedWriter)
                {
                    _observedWriter = _bodyWriter;
                    _soldier.RequestDecision(BlacksiteDecisionCause.Crossing);
                }
            }

            /// <summary>
            /// True at an intermediate waypoint that is not the goal itself.
            /// </summary>
            internal bool WaypointLegReached =>
                IssuedWaypointLeg && HasArrived(_issuedDestination) &&
                !HasArrived(_issuedGoal);

            /// <summary>
            /// Leg tags are compared ordinally. Both interaction and detour legs send the agent to
            /// a waypoint rather than to the goal.
            /// </summary>
            private bool IssuedWaypointLeg =>
                _hasIssuedDestination &&
                (string.Equals(_issuedLeg, "interaction", StringComparison.Ordinal) ||
                 string.Equals(_issuedLeg, "detour", StringComparison.Ordinal));

            private bool IssuedDetourLeg =>
                _hasIssuedDestination &&
                string.Equals(_issuedLeg, "detour", StringComparison.Ordinal);

            /// <summary>
            /// Exposes the waypoint only while a detour leg is issued, and null otherwise.
            /// </summary>
            internal Vector3? HazardDetour =>
                IssuedDetourLeg ? (Vector3?)_issuedDestination : null;

            /// <summary>
            /// Detects an agent that should be moving but is stalled. It has a settled, unstopped
            /// path, no dwell, no combat, speed under 0.2 and has not reached its destination.
            /// </summary>
            internal bool BodyHeldOnRoute
            {
                get
                {
                    return _bodyWriter == BlacksiteBodyWriter.Agent &&
                           !InDwell &&
                           !_soldier.InCombat &&
                           _hasIssuedDestination &&
                           AgentBound &&
                           _agent.hasPath &&
                           !_agent.pathPending &&
                           !_agent.isStopped &&
                           AgentVelocity < 0.2f &&
                           !HasArrived(_issuedDestination);
                }
            }

            /// <summary>
            /// True while the interaction coordinator has queued the soldier or it waits at a ship
            /// link.
            /// </summary>
            internal bool InTraversalQueue
            {
                get
                {
                    return (_interactionCoordinator != null &&
                            _interactionCoordinator.ActivePhase ==
                                BlacksiteInteractionPhase.Queued) ||
                        IsQueuedAtShipLink;
                }
            }

            /// <summary>
            /// Wraps the target in a goal with the final flag false and lets the motion owner
            /// decide whether to issue it.
            /// </summary>
            internal BlacksiteMotionVerdict SetDestinationThrottled(
                Vector3 destination,
                bool validatePath = true,
                bool? groundRouteOutbound = null,
                string issuer = "order")
            {
                var request = new BlacksiteGoal(
                    destination,
                    validatePath,
                    groundRouteOutbound,
                    issuer,
                    default,
                    false);
                return _motion.Request(in request);
            }

            /// <summary>
            /// Always validates the path and marks the route outbound, and sets the final goal flag
            /// to true.
            /// </summary>
            internal BlacksiteMotionVerdict SetCrossingDestination(
                Vector3 destination,
                string issuer)
            {
                var request = new BlacksiteGoal(
                    destination,
                    true,
                    true,
                    issuer,
                    default,
                    true);
                return _motion.Request(in request);
            }

            /// <summary>
            /// Uses the network id once spawned and the instance id before that, so keys for one
            /// soldier can differ across spawn. It is 0 when there is no soldier.
            /// </summary>
            internal int MotionRequestKey =>
                _soldier == null
                    ? 0
                    : _soldier.NetworkObject != null && _soldier.NetworkObject.IsSpawned
                        ? (int)_soldier.NetworkObject.NetworkObjectId
                        : _soldier.GetInstanceID();

            /// <summary>
            /// Always returns the verdict unchanged and only logs. Issued results and disabled
            /// diagnostics pass through without logging.
            /// </summary>
            internal BlacksiteMotionVerdict ReportMotionRequest(
                BlacksiteMotionVerdict verdict,
                string issuer)
            {
                var result = verdict.Result;
                if (result == BlacksiteMotionResult.Issued || !BlacksiteDiagnostics.Enabled)
                {
                    return verdict;
                }

                var member = _soldier.MemberIndex;
                var entity = MotionRequestKey;
                var author = issuer ?? "none";
                var signature = $"{result}|{verdict.Reason}";
                // The episode gate is keyed by result and reason, so a new kind of rejection
                // counts as a first line even when other rejections were logged recently.
                var firstEpisodeLine = MotionRequestGate.ShouldReport(
                    entity,
                    "motionRequest",
                    signature,
                    out _);
                // The window gate limits repeats of the same entity over time.
                var firstWindowLine = MotionRequestWindow.ShouldReport(
                    entity,
                    Time.time,
                    out _);
                // A first episode line opens a detail window, and later window-gated lines log
                // only while that window is open.
                if (firstEpisodeLine)
                {
                    BlacksiteDiagnostics.OpenDetailWindow(
                        entity,
                        member,
                        "motionRequest");
                }
                if (firstEpisodeLine ||
                    (firstWindowLine && BlacksiteDiagnostics.IsDetailOpen(entity)))
                {
                    if (BlacksiteDiagnostics.AllowLine())
                    {
                        BlacksiteDiagnostics.Log(
                            "MotionRequest",
                            $"member={member}, issuer={author}, result={result}, reason={verdict.Reason}" +
                            ", outcome=" + BlacksiteMotionVerdict.Token(verdict.Outcome));
                    }
                }

                return verdict;
            }

            /// <summary>
            /// Returns true and clears the path when a goal must be refused. Outdoors this happens
            /// while a flood is live and no route can be planned. Indoors it needs an elevator car
            /// column and a route gap of RefusedLink.
            /// </summary>
            internal bool RefuseFloodedGoal(Vector3 resolved)
            {
                BlacksiteHazardFootprint lake = default;
                var hasFlood =
                    _soldier.isOutside &&
                    BlacksiteHazardAwareness.TryGetFlood(out lake);
                // Outdoors without a flood, or indoors without a car column, there is nothing to
                // test.
                if (!hasFlood &&
                    (_soldier.isOutside ||
                     !BlacksiteElevatorInteraction.TryGetCarColumn(out _)))
                {
                    return false;
                }

                var where = _soldier.transform.position;
                var verdictTraveller = BlacksiteTraveller.Soldier(_soldier);
                var verdict = BlacksiteReachability.Walk(
                    in verdictTraveller,
                    where,
                    resolved,
                    _navPath);
                // The two cases test different verdict fields. A flood refuses an unplanned route,
                // and a car column refuses only a refused link.
                if (hasFlood ? verdict.Planned : verdict.Gap != BlacksiteRouteGap.RefusedLink)
                {
                    return false;
                }

                // The path is cleared before logging, so the refusal holds even when diagnostics
                // are off.
                _motion.ClearPath();
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.LogRateLimited(
                        $"hazardRoute.{_soldier.NetworkObjectId}", 3f, "Navigation",
                        $"member={_soldier.MemberIndex}, route to {resolved} refused " +
                        (hasFlood
                            ? "while hazard footprint live; hazard=water, reason=floodedGoal."
                            : "by the route service; reason=" + verdict.PathReason + "."));
                    if (hasFlood)
                    {
                        ReportFlood(lake.CurrentCentre.y, where.y, resolved);
                    }
                }

                return true;
            }

            /// <summary>
            /// Logs at most one line per soldier per flood step. The start depth is the plane
            /// height minus the soldier's height.
            /// </summary>
            private void ReportFlood(float plane, float startY, Vector3 destination)
            {
                if (!FootprintGate.ShouldReport(
                        (int)_soldier.NetworkObjectId, "water",
                        "held|" + FloodStep(plane), out _))
                {
                    return;
                }

                BlacksiteDiagnostics.Log(
                    "Flood",
                    $"footprint=water, member={_soldier.MemberIndex}, plane={plane:0.00}, " +
                    $"startDepth={plane - startY:0.00}, " +
                    "destination=" + BlacksiteDiagnosticFormat.V(destination) +
                    ", action=held");
            }

            /// <summary>
            /// Buckets the plane height into half-unit steps: 1.3 gives 2, 1.6 gives 3, and -0.2
            /// gives -1.
            /// </summary>
            private static int FloodStep(float plane)
            {
                return Mathf.FloorToInt(plane * 2f);
            }

            /// <summary>
            /// int.MinValue stands for indoors or no flood, matching the sentinel that
            /// TickMaintenance ignores.
            /// </summary>
            private int CurrentFloodStep()
            {
                return !_soldier.isOutside ||
                       !BlacksiteHazardAwareness.TryGetFlood(out var lake)
                    ? int.MinValue
                    : FloodStep(lake.CurrentCentre.y);
            }

            private void ReleaseDestinationClaim()
            {
                _soldier._squadDirector?.ReleaseDestinationClaim(_soldier);
            }

            /// <summary>
            /// Returns true only when the route hits a live hazard disc and no detour can be found.
            /// When a detour is found, resolved is replaced by the waypoint, detour is true and the
            /// result is false. With no world or no discs, resolved is left as it is.
            /// </summary>
            internal bool RefuseHazardRoute(
                Vector3 goal,
                ref Vector3 resolved,
                bool inForce,
                out bool detour,
                out BlacksiteHazardFootprint disc)
            {
                detour = false;
                disc = default;
                if (!_soldier.TryGetWorld(out var world))
                {
                    return false;
                }

                var discs = BlacksiteHazardAwareness.LiveDiscs(world);
                if (discs.Count == 0)
                {
                    return false;
                }

                var start = _soldier.transform.position;
                var driving = AgentBound && _agent.hasPath && !_agent.pathPending;
                // Keeps an active detour. If the agent is already driving a detour leg toward a
                // goal within 1.45 of the new one, and its live route is still clear, the same
                // waypoint is reused instead of replanning.
                if (driving &&
                    IssuedDetourLeg &&
                    Vector3.Distance(goal, _issuedGoal) <= 1.45f &&
                    !HasArrived(_issuedDestination) &&
                    !RouteInForceRefused(discs, out _))
                {
                    resolved = _issuedDestination;
                    detour = true;
                    return false;
                }

                // An in-force check on a driving agent tests the agent's remaining corners.
                // Otherwise a fresh plan to resolved is tested, starting at corner 1 because
                // corner 0 is the start.
                var refused = inForce && driving
                    ? RouteInForceRefused(discs, out disc)
                    : FirstRefusal(
                        discs,
                        start,
                        AdmitCorners,
                        1,
                        PlanCorners(start, resolved, out _),
                        out disc);
                // A refusal that cannot be detoured is reported as refused.
                if (!refused || !TryDetour(discs, disc, start, resolved, true, out var around))
                {
                    return refused;
                }

                resolved = around;
                detour = true;
                return false;
            }

            internal bool HazardRouteInForceRefused()
            {
                return _soldier.TryGetWorld(out var world) &&
                       RouteInForceRefused(BlacksiteHazardAwareness.LiveDiscs(world), out _);
            }

            /// <summary>
            /// Reports clear when there is no world or no live disc.
            /// </summary>
            internal bool HazardRouteClear(Vector3 to)
            {
                if (!_soldier.TryGetWorld(out var world))
                {
                    return true;
                }

                var discs = BlacksiteHazardAwareness.LiveDiscs(world);
                if (discs.Count == 0)
                {
                    return true;
                }

                var start = _soldier.transform.position;
                return !FirstRefusal(
                    discs,
                    start,
                    AdmitCorners,
                    1,
                    PlanCorners(start, to, out _),
                    out _);
            }

            /// <summary>
            /// With no settled path, from and count are both 0, so only the body position is
            /// tested: it is refused exactly when it lies inside a disc.
            /// </summary>
            internal bool RouteInForceRefused(
                List<BlacksiteHazardFootprint> discs,
                out BlacksiteHazardFootprint disc)
            {
                disc = default;
                if (!AgentBound || _agent.pathPending)
                {
                    return false;
                }

                // Starts from the corner the agent is currently steering toward, so corners
                // already passed are not tested.
                var from = _agent.hasPath ? SteeredCorner() : 0;
                return FirstRefusal(
                    discs,
                    BodyFloor,
                    _routeCorners,
                    from,
                    from == 0 ? 0 : _routeCornerCount,
                    out disc);
            }

            /// <summary>
            /// Picks the disc refused earliest along the route. On equal finite distances the
            /// larger radius wins, and discs never refused (infinite distance) are never chosen.
            /// </summary>
            private static bool FirstRefusal(
                List<BlacksiteHazardFootprint> discs,
                Vector3 start,
                Vector3[] corners,
                int from,
                int count,
                out BlacksiteHazardFootprint disc)
            {
                disc = default;
                var earliest = float.PositiveInfinity;
                for (var i = 0; i < discs.Count; i++)
                {
                    var at = RefusedAt(discs[i], start, corners, from, count);
                    // A disc at infinity is skipped even on the first pass, because infinity ties
                    // with the starting value and the finite check fails.
                    if (at > earliest ||
                        at == earliest &&
                        !(at < float.PositiveInfinity && discs[i].Radius > disc.Radius))
                    {
                        continue;
                    }

                    earliest = at;
                    disc = discs[i];
                }

                return disc.HasValue;
            }

            /// <summary>
            /// Gives the route distance at which a disc refuses the path, or infinity when it never
            /// does. From outside the disc, it returns the walked length before the first segment
            /// that crosses it. From inside, it returns 0 if the path heads closer to the centre or
            /// never leaves.
            /// </summary>
            private static float RefusedAt(
                in BlacksiteHazardFootprint disc,
                Vector3 start,
                Vector3[] corners,
                int from,
                int count)
            {
                // Despite its name, clear is true while the point lies within the disc plus 0.35.
                var clear = disc.Contains(start, 0.35f);
                var against = disc.CurrentCentre;
                var at = start;
                var walked = 0f;
                var nearest = Vector3.ProjectOnPlane(start - against, Vector3.up).magnitude;
                // With corners at 4 and 7 along the route from an outside start, a crossing on the
                // second segment returns 4.
                for (var c = from; c < count; c++)
                {
                    var corner = corners[c];
                    if (!clear &&
                        disc.Crosses(at, corner, 0.35f))
                    {
                        return walked;
                    }

                    // Inside the disc, each segment is sampled about every 0.5. A 1.2 segment
                    // gives ceil(2.4)=3 samples, 0.4 apart. Outside, no samples are taken.
                    var steps = clear
                        ? Mathf.Max(
                            1,
                            Mathf.CeilToInt(
                                Vector3.Distance(at, corner) /
                                    0.5f))
                        : 0;
                    // Sampling stops once a sample leaves the disc, and later segments fall back
                    // to the crossing test.
                    for (var s = 1; s <= steps && clear; s++)
                    {
                        var point = Vector3.Lerp(at, corner, s / (float)steps);
                        var sideways = Vector3.ProjectOnPlane(point - against, Vector3.up)
                            .magnitude;
                        // Any sample more than 0.01 closer to the centre, horizontally, than the
                        // previous nearest refuses the route at once.
                        if (sideways < nearest - 0.01f)
                        {
                            return 0f;
                        }

                        nearest = sideways;
                        clear = disc.Contains(
                            point,
                            0.35f);
                    }

                    walked += Vector3.Distance(at, corner);
                    at = corners[c];
                }

                // A path that ends still inside is refused at 0; one that left and never crossed
                // back is not refused.
                return clear ? 0f : float.PositiveInfinity;
            }

            /// <summary>
            /// Fills the shared static AdmitCorners buffer, and every call overwrites it. It
            /// returns 0 corners when no route was planned; complete reports full reachability.
            /// </summary>
            private int PlanCorners(Vector3 from, Vector3 to, out bool complete)
            {
                var traveller = BlacksiteTraveller.Soldier(_soldier);
                var verdict = BlacksiteReachability.Walk(
                    in traveller,
                    from,
                    to,
                    _navPath);
                complete = verdict.Reachable;
                return !verdict.Planned ? 0 : _navPath.GetCornersNonAlloc(AdmitCorners);
            }

            /// <summary>
            /// Sums the segment lengths of the first count entries in AdmitCorners, so it must be
            /// read before the next PlanCorners call.
            /// </summary>
            private static float PlannedLength(int count)
            {
                var length = 0f;
                for (var c = 1; c < count; c++)
                {
                    length += Vector3.Distance(AdmitCorners[c - 1], AdmitCorners[c]);
                }

                return length;
            }

            /// <summary>
            /// Searches near the disc for a navmesh waypoint whose leg from the start is reachable
            /// and clear. When a goal is given, the leg onward to the goal must also be clear.
            /// Returns false with waypoint left at start when nothing qualifies. From inside the
            /// disc, the shortest clear exit point serves as a fallback even if it does not reach
            /// the goal.
            /// </summary>
            internal bool TryDetour(
                List<BlacksiteHazardFootprint> discs,
                in BlacksiteHazardFootprint disc,
                Vector3 start,
                Vector3 goal,
                bool hasGoal,
                out Vector3 waypoint)
            {
                waypoint = start;
                const float sideAngle = 35f;
                const int sideSteps = 2;
                const int escapeSteps = 5;
                var against = disc.CurrentCentre;
                var ring = disc.Radius + 0.35f +
                           EntrancePostTeleportSettleSeconds;
                var clear = disc.Contains(
                    start,
                    0.35f);
                // The outward direction falls back to the goal direction (or the soldier's facing)
                // and then to world forward when the start is within 0.1 of the centre.
                var outward = Vector3.ProjectOnPlane(start - against, Vector3.up);
                if (outward.sqrMagnitude < 0.01f)
                {
                    outward = Vector3.ProjectOnPlane(
                        hasGoal ? goal - against : _soldier.transform.forward,
                        Vector3.up);
                }

                if (outward.sqrMagnitude < 0.01f)
                {
                    outward = Vector3.forward;
                }

                var towardGoal = Vector3.ProjectOnPlane(goal - start, Vector3.up);
                var best = float.PositiveInfinity;
                var spill = float.PositiveInfinity;
                var committed = false;
                var passagePreferred = true;
                var outside = start;
                // From inside the disc, five ring points are tried at -70, -35, 0, 35 and 70
                // degrees around the outward direction. From outside, two points are tried, one
                // per side, from Beside, which replaces the ring candidate.
                for (var attempt = 0; attempt < (clear ? escapeSteps : sideSteps); attempt++)
                {
                    var candidate = against +
                                    Quaternion.Euler(
                                        0f,
                                        (attempt - sideSteps) * sideAngle,
                                        0f) *
                                    outward.normalized * ring;
                    if (!clear && !Beside(
                            against,
                            ring,
                            start,
                            goal,
                            attempt == 0 ? 1 : -1,
                            out candidate))
                    {
                        continue;
                    }

                    // The candidate is flattened to the start height and then snapped to the mesh.
                    // A vertical gap over 2.65 is rejected, so other floors are not used.
                    candidate.y = start.y;
                    if (!NavMesh.SamplePosition(
                            candidate,
                            out var probe,
                            VanillaDoorOpenSpeedMultiplier,
                            _agent.areaMask) ||
                        Mathf.Abs(probe.position.y - start.y) >
                            2.65f)
                    {
                        continue;
                    }

                    // The leg's length must be taken before the goal plan below overwrites
                    // AdmitCorners.
                    var leg = PlanCorners(start, probe.position, out var reached);
                    if (!reached || FirstRefusal(
                            discs,
                            start,
                            AdmitCorners,
                            1,
                            leg,
                            out _))
                    {
                        continue;
                    }

                    var length = PlannedLength(leg);
                    if (hasGoal)
                    {
                        var tail = PlanCorners(probe.position, goal, out var reachedGoal);
                        if (reachedGoal && !FirstRefusal(
                                discs,
                                probe.position,
                                AdmitCorners,
                                1,
                                tail,
                                out _))
                        {
                            var total = length + PlannedLength(tail);
                            // Candidates whose offset from the start points away from the goal
                            // (negative dot) are flagged.
                            var passage = Vector3.Dot(
                                Vector3.ProjectOnPlane(probe.position - start, Vector3.up),
                                towardGoal) < 0f;
                            // Unflagged candidates always beat flagged ones, flagged never replace
                            // unflagged, and within the same flag the shorter total route wins.
                            if (committed &&
                                (!passagePreferred || passage) &&
                                (passagePreferred != passage || total >= best))
                            {
                                continue;
                            }

                            committed = true;
                            best = total;
                            passagePreferred = passage;
                            waypoint = probe.position;
                            continue;
                        }
                    }

                    // Only an inside start keeps the shortest clear exit leg as a fallback, used
                    // when no candidate reached the goal.
                    if (clear && length < spill)
                    {
                        spill = length;
                        outside = probe.position;
                    }
                }

                if (!committed && spill < float.PositiveInfinity)
                {
                    committed = true;
                    waypoint = outside;
                }

                return committed;
            }

            /// <summary>
            /// Finds where the tangent lines from start and goal to a circle of the given radius
            /// meet, on the chosen side. With ring 2 and start and goal 4 out at 0 and 180 degrees,
            /// the tangent angles are 60 and 120. The arc is 60, and the point lies at 90 degrees,
            /// 2/cos30 ≈ 2.31 from the centre.
            /// </summary>
            private static bool Beside(
                Vector3 centre,
                float ring,
                Vector3 start,
                Vector3 goal,
                float side,
                out Vector3 point)
            {
                point = centre;
                var s = Vector3.ProjectOnPlane(start - centre, Vector3.up);
                var g = Vector3.ProjectOnPlane(goal - centre, Vector3.up);
                // acos(ring/distance) is the angle from the point's bearing to its tangent point.
                // At or inside the ring it clamps to 0.
                var fromStart = Mathf.Atan2(s.z, s.x) +
                                side * Mathf.Acos(Mathf.Min(1f, ring / Mathf.Max(s.magnitude, 0.01f)));
                var fromGoal = Mathf.Atan2(g.z, g.x) -
                               side * Mathf.Acos(Mathf.Min(1f, ring / Mathf.Max(g.magnitude, 0.01f)));
                // The arc is wrapped to 0 through 2π in the side's direction, so both sides are
                // measured the same way.
                var arc = Mathf.Repeat(side * (fromGoal - fromStart), Mathf.PI * 2f);
                var cosHalf = Mathf.Cos(arc / 2f);
                // As the half-arc nears 90 degrees, the meeting point runs toward infinity, so
                // small cosines are refused.
                if (cosHalf < GroundRouteStoppingDistance)
                {
                    return false;
                }

                var along = fromStart + side * arc / 2f;
                point = centre + new Vector3(Mathf.Cos(along), 0f, Mathf.Sin(along)) * (ring / cosHalf);
                return true;
            }

            /// <summary>
            /// Logs only when diagnostics are enabled. The owner is reported by its type name, or
            /// none.
            /// </summary>
            internal void LogHazard(
                string action,
                in BlacksiteHazardFootprint disc,
                Vector3 goal,
                string issuer,
                Vector3? waypoint = null)
            {
                if (!BlacksiteDiagnostics.Enabled)
                {
                    return;
                }

                BlacksiteDiagnostics.Log(
                    "Hazard",
                    $"member={_soldier.MemberIndex}, action={action}, kind={disc.Kind}, " +
                    "owner=" +
                    (disc.Owner != null ? disc.Owner.GetType().Name : "none") +
                    ", " +
                    $"centre={BlacksiteDiagnosticFormat.V(disc.CurrentCentre)}, radius={disc.Radius:0.00}, " +
                    "goal=" + BlacksiteDiagnosticFormat.V(goal) +
                    ", issuer=" + (issuer ?? "none") +
                    (waypoint != null
                        ? ", waypoint=" + BlacksiteDiagnosticFormat.V(waypoint.Value)
                        : string.Empty));
            }

            /// <summary>
            /// Stores the ground-route flags before reapplying navigation settings, which read
            /// them.
            /// </summary>
            private void UpdateGroundRoute(bool following, bool hasFurtherWaypoint = false)
            {
                _followingGroundRoute = following;
                _groundRouteHasFurtherWaypoint = hasFurtherWaypoint;
                ApplyNavigationSettings();
            }

            /// <summary>
            /// Returns false when no coordinator exists or it declines the destination, so the
            /// caller can fall back to a normal request.
            /// </summary>
            internal bool TrySetSmartDestination(Vector3 resolved, string issuer = null)
            {
                EnsureInteractions();
                if (_interactionCoordinator == null ||
                    !_interactionCoordinator.TryHandleDestination(
                        resolved,
                        out var nextDestination,
                        issuer))
                {
                    return false;
                }

                RecordInteractionStep(nextDestination);
                return true;
            }

            /// <summary>
            /// Tagging the leg as interaction makes it count as a waypoint leg for arrival checks.
            /// </summary>
            private void RecordInteractionStep(Vector3 issuedDestination)
            {
                _lastDestination = issuedDestination;
                _hasLastDestination = true;
                RecordIssuedDestination(issuedDestination, "interaction");
            }

            internal void IssueRawAgentDestination(Vector3 resolved)
            {
                IssueAgentDestination(resolved, "raw");
            }

            /// <summary>
            /// Goes through the motion owner's IssueDirect instead of building a goal for Request.
            /// </summary>
            internal void IssueAgentDestination(Vector3 resolved, string issuer)
            {
                _motion.IssueDirect(resolved, issuer);
            }

            internal bool IsPayloadCoupled => _payloadCoupled;
            internal bool PayloadPositionOwed => _payloadPositionOwed;
            internal void NotePayloadPositionRestored() => _payloadPositionOwed = false;

            /// <summary>
            /// Hands the body to a crossing and suspends agent position writes so a payload can
            /// carry it. It fails off the mesh, during a dwell unless at a portal, and while
            /// committed motion runs.
            /// </summary>
            internal bool TryHoldForPayloadCoupling(bool atPortal = false)
            {
                if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
                {
                    return false;
                }

                if (InDwell && !atPortal || HasCommittedMotion)
                {
                    return false;
                }

                // A repeat call while coupled succeeds only if the crossing is still active. A
                // first call must win BeginCrossing.
                if (_payloadCoupled
                        ? _bodyWriter != BlacksiteBodyWriter.Crossing
                        : !BeginCrossing("payload"))
                {
                    return false;
                }
                _payloadCoupled = true;

                // The owed flag records that the agent position must be restored later.
                if (_motion.SuspendAgentPosition())
                {
                    _payloadPositionOwed = true;
                    return true;
                }

                // Failed suspension undoes the coupling and hands the body back.
                EndPayloadCoupling();
                return false;
            }

            /// <summary>
            /// Moves the coupled body, warping instead when it goes through a portal. It returns
            /// false when not coupled.
            /// </summary>
            internal bool TryCarryCoupledBody(Vector3 position, bool throughPortal = false)
            {
                return _payloadCoupled &&
                       (!throughPortal
                           ? _motion.CarryCoupledBody(position)
                           : _motion.WarpCoupledBody(position));
            }

            /// <summary>
            /// Turns toward a point one travel step ahead, at the fixed timestep. Movement under 1
            /// cm is ignored, and the combat controller keeps facing while it owns it.
            /// </summary>
            internal void FaceCoupledHaul(Vector3 travel)
            {
                if (travel.sqrMagnitude <= 0.0001f)
                {
                    return;
                }

                if (_soldier._combatController != null && _soldier._combatController.OwnsFacing)
                {
                    return;
                }

                FaceCombatPointAtStep(
                    _soldier.transform.position + travel,
                    FacingTurnDegreesPerSecond,
                    Time.fixedDeltaTime);
            }

            /// <summary>
            /// Does nothing when not coupled, and always requests a destination refresh once
            /// uncoupled.
            /// </summary>
            internal void EndPayloadCoupling()
            {
                if (!_payloadCoupled)
                {
                    return;
                }

                _payloadCoupled = false;
                if (_bodyWriter == BlacksiteBodyWriter.Crossing)
                {
                    // The owed flag is cleared only when the agent position is actually restored.
                    if (_motion.ResumeAgentPosition())
                    {
                        _payloadPositionOwed = false;
                    }
                    EndCrossing(_soldier.transform.position);
                }

                RequestImmediateDestinationRefresh();
            }

            internal int CoupledAreaMask => RecoveryAreaMask();

            /// <summary>
            /// Holding saves the agent's update flags, drops the ground route, seats the body,
            /// clears any path and stops the agent from moving or turning the body. Releasing
            /// restores the flags and hands the body back, except for a dead soldier. Repeated
            /// calls in the same state do nothing.
            /// </summary>
            internal void SetPassengerHold(bool held)
            {
                if (held)
                {
                    if (_passengerHeld || _agent == null)
                    {
                        return;
                    }

                    _passengerHeld = true;
                    _passengerUpdatePosition = _agent.updatePosition;
                    _passengerUpdateRotation = _agent.updateRotation;
                    UpdateGroundRoute(false, false);
                    BeginSeat("passenger");
                    if (_agent.enabled && _agent.isOnNavMesh && _agent.hasPath)
                    {
                        _motion.ClearPath();
                    }

                    // Set after the saved values are read, so release restores the pre-hold flags.
                    _agent.updatePosition = false;
                    _agent.updateRotation = false;
                    return;
                }

                if (!_passengerHeld)
                {
                    return;
                }

                _passengerHeld = false;
                // A dead soldier is left seated with agent updates off.
                if (_soldier.isEnemyDead)
                {
                    return;
                }

                if (_agent != null)
                {
                    _agent.updateRotation = _passengerUpdateRotation;
                    _agent.updatePosition = _passengerUpdatePosition;
                }

                EndSeat(_soldier.transform.position);
            }

            /// <summary>
            /// Skipped during a committed traversal so a door cannot stall it. Otherwise it dwells
            /// for at least 0.2 seconds.
            /// </summary>
            internal void PauseForDoorInteraction(float seconds)
            {
                if (_interactionCoordinator?.IsCommittedTraversal == true)
                {
                    return;
                }

                Dwell(Mathf.Max(0.2f, seconds), "interaction");
            }

            /// <summary>
            /// The patrol alert ends first. A zero or negative duration then ends the alert without
            /// dwelling.
            /// </summary>
            internal void HoldForCombatAction(float seconds)
            {
                EndPatrolAlert();
                Dwell(seconds, "combat");
            }

            /// <summary>
            /// Clears every dwell and requests without path validation, so combat movement starts
            /// at once.
            /// </summary>
            internal void SetCombatDestination(Vector3 destination)
            {
                EndDwell();
                var request = new BlacksiteGoal(
                    destination,
                    false,
                    null,
                    "combat",
                    default,
                    false);
                _motion.Request(in request);
            }

            /// <summary>
            /// Same as the combat request, but also stamps the time of the melee approach.
            /// </summary>
            internal void SetMeleeApproachDestination(Vector3 destination)
            {
                EndDwell();
                _combatDestinationAt = Time.time;
                var request = new BlacksiteGoal(
                    destination,
                    false,
                    null,
                    "melee",
                    default,
                    false);
                _motion.Request(in request);
            }
        }
    }
}
