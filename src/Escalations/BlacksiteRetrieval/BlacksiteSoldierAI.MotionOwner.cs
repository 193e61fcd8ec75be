/*
 * Drives one soldier's NavMeshAgent and decides who writes its transform. A motion request enters
 * through Request: a held verdict is replayed while nothing has changed, otherwise Ladder derives
 * a destination and issues it, and Hold decides whether that answer is kept for the next identical
 * request. Ladder passes the goal through follow derivation, ground-route waypoints, world
 * ladders, the smart driver, slot claims, flood and hazard refusal and same-leg checks before
 * issuing it. Report records every verdict, advances the verdict sequence that the held answer is
 * keyed on, and asks the brain to decide again when a new block appears. Separate helpers pass the
 * body between the agent and a carry, and small nested structs hold a squad-noise scope, a
 * per-frame sense snapshot and a brain action.
 */
using System;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        /// <summary>
        /// Meant for a using block: the constructor saves whatever source was in flight and
        /// installs the new one, and Dispose puts the saved one back, so nested scopes unwind in
        /// order and an inner scope hands control back to the outer source rather than to null.
        /// </summary>
        internal readonly struct SquadNoiseScope : System.IDisposable
        {
            private readonly BlacksiteSoldierAI _previous;
            internal SquadNoiseScope(BlacksiteSoldierAI source)
            {
                _previous = BlacksiteSoldierAI._squadNoiseInFlight;
                BlacksiteSoldierAI._squadNoiseInFlight = source;
            }
            public void Dispose() => BlacksiteSoldierAI._squadNoiseInFlight = _previous;
        }
        /// <summary>
        /// Snapshot of one soldier for one decision frame. The readonly fields are read once in the
        /// constructor; the order and assignment fields start empty and are filled in afterwards,
        /// which is why the struct itself is not readonly.
        /// </summary>
        internal struct BlacksiteSense
        {
            internal readonly float Now;
            internal readonly int Member;
            internal readonly Vector3 Position;
            internal readonly BlacksiteThreatProximity Threat;
            internal readonly BlacksiteThreatIntent Intent;
            internal readonly bool CommittedTraversal;
            // Either traversal, not just the soldier's own commit: its partner on the same
            // rail can find the door again first, and must hold for the pair, not against it.
            internal readonly bool EntranceTraversalActive;
            internal readonly bool Jumping;
            internal readonly bool ProtectedCarrier;
            internal readonly bool Withdrawing;
            internal bool HasOrder;
            internal BlacksiteSquadDirector Director;
            internal BlacksiteMemberOrder Order;
            internal bool HasAssignment;
            // The standing formation post this frame, by slot.
            internal BlacksiteSquadAssignment Assignment;
            internal int AssignmentSequence;

            /// <summary>
            /// Each soldier query runs exactly once here, so every later reader of this frame sees
            /// the same values. A missing interaction coordinator or navigator reads as false
            /// rather than throwing.
            /// </summary>
            internal BlacksiteSense(BlacksiteSoldierAI soldier, float now)
            {
                Now = now;
                Member = soldier.MemberIndex;
                Position = soldier.transform.position;
                Threat = soldier.ThreatProximity();
                Intent = soldier.ResolveThreatIntent();
                CommittedTraversal = soldier.HasCommittedJobTraversal;
                EntranceTraversalActive = soldier._interactionCoordinator != null
                    && soldier._interactionCoordinator.IsEntranceTraversalActive;
                Jumping = soldier._navigator != null && soldier._navigator.IsJumping;
                ProtectedCarrier = soldier.IsObjectiveCarrier;
                // Any of three conditions counts as withdrawing: transport lost, a raid
                // withdrawal, or a regroup window still open. For example, with now at 10 and
                // _raidRegroupUntil at 12 the soldier is withdrawing until time reaches 12.
                Withdrawing = soldier._transportLost || soldier.IsRaidWithdrawing
                    || now < soldier._raidRegroupUntil;
                // No order or assignment is known when the snapshot is built; a caller sets
                // HasOrder together with Director and Order, and HasAssignment together with
                // Assignment and AssignmentSequence.
                HasOrder = false;
                Director = null;
                Order = default;
                HasAssignment = false;
                Assignment = default;
                AssignmentSequence = 0;
            }
        }
        internal readonly partial struct BlacksiteBrainAction
        {
            internal readonly BlacksiteSoldierAI.BlacksiteBrainActionKind Kind;
            internal readonly BlacksiteBehaviour Behaviour;
            internal readonly string Reason;
            internal readonly Vector3 Position;
            internal readonly Vector3 Facing;
            internal readonly bool HasFacing;
            internal readonly float Until;
            internal readonly string HoldReason;
            internal readonly string HoldCause;

            /// <summary>
            /// Private, so an action can only be built through the static factories such as Stand.
            /// </summary>
            private BlacksiteBrainAction(BlacksiteBrainActionKind kind, BlacksiteBehaviour behaviour,
                string reason, Vector3 position, Vector3 facing, bool hasFacing, float until,
                string holdReason, string holdCause)
            {
                Kind = kind;
                Behaviour = behaviour;
                Reason = reason;
                Position = position;
                Facing = facing;
                HasFacing = hasFacing;
                Until = until;
                HoldReason = holdReason;
                HoldCause = holdCause;
            }

            /// <summary>
            /// Valid needs a behaviour other than None and a non-empty reason; a Stand also needs a
            /// positive Until. A Stand with Until 0 is invalid, while any other kind with Until 0
            /// still passes.
            /// </summary>
            internal bool IsValid => Behaviour != BlacksiteBehaviour.None
                && !string.IsNullOrEmpty(Reason) && (Kind != BlacksiteBrainActionKind.Stand || Until > 0f);

            /// <summary>
            /// The arguments are reordered on the way to the constructor: holdReason comes before
            /// until here. Omitting holdCause leaves it null.
            /// </summary>
            internal static BlacksiteBrainAction Stand(BlacksiteBehaviour behaviour, Vector3 at,
                Vector3 facing, bool hasFacing, string reason, string holdReason, float until,
                string holdCause = null)
            {
                return new BlacksiteBrainAction(BlacksiteBrainActionKind.Stand, behaviour,
                    reason, at, facing, hasFacing, until, holdReason, holdCause);
            }
        }
        internal sealed partial class BlacksiteNavigator : IDisposable
        {
            internal sealed partial class BlacksiteMotionOwner
            {
                private static readonly NavMeshPath FollowPath = new NavMeshPath();
                private static readonly Vector3[] RouteCorners = new Vector3[32];

                /// <summary>
                /// The agent is only unstopped when it is enabled and on the NavMesh, the state in
                /// which Unity accepts writes to isStopped; an agent that is already moving is left
                /// untouched.
                /// </summary>
                internal void ResumeAgent()
                {
                    NavMeshAgent agent = Agent;
                    if (agent != null && agent.enabled && agent.isOnNavMesh && agent.isStopped)
                    {
                        agent.isStopped = false;
                    }
                }

                /// <summary>
                /// The speed is built in layers, each allowed only to lower it, and
                /// _commandedSpeedOwner names whichever layer set it last. For example, a base
                /// speed of 5 with a follow cap of 3 gives 3 owned by Follow; a combat slow of 2
                /// then lowers it to 2 and hands ownership to CombatFire.
                /// </summary>
                internal void ApplySpeed()
                {
                    NavMeshAgent agent = Agent;
                    if (agent == null)
                    {
                        return;
                    }
                    // GetAgentMoveSpeed writes the base owner straight into the navigator, so the
                    // owner is correct even when neither cap applies.
                    float speed = _soldier.GetAgentMoveSpeed(out _, out _nav._commandedSpeedOwner);
                    if (_follow.HasValue)
                    {
                        // A latching anchor raises no NavMesh obstacle: the GAP alone
                        // setting the body's speed is what drove it through the anchor.
                        float capped = BlacksiteMotionPolicy.FollowSpeed(speed, FollowAnchorMoving,
                            _followAnchorSpeed, FollowGap, _follow.Band);
                        // A follow cap only replaces the speed when it is lower, so following
                        // never pushes the body faster than its own move speed.
                        if (capped < speed)
                        {
                            speed = capped;
                            _nav._commandedSpeedOwner = BlacksiteSpeedOwner.Follow;
                        }
                    }
                    // The attack-form's own slow, still owned here and taken last.
                    if (_soldier._combatController != null && _soldier._combatController.SlowsForFiring
                        && ApproachSlowdownDistance < speed)
                    {
                        speed = ApproachSlowdownDistance;
                        _nav._commandedSpeedOwner = BlacksiteSpeedOwner.CombatFire;
                    }
                    agent.speed = speed;
                    // Auto-braking is off for transit goals, so the agent keeps its pace into an
                    // intermediate destination instead of slowing down as it nears it.
                    agent.autoBraking = !_nav.IsTransitGoal;
                }

                /// <summary>
                /// The value is passed straight through. Only a null agent is skipped; there is no
                /// enabled or on-mesh check here.
                /// </summary>
                internal void ApplyAcceleration(float acceleration)
                {
                    NavMeshAgent agent = Agent;
                    if (agent != null)
                    {
                        agent.acceleration = acceleration;
                    }
                }

                /// <summary>
                /// The requested stopping distance is raised to at least AimPointSyncInterval, so a
                /// request of 0 still leaves AimPointSyncInterval as the stopping distance.
                /// </summary>
                internal void ApplyStop(float stoppingDistance)
                {
                    NavMeshAgent agent = Agent;
                    if (agent != null)
                    {
                        agent.stoppingDistance = Mathf.Max(AimPointSyncInterval, stoppingDistance);
                    }
                }

                /// <summary>
                /// Pushes the destination stored on the soldier to the agent after
                /// SetDestinationToPosition has written it, so both hold the same point. An agent
                /// that is disabled or off the mesh is left alone.
                /// </summary>
                private void CommitDestination(NavMeshAgent agent)
                {
                    if (agent == null || !agent.enabled || !agent.isOnNavMesh)
                    {
                        return;
                    }

                    // Keep the driver in agreement with the recorded EnemyAI destination.
                    agent.SetDestination(_soldier.destination);
                }

                /// <summary>
                /// The destination claim is released before the agent checks, so even a disabled or
                /// off-mesh agent gives up its slot.
                /// </summary>
                internal void ClearPath()
                {
                    _hasHeld = false;
                    // Every path-discard route releases the destination claim,
                    // so the slot vanishes from the slot set at once.
                    _nav.ReleaseDestinationClaim();
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled || !agent.isOnNavMesh)
                    {
                        return;
                    }
                    // The stopped flag is read before the reset and written back after it, so
                    // clearing the path never also sets a stopped agent moving.
                    bool wasStopped = agent.isStopped;
                    agent.ResetPath();
                    if (wasStopped)
                    {
                        agent.isStopped = true;
                    }
                }

                // Expire: discard the held answer with no path work, for the routes
                // that already cleared the motor's path on their own (Commit).
                internal void ForgetHeldRequest()
                {
                    // Unlike ClearPath, this also drops a pending world-ladder wait but keeps the
                    // destination claim and leaves the agent's path alone.
                    _hasHeld = false;
                    _nav.ReleaseWorldLadderWait();
                }

                // The atomic two-write transact for the warp-don't-walk mutations,
                // folding the agent.ResetPath() + agent.Warp() pair. Owned: a body with any
                // writer refuses the move.
                internal bool WarpResetAndMove(Vector3 target)
                {
                    // Only a body written by the agent may be warped. The held answer is dropped
                    // and the dwell is ended before the warp itself, so that happens even when the
                    // warp returns false.
                    if (_nav.BodyWriter != BlacksiteBodyWriter.Agent)
                    {
                        return false;
                    }
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled || !agent.isOnNavMesh)
                    {
                        return false;
                    }
                    _hasHeld = false;
                    agent.ResetPath();
                    _nav.EndDwell();
                    return agent.Warp(target);
                }

                // The carry owns the body: the agent stops writing the transform.
                internal bool SuspendAgentPosition()
                {
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled)
                    {
                        return false;
                    }
                    if (agent.updatePosition)
                    {
                        agent.updatePosition = false;
                    }
                    return true;
                }

                // The write the suspension exists for: the transform alone, with the
                // soldier's own sync — a warp would move a body the caller is moving.
                internal bool CarryCoupledBody(Vector3 position)
                {
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled || agent.updatePosition)
                    {
                        return false;
                    }
                    _soldier.transform.position = position;
                    if (agent.isOnNavMesh)
                    {
                        agent.nextPosition = position;
                    }
                    _soldier.SyncPositionToClients();
                    return true;
                }

                // Only a warp that STICKS moves the transform; otherwise the write
                // fails and the body stands where it stood.
                internal bool WarpCoupledBody(Vector3 position)
                {
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled || agent.updatePosition || !agent.Warp(position))
                    {
                        return false;
                    }
                    _soldier.transform.position = position;
                    _soldier.SyncPositionToClients();
                    _soldier.NotifyTeleported();
                    return true;
                }

                // The mirror edge: warp the agent to the body and hand the transform back to it.
                internal bool ResumeAgentPosition()
                {
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled)
                    {
                        return false;
                    }
                    if (agent.isOnNavMesh)
                    {
                        agent.Warp(_soldier.transform.position);
                    }
                    if (!agent.updatePosition)
                    {
                        agent.updatePosition = true;
                    }
                    return true;
                }

                // Re-bind the carried body's agent to the mesh under it without moving
                // the body: nextPosition first, a warp only where that cannot cover it.
                internal void FollowCarriedBody(float bindRadius)
                {
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled || agent.updatePosition)
                    {
                        return;
                    }
                    Vector3 at = _soldier.transform.position;
                    // Inside the agent's radius the bind already holds.
                    float reach = agent.radius * agent.radius;
                    if (agent.isOnNavMesh)
                    {
                        // nextPosition is written and then read back; if the agent kept it within
                        // its radius of the body, the agent is already bound and nothing else is
                        // needed.
                        agent.nextPosition = at;
                        if ((agent.nextPosition - at).sqrMagnitude <= reach)
                        {
                            return;
                        }
                    }
                    // The nearest mesh point within bindRadius is accepted only if it lies within
                    // 0.32 m of the body's height.
                    NavMeshHit hit;
                    // Same-height only: a floor bound must be the floor the body already
                    // stood on, never the level above it across a rail.
                    if (!NavMesh.SamplePosition(at, out hit, bindRadius, agent.areaMask)
                        || Mathf.Abs(hit.position.y - at.y) > 0.32f)
                    {
                        return;
                    }
                    // Already bound there: nothing to warp.
                    if (agent.isOnNavMesh && (agent.nextPosition - hit.position).sqrMagnitude <= reach)
                    {
                        return;
                    }
                    // After a successful warp the transform is written back to the saved position,
                    // so the body keeps its place whatever the warp did to it; only the agent is
                    // rebound.
                    if (agent.Warp(hit.position))
                    {
                        _soldier.transform.position = at;
                    }
                }

                // The direct issue seam: a destination straight to the agent,
                // bypassing the ladder.
                internal bool IssueDirect(Vector3 resolved, string issuer)
                {
                    NavMeshAgent agent = Agent;
                    if (agent == null || !agent.enabled || !agent.isOnNavMesh)
                    {
                        return false;
                    }
                    // An owned body refuses the issue unless the payload is coupled.
                    if (_nav.BodyWriter != BlacksiteBodyWriter.Agent && !_nav.IsPayloadCoupled)
                    {
                        return false;
                    }
                    // A dwell hands the body back: this territory is the world-path driver's.
                    if (_nav.BodyWriter == BlacksiteBodyWriter.Agent)
                    {
                        _nav.EndDwell();
                    }
                    _soldier.movingTowardsTargetPlayer = false;
                    _soldier.moveTowardsDestination = true;
                    _soldier.destination = resolved;
                    // The single NavMeshAgent owner: destination still
                    // mirrors it for the framework reads.
                    if (!agent.SetDestination(resolved))
                    {
                        ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Blacksite] Smart path destination rejected: {resolved}");
                        return false;
                    }
                    // On success the held answer and any hazard block end, the last destination
                    // and issued goal are recorded, and the refusal marker is set to -1.
                    _hasHeld = false;
                    EndHazardBlock(issuer);
                    _nav._lastDestination = resolved;
                    _nav._hasLastDestination = true;
                    _nav.RecordIssuedDestination(resolved, issuer);
                    _nav.NoteIssuedGoal(resolved, null);
                    _refusedVerdictSeq = -1L;
                    return true;
                }

                /// <summary>
                /// A held answer is returned as is, without running Ladder or Hold again; otherwise
                /// Ladder's fresh verdict goes through Hold, which decides whether to keep it.
                /// </summary>
                internal BlacksiteMotionVerdict Request(in BlacksiteGoal request)
                {
                    BlacksiteMotionVerdict held;
                    if (TryAnswerHeld(in request, out held))
                    {
                        return held;
                    }
                    return Hold(in request, Ladder(in request));
                }

                // The refresh rule. Identical request, owner still ruling,
                // nothing changed: answer with the HELD record (same Outcome, same Reason,
                // issues nothing); re-derive only when the owner retires or the situation
                // changes (flood-state change, path end).
                private BlacksiteMotionVerdict Ladder(in BlacksiteGoal request)
                {
                    NavMeshAgent agent = Agent;
                    string issuer = request.Issuer;
                    // Without a usable agent the request is Blocked with reason noAgent; Report
                    // asks the brain to decide again the first time this block appears.
                    if (agent == null || !agent.enabled || !agent.isOnNavMesh)
                    {
                        return Report(BlacksiteMotionOutcome.Blocked, BlacksiteMotionResult.Dropped,
                            issuer, "noAgent");
                    }
                    bool follow = request.Follow.HasValue;
                    if (follow)
                    {
                        // A non-null FollowEnd means the follow request no longer applies: a
                        // running follow is reported and ended, and the request is handled as a
                        // plain positional goal.
                        string end = FollowEnd(in request.Follow);
                        if (end != null)
                        {
                            if (_follow.HasValue)
                            {
                                ReportFollowEnded(end);
                                EndFollow();
                            }
                            follow = false;
                        }
                    }
                    if (follow)
                    {
                        BeginFollow(in request);
                    }
                    BlacksiteBodyWriter owner = _nav.BodyWriter;
                    // The owned receipt. A seated or crossing body belongs to
                    // its motor: the goal is noted, nothing is issued.
                    if (owner == BlacksiteBodyWriter.Seated
                        || (owner == BlacksiteBodyWriter.Crossing && !_nav.IsPayloadCoupled))
                    {
                        NoteGoal(in request);
                        return Report(BlacksiteMotionOutcome.OwnedByMotor,
                            BlacksiteMotionResult.OwnedByMotor, issuer,
                            owner == BlacksiteBodyWriter.Seated ? "seated" : "crossing");
                    }

                    Vector3 goal = request.Position;
                    // A Follower's position is DERIVED, never supplied.
                    Vector3 goalRaw = goal;
                    string legSource = null;
                    // TryDeriveFollow writes both the raw anchor point and the goal to steer to;
                    // when it fails the follow ends and the supplied position is used for both.
                    if (follow && TryDeriveFollow(out goalRaw, out goal))
                    {
                        legSource = "follow";
                    }
                    else if (follow)
                    {
                        // The anchor vanished: fall back to the supplied position.
                        follow = false;
                        EndFollow();
                        goalRaw = goal = request.Position;
                    }
                    BlacksiteArrivalContract contract = _nav.ArrivalContract;
                    // The goal test is set on the raw goal, so arrival is judged against the
                    // requested point rather than against a later waypoint, claim offset or
                    // detour.
                    _nav.NoteGoalTest(goalRaw, contract.ArrivalTolerance, contract.StopDistance);

                    // A ground-arrival intent routes along the ship's ground
                    // route while a waypoint is found.
                    Vector3 leg = goal;
                    bool? groundRoute = request.GroundRouteOutbound;
                    bool routeEnd = false;
                    BlacksiteRetrievalMissionController mission;
                    // Needs an outbound flag, an outdoor soldier, a mission with a ship and a
                    // waypoint found. The waypoint call writes goal through its out argument even
                    // when it finds none, so the branch below puts back the saved leg.
                    bool groundRouteWanted = groundRoute.HasValue && _soldier.isOutside
                        && _soldier.TryGetMission(out mission) && mission.Objectives.Ship != null
                        && mission.Objectives.Ship.TryGroundRouteWaypoint(_soldier.transform.position,
                            mission.Objectives.Ship.CorridorGoal(goalRaw, request.GoalAcross),
                            groundRoute.Value, _nav.GroundRouteArrivalContract.AdvanceRadius,
                            out goal, out routeEnd);
                    if (!groundRouteWanted)
                    {
                        goal = leg;
                    }
                    else if (Vector3.Distance(goal, goalRaw) > 1.45f)
                    {
                        legSource = "groundRoute";
                    }
                    if (groundRouteWanted)
                    {
                        // From here on every report names groundRoute as the issuer, whoever
                        // asked.
                        issuer = "groundRoute";
                        _groundRouteLeg = goal;
                    }
                    // The second flag is true only while the route continues past this waypoint,
                    // that is, when routeEnd was not reached.
                    _nav.UpdateGroundRoute(groundRouteWanted, groundRouteWanted && !routeEnd);
                    BlacksiteRetrievalMissionController ladderMission;
                    // The world-ladder handler may rewrite goal by reference or take the body
                    // over; when it does, the goal is only noted and the crossing answer is
                    // returned.
                    if (groundRouteWanted && _soldier.TryGetMission(out ladderMission)
                        && _nav.HandleWorldLadder(ladderMission.Objectives.Ship, groundRoute.Value, ref goal))
                    {
                        NoteGoal(in request);
                        return Report(BlacksiteMotionOutcome.OwnedByMotor,
                            BlacksiteMotionResult.OwnedByMotor, issuer, "crossing");
                    }
                    if (!groundRouteWanted)
                    {
                        _nav.ReleaseWorldLadder();
                    }

                    // Outdoors the goal may snap up to 8 m to reach the NavMesh, indoors only 3 m.
                    float snapDistance = _soldier.isOutside ? 8f : 3f;
                    Vector3 current = BlacksiteSoldierAI.ResolveNavMeshPosition(goal, snapDistance);
                    // The station owns the body on its arrival leg.
                    bool stationContact = _nav.StandsAtRouteEnd;
                    // A follow leg already in hand is not re-issued.
                    if (follow && _nav._hasIssuedDestination && !stationContact
                        && BlacksiteMotionPolicy.FollowLegInHand(_hasFollowIssuedLeg,
                            Vector3.Distance(current, _followIssuedLeg)))
                    {
                        if (_nav.RefuseFloodedGoal(current))
                        {
                            return ReportFloodRefusal(issuer);
                        }
                        // A live disc block or refused route re-runs the ladder.
                        if (!_hazardBlock.HasValue && !_nav.HazardRouteInForceRefused())
                        {
                            return Report(BlacksiteMotionOutcome.Moving,
                                BlacksiteMotionResult.Unchanged, issuer, "sameGoal");
                        }
                    }
                    // The snapped point before any claim or detour; a follow stores this point, so
                    // the next in-hand test compares like with like.
                    Vector3 before = current;
                    // Repeat detection for non-follow requests; the same flood and hazard
                    // exceptions apply as in the follow shortcut.
                    if (!follow && _nav.DropIdenticalIssue(goalRaw, current, issuer, stationContact))
                    {
                        if (_nav.RefuseFloodedGoal(current))
                        {
                            return ReportFloodRefusal(issuer);
                        }
                        if (!_hazardBlock.HasValue && !_nav.HazardRouteInForceRefused())
                        {
                            return Report(BlacksiteMotionOutcome.Moving,
                                BlacksiteMotionResult.Dropped, issuer, "identicalIssue");
                        }
                    }
                    // The smart driver owns the leg's route first.
                    if (_nav.TrySetSmartDestination(current, issuer))
                    {
                        NoteGoal(in request);
                        _nav.NoteIssuedGoal(goalRaw, InteractionLeg);
                        return Report(BlacksiteMotionOutcome.OwnedByMotor,
                            BlacksiteMotionResult.OwnedByMotor, issuer, InteractionLeg);
                    }
                    // Only the fallback leg claims the terminal shared slot.
                    if (_nav._interactionCoordinator != null)
                    {
                        Vector3 preClaim = current;
                        // A refused claim leaves current at the unclaimed point. _claimOffset is
                        // the horizontal shift only: a claim moved 0.3 m sideways and 0.2 m up
                        // gives 0.3 and tags the leg as claim.
                        if (!_nav._interactionCoordinator.TryClaimDestination(
                                preClaim, out current, _nav._approach.HasValue || _nav._combatApproach.HasValue,
                                _nav.ClaimAllowance(preClaim)))
                        {
                            current = preClaim;
                        }
                        _nav._claimOffset = Vector3.ProjectOnPlane(current - preClaim, Vector3.up).magnitude;
                        if (legSource == null && _nav._claimOffset > 0.01f)
                        {
                            legSource = "claim";
                        }
                    }

                    // Squared thresholds: ground route 0.01 (0.1 m), follow 0.2025 (0.45 m), exact
                    // reach 0.04 (0.2 m), otherwise 1 (1 m).
                    float sameLegSqr = SameLegSqrMetres(groundRouteWanted, follow, HoldsExactReach);
                    // The flood check runs on the final claimed point, after any slot shift.
                    if (_nav.RefuseFloodedGoal(current))
                    {
                        return ReportFloodRefusal(issuer);
                    }
                    bool unchanged = _nav._hasLastDestination && agent.hasPath && !stationContact
                        && (current - _nav._lastDestination).sqrMagnitude < sameLegSqr;
                    // RefuseHazardRoute may move current onto a detour. It returns true to refuse
                    // the leg, and sets dropped when it replaced the leg with a detour.
                    if (_nav.RefuseHazardRoute(goalRaw, ref current, unchanged,
                            out bool dropped, out BlacksiteHazardFootprint stepFree))
                    {
                        return ReportHazardRefusal(issuer, stepFree);
                    }
                    // A detoured leg is live — whatever the same-goal dedupe decides after it.
                    if (dropped)
                    {
                        if (stepFree.HasValue)
                        {
                            _nav.LogHazard(BlacksiteMotionOwner.DetourLeg, in stepFree,
                                goalRaw, issuer, current);
                        }
                        legSource = BlacksiteMotionOwner.DetourLeg;
                        // Recomputed for the detour point; unlike the first test, station contact
                        // does not stop a detour leg from counting as unchanged.
                        unchanged = _nav._hasLastDestination && agent.hasPath
                            && (current - _nav._lastDestination).sqrMagnitude < sameLegSqr;
                    }
                    if (unchanged)
                    {
                        return Report(BlacksiteMotionOutcome.Moving,
                            BlacksiteMotionResult.Unchanged, issuer, "sameGoal");
                    }
                    try
                    {
                        // The agent is unstopped only when no dwell is running and it writes the
                        // body itself; the destination is still recorded in the other cases.
                        if (!_nav.InDwell && _nav.BodyWriter == BlacksiteBodyWriter.Agent)
                        {
                            ResumeAgent();
                        }
                        _soldier.movingTowardsTargetPlayer = false;
                        _soldier.moveTowardsDestination = true;
                        _soldier.SetDestinationToPosition(current, false);
                        CommitDestination(agent);
                        _nav.RecordIssuedDestination(current, issuer);
                        _nav.NoteIssuedGoal(goalRaw, legSource);
                        NoteGoal(in request);
                        if (follow)
                        {
                            _followIssuedLeg = before;
                            _hasFollowIssuedLeg = true;
                        }
                        // The last destination is kept only when a path exists or the body is
                        // within 2 m of the point (4 squared metres). The soldier's own
                        // destination is preferred unless it is the zero vector.
                        if (agent.hasPath || (_soldier.transform.position - current).sqrMagnitude <= 4f)
                        {
                            _nav._lastDestination = _soldier.destination != Vector3.zero ? _soldier.destination : current;
                            _nav._hasLastDestination = true;
                        }
                        // Precedence groups this as (legSource is null and HasArrived) or
                        // PassesGoalTest, so a follow, ground-route, claim or detour leg reports
                        // Arrived only through the goal test.
                        return Report(legSource == null && _nav.HasArrived(current) || _nav.PassesGoalTest()
                            ? BlacksiteMotionOutcome.Arrived : BlacksiteMotionOutcome.Moving,
                            BlacksiteMotionResult.Issued, issuer, "issued");
                    }
                    catch (Exception ex)
                    {
                        // Any exception while issuing turns into a Blocked verdict with reason
                        // exception instead of escaping Request.
                        ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Blacksite] Soldier destination skipped: {ex.Message}");
                        return Report(BlacksiteMotionOutcome.Blocked, BlacksiteMotionResult.Dropped,
                            issuer, "exception");
                    }
                }

                /// <summary>
                /// A held answer replays the last verdict only while the request matches, the
                /// sequence still matches, the agent writes the body, no world ladder is active,
                /// and, when no hazard block stands, no room advance, waypoint, ground-route
                /// advance, route join or route-end re-ask is due.
                /// </summary>
                private bool TryAnswerHeld(in BlacksiteGoal request, out BlacksiteMotionVerdict verdict)
                {
                    verdict = _lastVerdict;
                    NavMeshAgent agent = Agent;
                    if (!_hasHeld || _heldSeq != _verdictSeq
                        || !SameRequest(in request)
                        || agent == null || !agent.enabled || !agent.isOnNavMesh
                        || _nav.BodyWriter != BlacksiteBodyWriter.Agent
                        || _nav._worldLadder != null
                        || (!_hazardBlock.HasValue && (_nav._roomAdvancePending || _nav.WaypointLegReached
                            || GroundRouteAdvanceDue || GroundRouteJoinDue || RouteEndReaskDue())))
                    {
                        return false;
                    }
                    // A change of flood step re-tests the issued destination. If it is now
                    // flooded, a refusal is returned as the answer; otherwise the new step is
                    // stored and the hold goes on.
                    int step = _nav.CurrentFloodStep();
                    if (step != _heldFloodStep)
                    {
                        if (step != int.MinValue && _nav.RefuseFloodedGoal(_nav._issuedDestination))
                        {
                            verdict = ReportFloodRefusal(request.Issuer);
                            return true;
                        }
                        _heldFloodStep = step;
                    }
                    // Each replay advances the verdict sequence and moves the held sequence with
                    // it. If the last verdict was a refusal, the refusal marker moves as well, so
                    // LastRefusedRoute keeps reporting it across the replays.
                    bool firstReask = _refusedVerdictSeq == _verdictSeq;
                    _heldSeq = ++_verdictSeq;
                    if (firstReask)
                    {
                        _refusedVerdictSeq = _verdictSeq;
                    }
                    return true;
                }

                // Re-ask once per decision at the route end, unless the same path end and
                // goal were already asked.
                private bool RouteEndReaskDue()
                {
                    if (!_nav.StandsAtRouteEnd)
                    {
                        return false;
                    }
                    int decision = _soldier.Brain.Decisions;
                    BlacksitePathState path = _nav.PathState;
                    Vector3 end = _nav.RouteEnd;
                    if (decision == _routeEndAskedDecision && RouteEndAsked(path, end))
                    {
                        return false;
                    }
                    _routeEndAskedDecision = decision;
                    _routeEndAskedPath = path;
                    _routeEndAskedAt = end;
                    _routeEndAskedGoal = _nav._issuedGoal;
                    return true;
                }

                // One check, 1.45m: the path end and the issued goal must both still sit
                // where they were asked.
                internal bool RouteEndAsked(BlacksitePathState path, Vector3 end) =>
                    _routeEndAskedDecision != int.MinValue && path == _routeEndAskedPath
                    && (end - _routeEndAskedAt).sqrMagnitude <= 2.1025002f
                    && (_nav._issuedGoal - _routeEndAskedGoal).sqrMagnitude <= 2.1025002f;

                /// <summary>
                /// True only while the refusal marker matches the current verdict sequence, that
                /// is, while the latest verdict, or its held replays, was a flood or hazard
                /// refusal; the goal is written out either way.
                /// </summary>
                internal bool LastRefusedRoute(out Vector3 goal)
                {
                    goal = _refusedGoal;
                    return _refusedVerdictSeq == _verdictSeq;
                }

                private bool SameRequest(in BlacksiteGoal request)
                {
                    // Issuer names are compared exactly by ordinal. Any difference in the
                    // path-validation, outbound or across flags makes it a new request.
                    if (!string.Equals(request.Issuer, _held.Issuer, StringComparison.Ordinal)
                        || request.ValidatePath != _held.ValidatePath
                        || request.GroundRouteOutbound != _held.GroundRouteOutbound
                        || request.GoalAcross != _held.GoalAcross)
                    {
                        return false;
                    }
                    // A Follower's position is derived from the anchor: only the follow
                    // request itself is compared.
                    if (request.Follow.HasValue || _held.Follow.HasValue)
                    {
                        // A follow request must match both the held request and the follow that is
                        // running now.
                        return _held.Follow.SameAs(in request.Follow)
                            && _follow.SameAs(in request.Follow);
                    }
                    // Uses the non-follow thresholds: two plain requests 0.8 m apart (0.64
                    // squared) count as the same unless exact reach or a ground route asks for a
                    // tighter match.
                    return (request.Position - _held.Position).sqrMagnitude
                        < SameLegSqrMetres(request.GroundRouteOutbound != null, false, HoldsExactReach);
                }

                private static float SameLegSqrMetres(bool groundRoute, bool follow, bool exact)
                    => groundRoute ? 0.01f : follow ? 0.45f * 0.45f : exact ? 0.04f : 1f;

                /// <summary>
                /// When a verdict is kept, the request, the sequence and the flood step are stored
                /// together, because TryAnswerHeld checks all three before replaying.
                /// </summary>
                private BlacksiteMotionVerdict Hold(in BlacksiteGoal request,
                    BlacksiteMotionVerdict verdict)
                {
                    // Only a moving, arrived, disc-blocked or idle interaction answer is held;
                    // every other answer drops the record.
                    _hasHeld = verdict.Outcome == BlacksiteMotionOutcome.Moving
                        || verdict.Outcome == BlacksiteMotionOutcome.Arrived
                        || _hazardBlock.HasValue
                        || (verdict.Outcome == BlacksiteMotionOutcome.OwnedByMotor
                            && string.Equals(verdict.Reason, InteractionLeg, System.StringComparison.Ordinal)
                            && _nav._interactionCoordinator != null
                            && !_nav._interactionCoordinator.HasActiveTask);
                    if (!_hasHeld)
                    {
                        return verdict;
                    }
                    _held = request;
                    _heldSeq = _verdictSeq;
                    _heldFloodStep = _nav.CurrentFloodStep();
                    return verdict;
                }

                /// <summary>
                /// A non-follow request from the route's owner ends any running follow before the
                /// route owner is noted.
                /// </summary>
                private void NoteGoal(in BlacksiteGoal request)
                {
                    if (!request.Follow.HasValue && OwnsRoute(request.Issuer))
                    {
                        EndFollow();
                    }
                    NoteRouteOwner(in request);
                }

                // The authored-route advance: the old leg is replaced by an
                // advance test, never by a re-bake. The test's reach comes from the preset's
                // GroundRouteArrivalContract.AdvanceRadius.
                internal bool GroundRouteAdvanceDue
                {
                    // Due only while a ground route is being followed and has a further waypoint;
                    // LegDue measures the body against the last issued waypoint using the preset's
                    // advance radius.
                    get
                    {
                        if (!_nav._followingGroundRoute || !_nav._groundRouteHasFurtherWaypoint)
                        {
                            return false;
                        }
                        return BlacksiteGroundRouteFollower.LegDue(_soldier.transform.position,
                            _groundRouteLeg, _nav.GroundRouteArrivalContract.AdvanceRadius);
                    }
                }

                internal bool GroundRouteJoinDue
                {
                    // Runs the waypoint query again for the held request; a result that differs
                    // from the current following state means the route should now be joined or
                    // left, which breaks the held answer.
                    get
                    {
                        BlacksiteRetrievalMissionController mission;
                        if (!_hasHeld || !_held.GroundRouteOutbound.HasValue
                            || !_soldier.isOutside || !_soldier.TryGetMission(out mission)
                            || mission.Objectives.Ship == null)
                        {
                            return false;
                        }
                        bool joins = mission.Objectives.Ship.TryGroundRouteWaypoint(
                            _soldier.transform.position,
                            mission.Objectives.Ship.CorridorGoal(_held.Position, _held.GoalAcross),
                            _held.GroundRouteOutbound.Value, _nav.GroundRouteArrivalContract.AdvanceRadius,
                            out _, out _);
                        return joins != _nav._followingGroundRoute;
                    }
                }

                // Flood refusal: flood metric, held answer, refusal memory.
                private BlacksiteMotionVerdict ReportFloodRefusal(string issuer)
                {
                    // The refused goal is the goal-test centre, the raw requested point, and the
                    // marker ties the refusal to the sequence number this verdict just took.
                    BlacksiteMotionVerdict verdict = Report(BlacksiteMotionOutcome.Blocked,
                        BlacksiteMotionResult.Dropped, issuer, "floodedGoal");
                    _refusedGoal = _nav._goalTestCentre;
                    _refusedVerdictSeq = _verdictSeq;
                    return verdict;
                }

                // Disc refusal: hold, allowance, log.
                private BlacksiteMotionVerdict ReportHazardRefusal(string issuer,
                    in BlacksiteHazardFootprint disc)
                {
                    // A holding body must also drop the stale path it is standing on.
                    ClearPath();
                    Vector3 goal = _nav._goalTestCentre;
                    // Logs only a new disc or a goal more than 1.45 m from the last refusal
                    // (2.1025 squared), so a repeated refusal does not log every frame.
                    if (!ReferenceEquals(_hazardBlock.Source, disc.Source)
                        || (goal - _refusedGoal).sqrMagnitude > 2.1025002f)
                    {
                        _nav.LogHazard("blocked", in disc, goal, issuer, null);
                    }
                    // The block is stored before Report runs, so the hazardDisc reason keeps it
                    // alive and Hold keeps this answer.
                    _hazardBlock = disc;
                    BlacksiteMotionVerdict verdict = Report(BlacksiteMotionOutcome.Blocked,
                        BlacksiteMotionResult.Dropped, issuer, "hazardDisc");
                    _refusedGoal = goal;
                    _refusedVerdictSeq = _verdictSeq;
                    return verdict;
                }

                /// <summary>
                /// The clear log names the goal that was refused, not the point now being issued.
                /// </summary>
                private void EndHazardBlock(string issuer)
                {
                    if (!_hazardBlock.HasValue)
                    {
                        return;
                    }
                    _nav.LogHazard("clear", in _hazardBlock, _refusedGoal,
                        issuer, null);
                    _hazardBlock = default;
                }

                // Disc ledger reaction: clear standing,
                // re-plan a held leg, detour a body with no path, else report blocked.
                internal void ObserveHazardDiscs(BlacksiteWorldModel world)
                {
                    // With a block standing, either it still holds or it ends and a fresh decision
                    // is asked for. Without one, a route refused by a live disc re-runs a held
                    // request, is ignored while a path exists, or else leads to a detour request
                    // or a block where the body stands.
                    List<BlacksiteHazardFootprint> discs = BlacksiteHazardAwareness.LiveDiscs(world);
                    if (_hazardBlock.HasValue)
                    {
                        if (BlockStands(discs))
                        {
                            return;
                        }
                        EndHazardBlock(_hasHeld ? _held.Issuer : null);
                        // The held answer is an old refused-route echo: resume with a fresh
                        // decision, not with the diverted leg.
                        _hasHeld = false;
                        _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
                        return;
                    }
                    if (discs.Count == 0
                        || !_nav.RouteInForceRefused(discs, out BlacksiteHazardFootprint disc))
                    {
                        return;
                    }
                    // A held decision re-answers itself: its ladder refuses the route the
                    // moment it is consulted again.
                    if (_hasHeld)
                    {
                        BlacksiteGoal held = _held;
                        _hasHeld = false;
                        // The held flag is cleared before Ladder so the re-run is not
                        // short-circuited by the held answer; Hold then stores whatever Ladder
                        // returns.
                        Hold(in held, Ladder(in held));
                        return;
                    }
                    if (Agent.hasPath)
                    {
                        return;
                    }
                    // No movement answer holds at all: detour off the disc; otherwise the
                    // body stands blocked where it is.
                    Vector3 position = _soldier.transform.position;
                    if (_nav.TryDetour(discs, in disc, position, position, false,
                            out Vector3 refusedGoal))
                    {
                        // The detour goal goes through the normal Request path under the
                        // hazard-escape issuer, so flood, claim and hazard checks apply to it too.
                        Request(new BlacksiteGoal(refusedGoal, true, null, HazardEscapeIssuer, default, false));
                        return;
                    }
                    _nav.LogHazard("blocked", in disc, position, null, null);
                    _hazardBlock = disc;
                    _refusedGoal = position;
                }

                // The block stands while its disc has barely moved or still
                // refuses the refused goal.
                private bool BlockStands(List<BlacksiteHazardFootprint> discs)
                {
                    // The block is matched to a live disc by reference to its source; if no live
                    // disc has that source, the block ends.
                    int slot = -1;
                    for (int i = 0; i < discs.Count && slot < 0; i++)
                    {
                        if (ReferenceEquals(discs[i].Source, _hazardBlock.Source))
                        {
                            slot = i;
                        }
                    }
                    if (slot < 0)
                    {
                        return false;
                    }
                    BlacksiteHazardFootprint disc = discs[slot];
                    Vector3 moved = Vector3.ProjectOnPlane(disc.CurrentCentre - _hazardBlock.Centre,
                        Vector3.up);
                    // Horizontal movement only: 0.1225 squared is a move of 0.35 m, so a disc that
                    // drifts 0.3 m still holds the block without testing the route again.
                    if (moved.sqrMagnitude <= 0.122499995f)
                    {
                        return true;
                    }
                    Vector3 goal = _refusedGoal;
                    // A disc that moved further holds the block only if it still refuses the route
                    // to the refused goal; the fresh footprint then becomes the stored block.
                    if (!_nav.RefuseHazardRoute(goal, ref goal, false, out _, out BlacksiteHazardFootprint fresh))
                    {
                        return false;
                    }
                    _hazardBlock = fresh;
                    return true;
                }

                private BlacksiteMotionVerdict Report(BlacksiteMotionOutcome outcome, BlacksiteMotionResult result,
                                                      string issuer, string reason)
                {
                    var verdict = new BlacksiteMotionVerdict(outcome, result, reason);
                    // OUTCOME: the soldier's own standing
                    // problem changed — the brain is asked to decide again.
                    bool blocked = outcome == BlacksiteMotionOutcome.Blocked
                        && (_lastVerdict.Outcome != BlacksiteMotionOutcome.Blocked
                            || !string.Equals(_lastVerdict.Reason, reason, StringComparison.Ordinal));
                    _lastVerdict = verdict;
                    // Any answer other than the disc's own reason ends the block.
                    if (!string.Equals(reason, "hazardDisc", StringComparison.Ordinal))
                    {
                        EndHazardBlock(issuer);
                    }
                    // Every report advances the sequence, which breaks any held answer unless Hold
                    // stores the new number.
                    _verdictSeq++;
                    _nav.ReportMotionRequest(verdict, issuer);
                    if (blocked)
                    {
                        _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
                    }
                    return verdict;
                }

                // A claim flows in with the task and flows out with it — every lifetime
                // reset the aggregate has, nothing else.
                internal void Clear()
                {
                    _routeOwner = null;
                    _routeDutyAttempt = _dutyAttempt;
                    _hasHeld = false;
                    EndHazardBlock(null);
                    _nav.ReleaseDestinationClaim();
                    EndFollow();
                }

                // The carry's ownership entry: every goal the body's owners supplied
                // is spent, while the route owner and duty attempt are kept.
                internal void DiscardGoals()
                {
                    // Same reset as Clear apart from the route owner and duty attempt, which stay
                    // as they were.
                    _hasHeld = false;
                    EndHazardBlock(null);
                    _nav.ReleaseDestinationClaim();
                    EndFollow();
                }
            }
        }
    }
}
