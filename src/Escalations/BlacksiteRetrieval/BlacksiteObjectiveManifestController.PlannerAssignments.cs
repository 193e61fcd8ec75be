/*
 * Turns planned duties into per-member squad assignments and keeps them current. Each new order
 * gets a per-member sequence number. Issue shapes the order, which can re-aim a leashed ship
 * guard, then picks a goal kind and stores the result in both the duty and the assignment map
 * before asking the soldier for a decision. RefreshInPlace reworks that stored assignment without
 * a new sequence. The stall, stranded and world-crossing handlers release held grants, retry,
 * retarget or wipe the assignment. Release and Clear drop the state held for a member or for the
 * whole planner.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        internal sealed partial class BlacksiteSquadPlanner
        {
            /// <summary>
            /// Builds and publishes a new assignment for one member. The steps run in a fixed
            /// order: bump the sequence, shape the order, copy it into the duty, read the blocked
            /// cause, resolve the goal kind, then store the assignment in the duty and the map.
            /// Decision and follower notices come last, so they see the finished assignment.
            /// </summary>
            private void Issue(BlacksiteSoldierAI soldier, Duty duty,
                BlacksiteMemberOrder order, (BlacksiteJobKind Kind, ulong Source, BlacksiteObjectivePhase Phase, bool ObjectiveWork) intent,
                float now, string source, string reason, in BlacksiteFollowOrder follow = default, string advanceCause = null)
            {
                ulong member = soldier.NetworkObjectId;
                // A member with no entry reads 0 and is stored as 1, so its first order is
                // sequence 1 and each later Issue adds one. Release keeps this counter, and only
                // Clear resets it.
                _sequence.TryGetValue(member, out int sequence);
                _sequence[member] = ++sequence;
                // The order is tagged with the intent's job kind before shaping, so the shaped
                // order and everything copied from it carry that kind.
                var shaped = ShapeDutyOrder(soldier, intent.Kind, order.WithDutyKind(intent.Kind));
                duty.Order = shaped;
                duty.Sequence = sequence;
                duty.IssuedCause = advanceCause;
                duty.IdleHeld = false;
                duty.MemberIndex = soldier.MemberIndex;
                // A follow order is stamped with this sequence. A non-follow order clears any
                // follow left by an earlier duty.
                duty.Follow = follow.IsFollow ? follow.WithSequence(sequence) : default;
                if (follow.IsFollow && follow.Anchor != null)
                {
                    // Records where the anchor stood at issue time. RefreshInPlace overwrites this
                    // as the anchor moves.
                    duty.FollowAnchorAt = follow.Anchor.transform.position;
                }
                duty.IssuedOutside = soldier.isOutside;
                duty.TaskGoal = shaped.Destination;
                duty.HasTaskGoal = true;
                // When the manifest has no entry for this member, the duty gets the enum's default
                // value rather than keeping its earlier cause.
                _manifest._planningBlocked.TryGetValue(member, out var blocked);
                duty.Blocked = blocked;
                BlacksiteAssignmentGoalKind goalKind = ResolveGoalKind(soldier, shaped, duty.Blocked, follow.IsFollow);
                if (goalKind == BlacksiteAssignmentGoalKind.Hold &&
                    duty.Blocked == BlacksiteBlockedCause.None &&
                    Vector3.Distance(shaped.Destination, soldier.transform.position) <= 1.45f)
                {
                    // The travel endpoint is already here and no durable cause precedes
                    // this answer; a cause-led answer names that cause instead.
                    duty.Blocked = BlacksiteBlockedCause.NoReachableCandidate;
                }
                // The revision is 0 when no world row is found for this member, kind and source.
                duty.GoalRow = GoalRowOf(member, intent.Kind, intent.Source);
                duty.GoalRowRevision = TryGetGoalRow(duty.GoalRow, out BlacksiteWorldRow goalRow)
                    ? goalRow.Revision : 0;
                // The squad-order fields are unpacked field by field from the shaped order. The
                // successor set always starts empty here.
                var assignment = new BlacksiteSquadAssignment(
                    member, sequence, now, source, intent.Kind, intent.Source,
                    shaped.SquadOrder.Kind, shaped.SquadOrder.Formation,
                    shaped.SquadOrder.Sequence, shaped.SquadOrder.Anchor,
                    shaped.SquadOrder.Forward, shaped.SquadOrder.Confidence,
                    shaped.SquadOrder.UncertaintyRadius, shaped.SquadOrder.ExactContact,
                    goalKind, shaped.Destination, shaped.PreferredFacing,
                    shaped.ArrivalTolerance, shaped.SeparationRadius,
                    shaped.IsInteractionOperator, shaped.IsPlayerResponse,
                    shaped.TargetOutside, shaped.HasAssignedSweepPoint,
                    shaped.AssignedSweepPoint, shaped.Approach, duty.Blocked,
                    default(BlacksiteSuccessorSet),
                    shaped.Pace);
                duty.Assignment = assignment;
                // The map entry and duty.Assignment hold the same value. RefreshInPlace,
                // NoteMemberCrossedWorld and Release update or remove both together.
                _assignments[member] = assignment;
                Report(soldier, assignment, reason, duty.IssuedCause, now);
                // The decision request comes only after the assignment is stored in both places.
                soldier.RequestDecision(BlacksiteDecisionCause.Order);
                MarkFollowersOf(member);
            }

            /// <summary>
            /// Rewrites the current assignment without a new sequence number. Unlike Issue, it
            /// adopts a manifest blocked cause only when one is present, and otherwise keeps the
            /// duty's existing cause. A member with no valid assignment is left alone.
            /// </summary>
            private void RefreshInPlace(BlacksiteSoldierAI soldier, Duty duty, float now, string reason)
            {
                ulong member = soldier.NetworkObjectId;
                if (!duty.Assignment.IsValid)
                {
                    return;
                }
                BlacksiteSquadAssignment previous = duty.Assignment;
                if (_manifest._planningBlocked.TryGetValue(member, out BlacksiteBlockedCause blocked))
                {
                    duty.Blocked = blocked;
                }
                // For a live follow, the destination is rebuilt from the anchor's current position
                // and the member's rank. This way the goal tracks a moving anchor between issues.
                bool hasFollow = FollowHeld(duty);
                if (hasFollow && duty.Follow.Anchor != null)
                {
                    duty.Order = FollowGoal(soldier, duty.Follow.Anchor, duty.Follow.Follow.Rank)
                        .WithDutyKind(duty.Intent.Kind);
                    duty.TaskGoal = duty.Order.Destination;
                    duty.FollowAnchorAt = duty.Follow.Anchor.transform.position;
                }
                BlacksiteAssignmentGoalKind goalKind = ResolveGoalKind(soldier, duty.Order, duty.Blocked, hasFollow);
                // The refreshed assignment is stored and reported every time, even when nothing in
                // it changed.
                var updated = duty.Assignment.Refreshed(duty.Blocked, goalKind, duty.Order);
                duty.Assignment = updated;
                _assignments[member] = updated;
                Report(soldier, updated, reason, duty.IssuedCause, now);
                // Example: if only the reason differs and goal kind, blocked cause, destination
                // and facing all match, the method stops here. No decision is requested and no
                // followers are marked.
                if (previous.GoalKind == updated.GoalKind && previous.Blocked == updated.Blocked &&
                    previous.Destination == updated.Destination && previous.Facing == updated.Facing)
                {
                    return;
                }
                soldier.RequestDecision(BlacksiteDecisionCause.Order);
                MarkFollowersOf(member);
            }

            /// <summary>
            /// Picks how the member should treat its destination, checked in a fixed priority.
            /// Follow comes first, then a Hold order, then the support fallback, then a blocked
            /// cause, then an approach, and Travel otherwise. "At destination" means within 1.45
            /// units of the member's current position.
            /// </summary>
            private BlacksiteAssignmentGoalKind ResolveGoalKind(
                BlacksiteSoldierAI soldier, BlacksiteMemberOrder order,
                BlacksiteBlockedCause blocked, bool follow)
            {
                if (follow)
                {
                    // A follower is always travelling, even when it stands on its goal.
                    return BlacksiteAssignmentGoalKind.Travel;
                }
                bool atDestination = Vector3.Distance(order.Destination, soldier.transform.position)
                    <= 1.45f;
                if (order.SquadOrder.Kind == BlacksiteSquadOrderKind.Hold)
                {
                    // Example: a Hold order 1 unit away yields Hold, while the same order 3 units
                    // away yields Post.
                    return atDestination ? BlacksiteAssignmentGoalKind.Hold : BlacksiteAssignmentGoalKind.Post;
                }
                // The hold-where-it-stands fallback counts only once the member has reached the
                // destination. Short of it, the member keeps travelling.
                if (atDestination && _manifest._supportFallback.TryGetValue(soldier.NetworkObjectId, out var fallbackAnswer) &&
                    fallbackAnswer == BlacksiteSupportFallback.HoldWhereItStands)
                {
                    return BlacksiteAssignmentGoalKind.Hold;
                }
                if (blocked == BlacksiteBlockedCause.NoReachableCandidate && atDestination)
                {
                    return BlacksiteAssignmentGoalKind.Hold;
                }
                // An approach makes the goal Interact only when none of the hold cases above
                // applied.
                if (order.Approach.HasValue)
                {
                    return BlacksiteAssignmentGoalKind.Interact;
                }
                return BlacksiteAssignmentGoalKind.Travel;
            }

            /// <summary>
            /// Moves the member's revise time to now and marks it dirty, so the next planning pass
            /// reconsiders it. A member without a duty is still marked. A null soldier is ignored.
            /// </summary>
            internal void RequestImmediateReplan(BlacksiteSoldierAI soldier)
            {
                if (soldier == null)
                {
                    return;
                }
                if (_duties.TryGetValue(soldier.NetworkObjectId, out var held))
                {
                    held.ReviseAt = Time.time;
                }
                _dirty.Mark(soldier.NetworkObjectId);
            }

            /// <summary>
            /// Resets a member whose inside/outside state no longer matches the world its
            /// assignment was issued in. The member is marked dirty in every non-null case. The
            /// method returns true only when a valid assignment was discarded.
            /// </summary>
            internal bool NoteMemberCrossedWorld(BlacksiteSoldierAI soldier, string cause)
            {
                if (soldier == null)
                {
                    return false;
                }
                _dirty.Mark(soldier.NetworkObjectId);
                if (!_duties.TryGetValue(soldier.NetworkObjectId, out Duty reckoning) ||
                    !reckoning.Assignment.IsValid)
                {
                    return false;
                }
                // Same world as at issue time, so the current assignment still stands.
                if (reckoning.IssuedOutside == soldier.isOutside)
                {
                    return false;
                }
                ulong reckonedMember = soldier.NetworkObjectId;
                // Clears the assignment, goal, arrival, idle, pending, blocked and follow state.
                // The intent is kept, and the log below still reads its kind.
                reckoning.Assignment = default;
                reckoning.HasTaskGoal = false;
                reckoning.TaskGoal = Vector3.zero;
                _assignments.Remove(reckonedMember);
                reckoning.IdleGoal = BlacksiteIdleGoal.Observe;
                reckoning.IdleBlocked = default;
                reckoning.IdleCovering = false;
                reckoning.FrontierRoom = -1;
                reckoning.IdleHeld = false;
                reckoning.Arrived = false;
                reckoning.ArrivedGoal = Vector3.zero;
                reckoning.HasPending = false;
                reckoning.Pending = default;
                reckoning.PendingAt = 0f;
                reckoning.Blocked = BlacksiteBlockedCause.None;
                reckoning.Follow = default;
                _manifest._planningBlocked.Remove(reckonedMember);
                BlacksiteDiagnostics.Log("Navigation",
                    $"member={soldier.MemberIndex}, world transfer completed, outside={soldier.isOutside}, " +
                    $"issuer=duty:{reckoning.Intent.Kind}, approach invalidated, cause={cause ?? "none"}");
                soldier.RequestDecision(BlacksiteDecisionCause.Order);
                MarkFollowersOf(reckonedMember);
                return true;
            }

            /// <summary>
            /// Gives the point the member should walk to now. A live follow anchor comes first,
            /// recomputed from the anchor. Next is a crossing link when the order leads to the
            /// other world. Otherwise the stored task goal is used. It returns false only for a
            /// null member, a missing duty or no task goal.
            /// </summary>
            internal bool TryGetTaskGoal(BlacksiteSoldierAI member, out Vector3 goal)
            {
                goal = Vector3.zero;
                if (member == null ||
                    !_duties.TryGetValue(member.NetworkObjectId, out Duty duty) || !duty.HasTaskGoal)
                {
                    return false;
                }
                BlacksiteSquadOrderKind kind = duty.Assignment.OrderKind;
                if (FollowHeld(duty) && duty.Follow.Anchor != null)
                {
                    goal = FollowGoal(member, duty.Follow.Anchor, duty.Follow.Follow.Rank).Destination;
                    return true;
                }
                // Example: an outside member with an Infiltrate order, or an inside member with an
                // Extract or Board order, walks to the crossing link first when one is found.
                // Other kinds fall through to the task goal.
                if (duty.Assignment.IsValid &&
                    (member.isOutside
                        ? kind == BlacksiteSquadOrderKind.Infiltrate
                        : kind == BlacksiteSquadOrderKind.Extract || kind == BlacksiteSquadOrderKind.Board) &&
                    TryGetCrossingLink(member, out Vector3 crossing, out _))
                {
                    goal = crossing;
                    return true;
                }
                goal = duty.TaskGoal;
                return true;
            }

            // The duty's goal while it has one, else the navigator's issued goal;
            // null only when nothing was issued.
            internal Vector3? WalkingGoal(BlacksiteSoldierAI member)
            {
                if (!TryGetTaskGoal(member, out Vector3 taskGoal))
                {
                    return member.Navigator.HasIssuedDestination ? member.Navigator.IssuedGoal : (Vector3?)null;
                }
                return taskGoal;
            }

            // True only while the member has arrived at this post — kind-agnostic.
            internal bool ArrivedAtPost(ulong member, Vector3 post)
            {
                return _duties.TryGetValue(member, out Duty duty) &&
                       duty.Arrived && Vector3.Distance(duty.ArrivedGoal, post) <= 1.45f;
            }

            /// <summary>
            /// Sets the duty's room-advance flag to the given stall value. The member is marked
            /// dirty even when it has no duty.
            /// </summary>
            internal void NoteRoomAdvance(ulong member, bool stall)
            {
                if (_duties.TryGetValue(member, out var doAdvance))
                {
                    doAdvance.RoomAdvance = stall;
                }
                _dirty.Mark(member);
            }

            /// <summary>
            /// Marked dirty before the lookup, so a member without a duty is still revisited. With
            /// a duty, the NoReachableCandidate cause lets ResolveGoalKind turn an at-destination
            /// member into Hold.
            /// </summary>
            internal void NoteIdleExhausted(ulong member)
            {
                _dirty.Mark(member);
                if (!_duties.TryGetValue(member, out var duty))
                {
                    return;
                }
                duty.Blocked = BlacksiteBlockedCause.NoReachableCandidate;
            }

            /// <summary>
            /// A member with no duty gets a fresh Duty object. This method does not add that object
            /// to the duty map.
            /// </summary>
            internal void BeginIdleSweep(BlacksiteSoldierAI soldier)
            {
                if (soldier == null)
                {
                    return;
                }

                if (!_duties.TryGetValue(soldier.NetworkObjectId, out var duty))
                {
                    duty = new Duty();
                }
                BeginIdleSweep(soldier, duty);
            }

            /// <summary>
            /// Marks the member dirty, chooses a stall answer and logs which answer was taken.
            /// </summary>
            internal void NoteStalled(BlacksiteSoldierAI member, Vector3 goal, BlacksitePathState pathStatus)
            {
                if (member == null)
                {
                    return;
                }

                _dirty.Mark(member.NetworkObjectId);
                string answer = AnswerStalled(member, goal, "stalled path=" + pathStatus);
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] STALL_ANSWER member={member.MemberIndex}" +
                                                $" goal={BlacksiteDiagnosticFormat.V(goal)} path={pathStatus} answer={answer}");
            }

            /// <summary>
            /// A stranded member only has its held grants, crossing and lead goal released, with
            /// stranded set. There is no retry or retarget here.
            /// </summary>
            internal void NoteStranded(BlacksiteSoldierAI member)
            {
                if (member == null)
                {
                    return;
                }

                _dirty.Mark(member.NetworkObjectId);
                ReleaseHeld(member, StrandedSource, true);
            }

            /// <summary>
            /// Returns a label for the answer chosen, tried in order. "release" comes when the
            /// manifest's stall record answers. "none" means there is no duty. "retry" covers
            /// backup and player-response duties. "patrol-next" comes from the patrol handler.
            /// Otherwise a retarget or hold label is returned.
            /// </summary>
            private string AnswerStalled(BlacksiteSoldierAI member, Vector3 goal, string cause)
            {
                if (ReleaseHeld(member, cause, false))
                {
                    return "release";
                }

                ulong memberId = member.NetworkObjectId;
                if (!_duties.TryGetValue(memberId, out Duty duty))
                {
                    return "none";
                }

                float now = Time.time;
                BlacksiteJobKind stalledKind = duty.Intent.Kind;
                if (stalledKind == BlacksiteJobKind.Backup || stalledKind == BlacksiteJobKind.PlayerResponse)
                {
                    if (stalledKind == BlacksiteJobKind.PlayerResponse)
                    {
                        // A stalled player response is handed back to the manifest, with the
                        // duty's blocked cause, before the attempt is closed.
                        _manifest.DeferPlayerResponse(member, duty.Blocked);
                    }
                    // Closes the current attempt, flags a retry and drops the navigator's
                    // destination. Followers are marked, and the duty keeps its order.
                    duty.Budget.Finish(false);
                    duty.Retry = true;
                    MarkFollowersOf(memberId);
                    member.Navigator.InvalidateDestination(false);
                    return "retry";
                }

                if (TryAnswerStalledPatrol(member, goal))
                {
                    return "patrol-next";
                }

                return RetargetStalledDuty(member, duty, goal, cause, now);
            }

            /// <summary>
            /// The crossing withdrawal and lead-goal release happen on every call. Broker grants
            /// are released only on the server. The result is the manifest's stall-record answer.
            /// </summary>
            private bool ReleaseHeld(BlacksiteSoldierAI member, string cause, bool stranded)
            {
                if (_manifest._mission != null && _manifest._mission.IsServer)
                {
                    // The broker keys these grants by the member's ROBOT network id.
                    _manifest._mission.Blackboard.Broker.ReleaseAllHeldBy(member.NetworkObjectId);
                }

                // The withdrawal is tagged with StrandedSource for strands and with "stalled"
                // otherwise.
                member.WithdrawEntranceCrossing(stranded ? StrandedSource : "stalled");
                _manifest.ReleaseLeadGoal(member);
                return _manifest.AnswerStalledRecord(member, cause, stranded);
            }

            /// <summary>
            /// Handles a stalled goal that nothing else answered. It closes the attempt as
            /// unreachable and clears arrival and idle state. It then plans the next order and lets
            /// the unreachable policy choose between that order, a world crossing or holding in
            /// place.
            /// </summary>
            private string RetargetStalledDuty(
                BlacksiteSoldierAI soldier,
                Duty duty,
                Vector3 stalled,
                string cause,
                float now)
            {
                ulong member = soldier.NetworkObjectId;
                BlacksiteJobKind kind = duty.Intent.Kind;
                int generation = duty.Budget.Generation;
                BlacksiteJobResult result = duty.Budget.FinishUnreachable();
                _manifest._planningBlocked.Remove(member);
                duty.Arrived = false;
                duty.Retry = false;
                // Timed revision is switched off. Only a later call such as RequestImmediateReplan
                // moves it back.
                duty.ReviseAt = float.PositiveInfinity;
                duty.IdleGoal = BlacksiteIdleGoal.Observe;
                duty.IdleBlocked = default;
                duty.IdleCovering = false;

                bool sameWorld;
                bool known;
                sameWorld = GoalOutside(duty.Order, out known);
                // Here sameWorld holds GoalOutside's result. Example: an inside member with an
                // Extract order gives known = true and sameWorld = true, which differs from
                // isOutside = false. A crossing is then needed only when RequiresInterior is
                // false.
                bool crossingNeeded = known && sameWorld != soldier.isOutside && !(sameWorld == _manifest.RequiresInterior(soldier));
                Vector3 crossing = CrossingFor(soldier);
                BlacksiteMemberOrder next = ShapeDutyOrder(soldier, kind, PlanDutyOrder(soldier, out var nextFollow));
                // The policy compares the crossing's distance to the stalled point with the next
                // order's distance to it. The second argument is true when no crossing is needed.
                var policy = BlacksiteSquadPlannerRules.RetargetUnreachable(
                    Vector3.Distance(crossing, stalled), !crossingNeeded,
                    Vector3.Distance(next.Destination, stalled), false);
                var order = next;
                if (policy == BlacksiteUnreachableRetarget.Crossing)
                {
                    // The crossing order's kind follows the member's current side: Infiltrate from
                    // outside, Extract from inside. The old destination is passed along.
                    order = MakeOrder(
                        soldier.isOutside ? BlacksiteSquadOrderKind.Infiltrate : BlacksiteSquadOrderKind.Extract,
                        crossing, duty.Order.Destination, default);
                    nextFollow = default; // CLAIM INVALIDATION: the crossing answer owns the member.
                }

                BlacksiteDiagnostics.Log("Job",
                    $"member={soldier.MemberIndex}, kind={kind}, attempt={generation}, terminal={result}, goal={stalled}, " +
                    $"cause={cause}, retarget={policy}{(policy == BlacksiteUnreachableRetarget.None ? string.Empty : $", next={order.Destination}")}.");
                // The navigator's destination is dropped before both the hold branch and the
                // retarget branch.
                soldier.Navigator.InvalidateDestination(false);
                if (policy == BlacksiteUnreachableRetarget.None)
                {
                    // With no retarget, the member is marked blocked and set to retry. Its order
                    // and sequence stay the same.
                    duty.Blocked = BlacksiteBlockedCause.NoReachableCandidate;
                    duty.Retry = true;
                    MarkFollowersOf(member);
                    return "hold:" + duty.Blocked;
                }

                // The new attempt starts before Issue, and Issue then bumps the sequence and sets
                // duty.Order to the shaped order logged as the step-off destination.
                BeginDutyAttempt(soldier, duty, now, kind);
                Issue(soldier, duty, order, duty.Intent, now, "unreachable", "unreachable", nextFollow);
                _manifest.NoteRouteStepOff(soldier, duty.Order.Destination,
                    Vector3.Distance(duty.Order.Destination, stalled), true);
                return "retarget:" + policy + " next=" + BlacksiteDiagnosticFormat.V(order.Destination);
            }

            /// <summary>
            /// Gives the main entrance point on the far side from the member: the inside entrance
            /// for an outside member, and the outside entrance for an inside one.
            /// </summary>
            internal Vector3 CrossingFor(BlacksiteSoldierAI soldier)
            {
                return soldier.isOutside ? _manifest._mission.SquadDirector.InsideMainEntrance : _manifest._mission.SquadDirector.OutsideMainEntrance;
            }

            /// <summary>
            /// Infiltrate ends inside and Extract or Board end outside. Any other kind returns
            /// false with known set to false, so callers must check known before trusting the
            /// result.
            /// </summary>
            internal static bool GoalOutside(BlacksiteMemberOrder order, out bool known)
            {
                known = true;
                switch (order.SquadOrder.Kind)
                {
                    case BlacksiteSquadOrderKind.Infiltrate:
                        return false;
                    case BlacksiteSquadOrderKind.Extract:
                    case BlacksiteSquadOrderKind.Board:
                        return true;
                    default:
                        known = false;
                        return false;
                }
            }

            /// <summary>
            /// Drops everything held for a member, both planner and manifest maps. It also leaves
            /// every route column and releases broker grants on the server. The sequence counter is
            /// not removed.
            /// </summary>
            internal void Release(ulong member, string cause)
            {
                bool removedAssignment = _assignments.TryGetValue(member, out var released)
                                         && released.IsValid;
                int releasedIndex = _duties.TryGetValue(member, out var releasedDuty) ? releasedDuty.MemberIndex : -1;
                // Captured before any removal. It gates the decision requests and the MarkAll
                // below.
                bool heldAny = releasedDuty != null || _assignments.ContainsKey(member);
                // Every list entry with this id gets its patrol alert ended, even when the member
                // held no duty.
                for (int i = 0; i < _manifest._members.Count; i++)
                {
                    if (_manifest._members[i] != null && _manifest._members[i].NetworkObjectId == member)
                    {
                        _manifest._members[i].Navigator.EndPatrolAlert();
                        if (heldAny)
                        {
                            _manifest._members[i].RequestDecision(BlacksiteDecisionCause.Order);
                        }
                    }
                }
                // The member's own dirty mark is forgotten. Others are marked only when this
                // member actually held a duty or assignment.
                _dirty.Forget(member);
                if (heldAny)
                {
                    _dirty.MarkAll();
                }
                _duties.Remove(member);
                _assignments.Remove(member);
                _reported.Remove(member);
                _crossings.Remove(member);
                _manifest._planningBlocked.Remove(member);
                _manifest._searchRoutes.Remove(member);
                _manifest._operatorLane.Remove(member);
                _manifest._supportPoints.Remove(member);
                _manifest._supportCenters.Remove(member);
                _manifest._supportUntil.Remove(member);
                _manifest._supportMisses.Remove(member);
                _manifest._supportCursor.Remove(member);
                _manifest._blockedSupport.Remove(member);
                _manifest._supportFallback.Remove(member);
                _manifest._patrolPoints.Remove(member);
                _manifest._guardDuty.Remove(member);
                _manifest._patrolSource.Remove(member);
                _patrolTickAt.Remove(member);
                _patrolExchangePoints.Remove(member);
                _manifest._focusLogged.Remove(member);
                // A robot that will never announce its own departure must not keep
                // holding an entrance — the column names its member's ROBOT network
                // id, the same currency the broker uses.
                foreach (var column in _manifest._routeColumns.Values)
                {
                    column.Leave(member);
                }
                if (_manifest._mission != null && _manifest._mission.IsServer)
                {
                    _manifest._mission.Blackboard.Broker.ReleaseAllHeldBy(member);
                }
                // The log uses the assignment captured before removal, and only when that
                // assignment was valid.
                if (removedAssignment && BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log("Planner",
                        $"member={releasedIndex}, kind={released.Kind}, seq={released.Sequence}" +
                        $", goalKind={released.GoalKind}, goal={BlacksiteDiagnosticFormat.V(released.Destination)}" +
                        $", source={released.Source ?? "none"}, reason=release" +
                        $", blocked={(released.Blocked != BlacksiteBlockedCause.None ? released.Blocked.ToString() : "none")}" +
                        ", wait=none.");
                }
            }

            /// <summary>
            /// Resets planner-wide state, sequence counters included. The manifest maps that
            /// Release clears per member are not touched here.
            /// </summary>
            internal void Clear()
            {
                _assignments.Clear();
                _duties.Clear();
                _sequence.Clear();
                _dirty.Clear();
                _squadLeaving = false;
                PassDeferred = false;
                _crossings.Clear();
                ClearPatrolLoop();
                _reported.Clear();
                _plannerGate.Reset();
                _plannerWindow.Reset();
            }

            /// <summary>
            /// Logs an assignment only with diagnostics enabled. It logs when the member's kind or
            /// sequence changed and the gate allows it, or when the periodic window is due.
            /// </summary>
            private void Report(BlacksiteSoldierAI soldier, in BlacksiteSquadAssignment assignment,
                string reason, string cause, float now)
            {
                if (!BlacksiteDiagnostics.Enabled)
                {
                    return;
                }
                int memberIndex = soldier.MemberIndex;
                // The periodic window is consulted on every call, even when a change will be
                // logged anyway.
                bool periodicDue = _plannerWindow.ShouldReport(memberIndex, now, out _);
                bool changed = false;
                if (!_reported.TryGetValue(assignment.Member, out var previousReport) ||
                    previousReport.Item1 != assignment.Kind ||
                    previousReport.Item2 != assignment.Sequence)
                {
                    // The last kind and sequence are stored even when the gate then suppresses the
                    // log. A repeat of the same pair therefore never counts as a change.
                    _reported[assignment.Member] = (assignment.Kind, assignment.Sequence);
                    changed = _plannerGate.ShouldReport(memberIndex, "planner",
                        assignment.Kind + "|" + assignment.Sequence, out _);
                }
                if (!changed && !periodicDue)
                {
                    return;
                }
                string wait = "none";
                if (_manifest._mission != null && _manifest._mission.IsServer &&
                    _manifest._mission.Blackboard.Broker.TryGetWaitKey(assignment.Member, out var key))
                {
                    wait = key.Token;
                }
                BlacksiteDiagnostics.Log("Planner",
                    $"member={memberIndex}, kind={assignment.Kind}, seq={assignment.Sequence}" +
                    $", goalKind={assignment.GoalKind}, goal={BlacksiteDiagnosticFormat.V(assignment.Destination)}" +
                    $", source={assignment.Source ?? "none"}, reason={reason}" +
                    (assignment.Source == RoomAdvanceSource ? $", cause={cause ?? "none"}" : string.Empty) +
                    $", blocked={(assignment.Blocked != BlacksiteBlockedCause.None ? assignment.Blocked.ToString() : "none")}" +
                    $", wait={wait}.");
            }

            /// <summary>
            /// Applies the ship-guard leash to an order. It affects only ship guards outside whose
            /// job kind the deployment policy leashes, and only those with a known patrol waypoint.
            /// A goal within 1.45 units of the gate takes outward facing, or alert facing, and
            /// patrol pace.
            /// </summary>
            private BlacksiteMemberOrder ShapeDutyOrder(
                BlacksiteSoldierAI soldier, BlacksiteJobKind kind, BlacksiteMemberOrder order)
            {
                BlacksiteShipController ship = _manifest.Ship;
                bool leashed = ship != null && soldier.IsShipGuard && soldier.isOutside &&
                    BlacksiteDeploymentPolicy.LeashesDuty(kind);
                Vector3 gate = default;
                // gateKnown can be true only when leashed is true, so every branch that tests
                // gateKnown is a leashed case.
                bool gateKnown = leashed && TryPatrolWaypoint(soldier, out gate);
                Vector3 goal = order.Destination;
                if (leashed && NearDeadPatrolPoint(goal, false))
                {
                    // A goal near a dead patrol point moves to the gate, or to the guard's ground
                    // point when no gate is known.
                    goal = gateKnown ? gate : GuardGroundPoint(soldier);
                }
                else if (gateKnown && Vector3.Distance(goal, gate) > 1.45f)
                {
                    // A goal more than 1.45 units from the gate is passed through LeashedGoal,
                    // together with the walked route length from the ship's rendezvous. That
                    // length is -1 when it cannot be measured.
                    goal = BlacksiteDeploymentPolicy.LeashedGoal(kind, gateKnown,
                        LeashRouteMetres(ship.RendezvousPosition, goal), goal, gate);
                }
                if (gateKnown && Vector3.Distance(goal, gate) <= 1.45f)
                {
                    var duty = _manifest._guardDuty[soldier.NetworkObjectId];
                    Vector3 facing = PatrolOutward(ship.RendezvousPosition, goal,
                        soldier.transform.forward);
                    if (duty.Phase == BlacksiteGuardPhase.Alert &&
                        soldier.TryGetWorld(out var world) &&
                        world.TryGetAlert(soldier.PerceptionSlot, out var alertRow))
                    {
                        // During an alert, the facing becomes the alert row's position instead of
                        // the outward direction.
                        facing = alertRow.Position;
                    }
                    return new BlacksiteMemberOrder(order.SquadOrder, goal, facing,
                        order.SeparationRadius, order.ArrivalTolerance,
                        order.IsInteractionOperator, order.IsPlayerResponse,
                        order.TargetOutside, order.Approach, order.HasDutyKind, order.DutyKind,
                        BlacksitePatrolPolicy.OrderPace(in duty));
                }
                // Example: a goal that moved under 0.01 units, since 0.0001 is the squared
                // distance, returns the original order untouched. Any larger move rebuilds it with
                // the new destination.
                return (goal - order.Destination).sqrMagnitude <= 0.0001f
                    ? order
                    : new BlacksiteMemberOrder(order.SquadOrder, goal,
                        order.PreferredFacing, order.SeparationRadius, order.ArrivalTolerance,
                        order.IsInteractionOperator, order.IsPlayerResponse,
                        order.TargetOutside, order.Approach, order.HasDutyKind, order.DutyKind,
                        order.Pace);
            }

            /// <summary>
            /// Measures the walked path length from the rendezvous to the goal. It returns -1 when
            /// the goal is more than 12 units away in a straight line, when no navmesh point is
            /// found within CustodyStopDistance, or when the walk is unreachable.
            /// </summary>
            private float LeashRouteMetres(Vector3 rendezvous, Vector3 goal)
            {
                if (Vector3.Distance(rendezvous, goal) > 12f)
                {
                    return -1f;
                }

                if (!NavMesh.SamplePosition(rendezvous, out var hit, CustodyStopDistance, NavMesh.AllAreas))
                {
                    return -1f;
                }

                var traveller = BlacksiteTraveller.Soldier(true, ~(1 << 25));
                if (!BlacksiteReachability.Walk(in traveller, hit.position, goal, _patrolPath).Reachable)
                {
                    return -1f;
                }

                int count = PatrolPathCorners();
                float metres = 0f;
                // Sums the segment lengths. Example: corners (0,0,0), (3,0,4), (3,0,10) give 5 + 6
                // = 11 metres. A path with one corner gives 0.
                for (int i = 1; i < count; i++)
                {
                    metres += Vector3.Distance(_patrolCorners[i - 1], _patrolCorners[i]);
                }
                return metres;
            }

            /// <summary>
            /// GetCornersNonAlloc writes at most the buffer's length, so a full buffer may hide
            /// more corners. The buffer doubles, for example from 8 to 16, and the corners are read
            /// again until they fit.
            /// </summary>
            private int PatrolPathCorners()
            {
                int count = _patrolPath.GetCornersNonAlloc(_patrolCorners);
                while (count >= _patrolCorners.Length)
                {
                    _patrolCorners = new Vector3[_patrolCorners.Length * 2];
                    count = _patrolPath.GetCornersNonAlloc(_patrolCorners);
                }
                return count;
            }
        }
    }
}
