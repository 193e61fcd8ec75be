/*
 * Decides, one squad member at a time, which successor legs its assignment carries while it idles:
 * a cover or lane post, a frontier destination, or a regroup point. It also picks search nodes and
 * a ground point for ship guards. ProveSuccessors gates on withdrawal, ship-guard patrol, motion
 * and an idle clock, then calls ChooseIdleGoal, which weighs the operator lane and the search
 * scan. It then builds the set with TryIdleIntentDestination and TryRegroupPoint and writes it
 * through Publish. Duty fields, the manifest's search routes, visit stamps and blocked causes, and
 * a per-body path budget are shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        #region Authored squad planner

        internal sealed partial class BlacksiteSquadPlanner
        {
            /// <summary>
            /// Runs the idle review for one body and republishes its successor word. The early
            /// branches only refresh IdleSince and ObservedPosition, so a full review happens only
            /// after a body on a discretionary intent has stood within 0.6 m for IdleReviewSeconds.
            /// duty.NextPlan is only ever lowered here, through Mathf.Min, so the caller returns at
            /// most one review period later.
            /// </summary>
            private void ProveSuccessors(BlacksiteSoldierAI soldier, Duty duty, float now)
            {
                // An invalid assignment has no word to publish, so nothing is touched, including
                // the idle clock.
                if (!duty.Assignment.IsValid)
                {
                    return;
                }
                // Withdrawal clears every leg by publishing an empty set. Restarting the idle
                // clock here means a later return to normal duty waits a full review period before
                // choosing again.
                if (_manifest.Returning || soldier.IsRaidWithdrawing)
                {
                    EndPatrolDuty(soldier);
                    duty.IdleSince = now;
                    duty.ObservedPosition = soldier.transform.position;
                    Publish(soldier, duty, default(BlacksiteSuccessorSet));
                    return;
                }
                // A ship guard on Guard duty standing outside is driven by the patrol loop instead
                // of the idle review. It returns before EndPatrolDuty, so its patrol keeps
                // running.
                if (duty.Intent.Item1 == BlacksiteJobKind.Guard && soldier.IsShipGuard
                    && soldier.isOutside)
                {
                    TickPatrol(soldier, duty, now);
                    return;
                }
                // Every other path leaves patrol duty, so a guard that stepped aboard or indoors
                // stops patrolling.
                EndPatrolDuty(soldier);
                // Any one of these means the body is already moving or reacting, so its idle clock
                // must not run.
                var committedMotion = soldier.IsObjectiveCombatActive || soldier.Navigator.HasCommittedMotion
                    || soldier.ReplicatedStunned || soldier.SelectedBehaviour == BlacksiteBehaviour.Evade;
                var discretionary = BlacksiteSquadPlannerRules.Discretionary(duty.Intent.Item1);
                // The 0.6 m test compares against the position stored at the previous call. A body
                // that drifts farther than that restarts its clock, so only standing still
                // accumulates idle time.
                if (committedMotion || !discretionary
                    || soldier.HasActiveWorldInteraction || soldier.IsAboardShip
                    || Vector3.Distance(duty.ObservedPosition, soldier.transform.position) > 0.6f)
                {
                    duty.IdleSince = now;
                    duty.ObservedPosition = soldier.transform.position;
                    // Republishing the unchanged legs keeps _assignments in step without
                    // requesting a decision, because Publish requests one only when the set
                    // differs.
                    Publish(soldier, duty, duty.Assignment.Successors);
                    if (discretionary)
                    {
                        // The cadence is the one trigger the body keeps for itself:
                        // a body that never crosses a region boundary with nothing
                        // happening around it would otherwise never be told to look
                        // again.
                        duty.NextPlan = Mathf.Min(duty.NextPlan, now + IdleReviewSeconds);
                    }
                    return;
                }
                // Example: a body idle since 10 s and polled at 12 s keeps its word while 12 − 10
                // is still under IdleReviewSeconds. NextPlan then becomes at most 10 +
                // IdleReviewSeconds, so the planner comes back exactly when the idle period ends.
                if (now - duty.IdleSince < IdleReviewSeconds)
                {
                    Publish(soldier, duty, duty.Assignment.Successors);
                    duty.NextPlan = Mathf.Min(duty.NextPlan, duty.IdleSince + IdleReviewSeconds);
                    return;
                }

                // A word is earned by a place now rather than by a countdown: the
                // body stands somewhere long enough, and asking again may say the
                // same thing again.
                //
                // The floor cell is part of where the body stands: inside, the
                // physical tile, or -1 out on open ground where there is no cell;
                // the distance tolerance applies only to cell-less standing.
                var here = soldier.transform.position;
                // The tile is read before choosing so it can be compared with the held place
                // (spent) and, afterwards, with the chosen step.
                var tile = IdlePlaceTile(soldier, here);
                // spent means an earlier review already held this same tile, or a spot within 1.45
                // m when no tile applies; ChooseIdleGoal uses it to move the body on rather than
                // repeat the hold.
                var spent = duty.IdleHeld && SameIdlePlace(duty.IdleHeldTile, duty.IdleHeldAt, tile, here);

                // ChooseIdleGoal also updates duty.IdleBlocked and duty.IdleCovering. It may call
                // SearchGoal, which spends path budget and rewrites _planningBlocked.
                var choice = ChooseIdleGoal(soldier, duty, spent, out var step, out var facing, out var benefit);
                duty.IdleGoal = choice;
                // Restarting the clock means the next full review is at least IdleReviewSeconds
                // away, even if nothing else changes.
                duty.IdleSince = now;

                // Only holds are recorded as held: Observe always, and Coverage only when its step
                // lands on the body's current place. A Lane or Coverage step elsewhere leaves the
                // previous held record untouched.
                if (choice == BlacksiteIdleGoal.Observe
                    || (choice == BlacksiteIdleGoal.Coverage && SameIdlePlace(tile, here, IdlePlaceTile(soldier, step), step)))
                {
                    duty.IdleHeld = true;
                    duty.IdleHeldTile = tile;
                    duty.IdleHeldAt = here;
                }
                duty.NextPlan = Mathf.Min(duty.NextPlan, now + IdleReviewSeconds);

                // The routeless leg is published to all bodies; the choice between
                // attaching to the committed route and standing free remains per body.
                var committedRoute = _manifest.RoutePlanner != null && _manifest.RoutePlanner.CommittedRoute.Count > 0;
                // The set starts empty and each leg is added only if its own test passes. An empty
                // set is therefore a valid result that clears the body's successors.
                var successors = default(BlacksiteSuccessorSet);

                // A body with no job of its own that is more than 14 m from the route lead counts
                // as a free hunter. This enables the regroup leg and also feeds the idle action
                // ranking.
                var freeHunt = !_manifest.HasOwnJob(soldier) && SeparatedFromLead(soldier);
                // Lane and Coverage share the cover slot and its PatrolRetrySeconds; the last
                // argument marks the slot as a lane step.
                if (choice == BlacksiteIdleGoal.Lane || choice == BlacksiteIdleGoal.Coverage)
                {
                    successors = successors.WithCover(
                        step,
                        facing,
                        PatrolRetrySeconds,
                        choice == BlacksiteIdleGoal.Lane);
                }

                // These defaults reach the log unchanged when no routeless destination is looked
                // for.
                var candidateIntent = "none";
                var frontierRoom = -1;
                // The policy decides from the choice and from whether a committed route exists;
                // only when it allows a routeless destination is a frontier node or doorway
                // searched.
                if (BlacksiteIdlePolicy.IssuesRoutelessDestination(choice, committedRoute)
                    && TryIdleIntentDestination(soldier, duty, choice, step, out var frontierGoal, out candidateIntent, out frontierRoom))
                {
                    // The frontier goal doubles as its own facing point, so the body looks where
                    // it walks.
                    successors = successors.WithFrontier(frontierGoal, frontierGoal, 22f);
                }
                // Written on every full review, so a review without a frontier resets it to -1,
                // and NoteFrontierTaken then records nothing.
                duty.FrontierRoom = frontierRoom;

                // TryRegroupPoint repeats the separation checks and also refuses a lead on another
                // storey.
                if (freeHunt && TryRegroupPoint(soldier, now, out var regroupGoal, out var regroupFacing))
                {
                    successors = successors.WithRegroup(regroupGoal, regroupFacing, 22f);
                }

                // NoReachableCandidate is recorded only when no leg survived; a frontier or
                // regroup leg still gives a Blocked body somewhere to go.
                if (choice == BlacksiteIdleGoal.Blocked && !successors.Any)
                {
                    duty.Blocked = BlacksiteBlockedCause.NoReachableCandidate;
                }

                var sweepToken = "none";
                // The sweep fields only replace the benefit text and the token for the log; they
                // don't change the published set.
                if (soldier.IsFacingSweeping)
                {
                    benefit = "sweep:" + soldier.FacingSweepTargetToken;
                    sweepToken = soldier.FacingSweepIndex + "/" + soldier.FacingSweepCount;
                }
                // Published before the diagnostics gate, so the word goes out whether or not
                // logging is on.
                Publish(soldier, duty, successors);

                // The ranked idle action is used only by the log below, and it is computed from
                // the same flags the published set carries.
                var idleAction = BlacksiteIdleActionPolicy.Rank(
                    successors.CoverIsLane,
                    freeHunt,
                    committedRoute,
                    WaitingForResource(soldier),
                    in successors,
                    (byte)0);

                if (!BlacksiteDiagnostics.Enabled)
                {
                    return;
                }
                // The log shows the body's own idle expiry when it has one; otherwise it estimates
                // now plus the policy's duration for the ranked action.
                var until = soldier.IdleExpiresAt > 0f
                    ? soldier.IdleExpiresAt
                    : now + BlacksiteIdleActionPolicy.SecondsFor(idleAction, in successors);
                // Phase 0 shows the freshly ranked action; a later phase shows the successor the
                // body already holds.
                var successor = soldier.IdlePhase == 0 ? idleAction : soldier.IdleSuccessor;
                BlacksiteDiagnostics.Log("Autonomy",
                    $"member={soldier.MemberIndex}, idle choice={choice}, " +
                    $"goal={(successors.Any ? BlacksiteDiagnosticFormat.V(step) : BlacksiteDiagnosticFormat.V(soldier.transform.position))}, " +
                    $"benefit={benefit}, blockedChoices={duty.IdleBlocked}, sweep={sweepToken}, " +
                    $"route={(committedRoute ? "committed" : "none")}, intent={candidateIntent}, " +
                    $"phase={soldier.IdlePhase}, until={until:0.00}, successor={successor}, " +
                    $"rejected={soldier.IdleRejectedToken}.");
            }

            // Publish is the only mutation path for an assignment word. Writing one also
            // requests a decision so the body adopts the word without waiting for its own
            // timers, but only when the word actually changed.
            private void Publish(BlacksiteSoldierAI soldier, Duty duty, in BlacksiteSuccessorSet set)
            {
                // The difference is taken before the overwrite, since afterwards both sides would
                // compare equal.
                var changed = SuccessorsDiffer(duty.Assignment.Successors, set);
                var updated = duty.Assignment.WithSuccessors(set);
                duty.Assignment = updated;
                // The shared table is keyed by network object id and mirrors duty.Assignment after
                // every publish.
                _assignments[soldier.NetworkObjectId] = updated;
                if (changed)
                {
                    // Asking only on change keeps the frequent republishing in ProveSuccessors
                    // from re-triggering the body on every call.
                    soldier.RequestDecision(BlacksiteDecisionCause.Order);
                }
            }
            /// <summary>
            /// Flags are compared first, so positions are compared only for legs that both sets
            /// carry. Shifts within Moved's 1.45 m don't count: a cover point moved 1.0 m is the
            /// same word, and one moved 1.5 m is a new word.
            /// </summary>
            private static bool SuccessorsDiffer(in BlacksiteSuccessorSet a, in BlacksiteSuccessorSet b)
            {
                return a.HasCover != b.HasCover || a.HasFrontier != b.HasFrontier || a.HasRegroup != b.HasRegroup
                    || a.HasPost != b.HasPost || a.CoverIsLane != b.CoverIsLane
                    || (a.HasCover && (Moved(a.Cover, b.Cover) || Moved(a.CoverFacing, b.CoverFacing)))
                    || (a.HasFrontier && (Moved(a.Frontier, b.Frontier) || Moved(a.FrontierFacing, b.FrontierFacing)))
                    || (a.HasRegroup && (Moved(a.Regroup, b.Regroup) || Moved(a.RegroupFacing, b.RegroupFacing)))
                    || (a.HasPost && (Moved(a.Post, b.Post) || Moved(a.PostFacing, b.PostFacing)));
            }
            /// <summary>
            /// Uses full 3D distance, so a change in height alone of over 1.45 m also counts as
            /// moved.
            /// </summary>
            private static bool Moved(Vector3 a, Vector3 b) => Vector3.Distance(a, b) > 1.45f;
            /// <summary>
            /// Only a server-side mission can answer; with no mission or on a client, the body is
            /// never reported as waiting.
            /// </summary>
            private bool WaitingForResource(BlacksiteSoldierAI soldier)
            {
                return _manifest._mission != null && _manifest._mission.IsServer
                    && _manifest._mission.Blackboard.Broker.IsWaitingForAnything(soldier.NetworkObjectId);
            }
            /// <summary>
            /// Picks one idle goal and fills step (where to go), facing (a world point to look at,
            /// not a direction) and benefit (text for the log). BlacksiteIdlePolicy.Choose ranks
            /// the goals from the flags gathered here. This method then applies the side effects of
            /// the picked goal.
            /// </summary>
            private BlacksiteIdleGoal ChooseIdleGoal(BlacksiteSoldierAI soldier, Duty duty, bool spent, out Vector3 step, out Vector3 facing, out string benefit)
            {
                // Defaults keep the body where it stands, facing its order's preferred facing; any
                // branch that doesn't override them returns these.
                step = soldier.transform.position;
                facing = duty.Order.PreferredFacing;
                benefit = "none";
                var soldierId = soldier.NetworkObjectId;

                // A ship guard skips the operator and search logic entirely, so no path budget is
                // spent for it.
                if (soldier.IsShipGuard)
                {
                    benefit = "ship guard holds its duty";
                    return BlacksiteIdlePolicy.Choose(
                        true, false, false, false,
                        false, false, spent);
                }

                var op = ActiveOperator(soldier);
                // With no operator, both lane ends are zero vectors, and nearLane, covering and
                // havePost all stay false because each one checks op first.
                OperatorLane(op, out var laneFrom, out var laneTo);

                // nearLane uses the horizontal distance to the segment from the operator to its
                // task goal.
                var nearLane = op != null && LaneDistance(soldier.transform.position, laneFrom, laneTo) < CargoLoadReachDistance;
                // Covering continues an earlier Coverage pick. It needs the flag left by that
                // pick, a clear sightline to the operator, the body off the lane, and a place not
                // yet spent.
                var covering = !spent && op != null && !nearLane
                    && duty.IdleCovering
                    && HasSight(soldier.transform.position, laneFrom);

                var havePost = false;
                var coveragePoint = step;
                var searchPoint = step;
                var coverageSource = (string)null;
                if (!covering && op != null)
                {
                    // A found point is refused as a post when the body's place is spent and the
                    // point names that same place. The exception is a body near the lane, which
                    // must move off it anyway.
                    havePost = TryCoveragePoint(soldier, laneFrom, laneTo, out coveragePoint, out coverageSource)
                        && (!spent || nearLane
                            || !SameIdlePlace(
                                duty.IdleHeldTile, duty.IdleHeldAt,
                                IdlePlaceTile(soldier, coveragePoint), coveragePoint));
                }

                var haveStep = false;
                if (!covering && !havePost)
                {
                    // SearchGoal runs before _planningBlocked is read on the next line, so the
                    // check sees any cause the scan just wrote.
                    searchPoint = SearchGoal(soldier);
                    // A search goal closer than CargoLoadReachDistance is where the body already
                    // stands, so it doesn't count as a step.
                    haveStep = Vector3.Distance(searchPoint, soldier.transform.position) >= CargoLoadReachDistance
                        && (!_manifest._planningBlocked.TryGetValue(soldierId, out var cause)
                            || cause != BlacksiteBlockedCause.NoReachableCandidate);
                }

                var choice = BlacksiteIdlePolicy.Choose(
                    false, false, covering, nearLane, havePost, haveStep, spent);
                switch (choice)
                {
                    case BlacksiteIdleGoal.Lane:
                    case BlacksiteIdleGoal.Coverage:
                    {
                        // When no coverage point was found, coveragePoint is still the body's own
                        // position, as set before the search.
                        step = coveragePoint;
                        // Facing the operator's position keeps the body watching the carrier.
                        facing = laneFrom;
                        benefit = coverageSource;
                        duty.IdleBlocked = 0;
                        // Set so that the next review can keep covering through the covering flag
                        // without sampling again.
                        duty.IdleCovering = true;
                        break;
                    }
                    case BlacksiteIdleGoal.Frontier:
                    {
                        step = searchPoint;
                        // When the route has a next doorway, the body faces it and so is oriented
                        // along the squad route rather than at the node.
                        facing = TryRouteNextDoorway(soldier, out var doorway) ? doorway : searchPoint;
                        benefit = "unvisited node";
                        duty.IdleBlocked = 0;
                        duty.IdleCovering = false;
                        break;
                    }
                    case BlacksiteIdleGoal.Blocked:
                    {
                        // IdleBlocked counts consecutive Blocked picks. Every other branch here
                        // resets it to 0; only the ship-guard return leaves it alone.
                        duty.IdleBlocked++;
                        // The first two blocked reviews in a row become a plain Observe hold, so
                        // the body waits and retries. Example: counts 1 and 2 yield Observe, while
                        // count 3, or any review at a spent place, stays Blocked.
                        if (!spent && duty.IdleBlocked < 3)
                        {
                            benefit = "no usable covering position or frontier; holding and retrying";
                            choice = BlacksiteIdleGoal.Observe;
                        }
                        else
                        {
                            benefit = spent ? "held here already; no other covering position or frontier" : "no usable covering position or frontier";
                        }
                        facing = laneFrom;
                        break;
                    }
                    default:
                    {
                        benefit = covering ? "holding a covering position with sight of the operator lane" : "observing";
                        // Without an operator the lane ends are zero, so the order's preferred
                        // facing is used instead.
                        facing = op != null ? laneFrom : duty.Order.PreferredFacing;
                        duty.IdleBlocked = 0;
                        break;
                    }
                }
                return choice;
            }

            /// <summary>
            /// The physical tile a body stands on, or -1 where there is no cell to
            /// name: outdoors, or with no route planner. Unknown is the reading
            /// that keeps the distance tolerance in force.
            /// </summary>
            private int IdlePlaceTile(BlacksiteSoldierAI soldier, Vector3 at)
            {
                if (_manifest.RoutePlanner == null || soldier.isOutside)
                {
                    return -1;
                }
                // The tile number is passed through unchanged; SameIdlePlace treats negative
                // numbers as unnamed.
                return _manifest.RoutePlanner.TileOf(at);
            }

            /// <summary>
            /// Whether two readings name the same place. Named cells are the test
            /// and positions are ignored; where no cell was read, standing
            /// distance is the measure and keeps its tolerance.
            /// </summary>
            private static bool SameIdlePlace(int tileA, Vector3 a, int tileB, Vector3 b)
            {
                // Example: tiles 4 and 4 match however far apart the positions are, and tiles 4
                // and 5 never match. Two -1 readings match only within 1.45 m.
                return tileA == tileB && (tileA >= 0 || !Moved(a, b));
            }

            // The operator is the living carrier of a reserved or carried objective
            // on the same side of the entrance as the body.
            private BlacksiteSoldierAI ActiveOperator(BlacksiteSoldierAI soldier)
            {
                var records = _manifest.Records;
                // Records are scanned in order and the first qualifying carrier wins, so with two
                // carried objectives the earlier record's carrier is the operator.
                for (int index = 0; index < records.Count; index++)
                {
                    BlacksiteObjectiveSnapshot record = records[index];
                    // Loot records never make an operator, and neither do objectives in any phase
                    // other than Reserved or Carried.
                    if (record.Kind == BlacksiteObjectiveKind.Loot ||
                        (record.Phase != BlacksiteObjectivePhase.Reserved &&
                         record.Phase != BlacksiteObjectivePhase.Carried))
                    {
                        continue;
                    }
                    var carrier = _manifest.Soldier(record.CarrierId);
                    // A body is never its own operator, so the carrier doesn't cover its own lane.
                    if (carrier != null && carrier != soldier && !carrier.isEnemyDead && carrier.isOutside == soldier.isOutside)
                        return carrier;
                }
                return null;
            }
            /// <summary>
            /// With a task goal, the lane runs from the operator to that goal; otherwise it
            /// collapses to a single point at the operator.
            /// </summary>
            private void OperatorLane(BlacksiteSoldierAI op, out Vector3 from, out Vector3 to)
            {
                from = to = Vector3.zero;
                if (op == null)
                {
                    return;
                }
                from = op.transform.position;
                to = TryGetTaskGoal(op, out var goal) ? goal : from;
            }

            /// <summary>
            /// Horizontal distance from point to the lane segment, with the projection clamped to
            /// the segment's ends. Example: from (0,0,0) to (10,0,0), point (5,7,3) projects at 0.5
            /// onto (5,0,0) and gives 3. Point (-4,0,3) clamps to 0 and gives 5.
            /// </summary>
            private static float LaneDistance(Vector3 point, Vector3 from, Vector3 to)
            {
                // The horizontal projection of both points.
                var axis = Vector3.ProjectOnPlane(to - from, Vector3.up);
                var offset = Vector3.ProjectOnPlane(point - from, Vector3.up);
                // A lane shorter than 0.1 m horizontally is treated as the single point from,
                // which avoids dividing by a near-zero length.
                if (axis.sqrMagnitude < 0.01f)
                {
                    return offset.magnitude;
                }
                return Vector3.Distance(offset, axis * Mathf.Clamp01(Vector3.Dot(offset, axis) / axis.sqrMagnitude));
            }
            /// <summary>
            /// True when a linecast from 1.6 m above from to CustodyReachDistance above to hits
            /// nothing on the mask. Triggers are ignored, and all layers are used when StartOfRound
            /// is absent.
            /// </summary>
            private static bool HasSight(Vector3 from, Vector3 to)
            {
                var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
                return !Physics.Linecast(from + Vector3.up * 1.6f, to + Vector3.up * CustodyReachDistance, mask, QueryTriggerInteraction.Ignore);
            }
            private bool Occupied(BlacksiteSoldierAI soldier, Vector3 point)
            {
                return _manifest.Occupied(soldier, point);
            }

            /// <summary>
            /// Samples up to twelve points around the operator and keeps the reachable one with the
            /// highest lane distance minus a quarter of the walk. Returns false, with the body's
            /// own position, when none survives.
            /// </summary>
            private bool TryCoveragePoint(BlacksiteSoldierAI soldier, Vector3 laneFrom, Vector3 laneTo, out Vector3 point, out string benefit)
            {
                point = soldier.transform.position;
                benefit = null;
                var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
                var best = float.NegativeInfinity;
                // Two rings: the first is what the squad should settle at, the second is what it may settle for once
                // nothing nearer is usable.
                for (var ring = 0; ring < 12; ring++)
                {
                    // The bearing steps 30° per sample from a start of MemberIndex × 75°, so
                    // members probe different bearings first. Samples 0–5 sit 3.2 m out at 0–150°
                    // from that start, and samples 6–11 sit 5 m out at 180–330°. Example: member 2
                    // starts at 150°.
                    var sample = laneFrom + Quaternion.Euler(0f, soldier.MemberIndex * 75f + ring * 30f, 0f) * Vector3.forward
                        * (ring < 6 ? 3.2f : 5f);
                    // Each sample is snapped to the navmesh within 0.65 m and must be on the
                    // operator's floor and not taken by another body.
                    if (!NavMesh.SamplePosition(sample, out var hit, 0.65f, NavMesh.AllAreas)
                        || !BlacksiteResponsePolicy.OnFloor(hit.position.y, laneFrom.y) || Occupied(soldier, hit.position))
                    {
                        continue;
                    }
                    var lane = LaneDistance(hit.position, laneFrom, laneTo);
                    // The cheap geometric tests run before the budgeted path proof, so budget is
                    // spent only on candidates that could win.
                    if (lane < CargoLoadReachDistance || !HasSight(hit.position, laneFrom)
                        || BlacksiteHazardAwareness.Nearby(hit.position, 12f) != null
                        || !BlacksitePhysicalStep.CanOccupy(soldier.transform, hit.position, mask))
                    {
                        continue;
                    }
                    var candidateDistance = Vector3.Distance(soldier.transform.position, hit.position);
                    // A point closer than CargoLoadReachDistance to the body isn't worth a move.
                    if (candidateDistance < CargoLoadReachDistance)
                    {
                        continue;
                    }
                    // Exhausting the plan budget stops proving, but blames nothing
                    // about the candidates themselves.
                    if (!_manifest.SpendCandidatePath(soldier.NetworkObjectId))
                    {
                        break;
                    }
                    var traveller = BlacksiteTraveller.Soldier(soldier);
                    // An unreachable point has already cost budget but is simply skipped, without
                    // blocking the search.
                    if (!BlacksiteReachability.Walk(in traveller, soldier.transform.position, hit.position).Reachable)
                    {
                        continue;
                    }
                    // Example: a 4 m lane distance with a 6 m walk scores 2.5, and so does a 3 m
                    // lane with a 2 m walk. The earlier sample keeps the spot, because ties are
                    // skipped.
                    var score = lane - candidateDistance * 0.25f;
                    if (score <= best)
                    {
                        continue;
                    }
                    best = score;
                    point = hit.position;
                    benefit = $"lane+{lane:0.0}m, sight of the operator";
                }
                return best > float.NegativeInfinity;
            }

            /// <summary>
            /// The point this body walks towards: the best reachable search node,
            /// scored by distance and, when a focus record is known, by the focus.
            /// </summary>
            internal Vector3 SearchGoal(BlacksiteSoldierAI leader)
            {
                return SearchGoal(leader, -1);
            }

            /// <summary>
            /// SearchGoal, optionally confined to one route tile.
            /// <paramref name="tileFilter"/> is that one tile, or -1 for no filter.
            /// </summary>
            internal Vector3 SearchGoal(BlacksiteSoldierAI leader, int tileFilter)
            {
                // Each leader keeps one cached route. Crossing between inside and outside discards
                // it and starts again from the leader's own position.
                if (!_manifest._searchRoutes.TryGetValue(leader.NetworkObjectId, out var route) || route.Outside != leader.isOutside)
                {
                    route = _manifest._searchRoutes[leader.NetworkObjectId] = new SearchRoute { Goal = leader.transform.position, Outside = leader.isOutside };
                }
                // While the goal is less than 30 s old and the leader is still more than 1.8 m
                // from it, the cached goal is returned without scanning.
                if (Time.time < route.Until && Vector3.Distance(leader.transform.position, route.Goal) > 1.8f)
                {
                    return route.Goal;
                }
                // Between scans the old goal is returned. A blocked last scan reasserts
                // NoReachableCandidate, so readers of _planningBlocked keep seeing it.
                if (Time.time < route.Next)
                {
                    if (route.Blocked)
                    {
                        _manifest._planningBlocked[leader.NetworkObjectId] = BlacksiteBlockedCause.NoReachableCandidate;
                    }
                    return route.Goal;
                }
                // Scheduled before scanning, so even a failed scan waits 2 s, except for the
                // budget case below. Example: a scan at 100 s sets Next to 102 and Until to 130; a
                // leader arriving at 101 s reuses the goal until 102 s.
                route.Next = Time.time + 2f;
                var focus = _manifest.TryFocusRecord(out var focusRecord, out var sectorFocus);
                var focusPoint = focus ? focusRecord.Position : Vector3.zero;
                var best = float.PositiveInfinity;
                // The node arrays are fetched once per inside/outside family and cached.
                var nodes = leader.isOutside
                    ? (_manifest._outsideSearchNodes ?? (_manifest._outsideSearchNodes =
                        GameObject.FindGameObjectsWithTag("OutsideAINode")))
                    : (_manifest._insideSearchNodes ?? (_manifest._insideSearchNodes =
                        GameObject.FindGameObjectsWithTag("AINode")));
                var nodeObject = (GameObject)null;
                var focusBias = 0f;
                // The tile filter needs the route planner; without a planner the filter is ignored
                // even when a tile was given.
                var any_tile_planner = tileFilter >= 0 ? _manifest.RoutePlanner : null;
                // Nearest-first order, kept in two persistent arrays that grow with the node count.
                var order_nodes = _searchOrder;
                var order_distances = _searchKeys;
                // The sort buffers only ever grow, so they are reused across calls and node sets.
                if (order_nodes == null || order_nodes.Length < nodes.Length)
                {
                    order_nodes = _searchOrder = new int[nodes.Length];
                    order_distances = _searchKeys = new float[nodes.Length];
                }
                // An insertion sort by straight-line distance. Destroyed nodes in the cached array
                // are skipped, so order_count can be smaller than the array length.
                var order_count = 0;
                for (int index = 0; index < nodes.Length; index++)
                {
                    if (nodes[index] == null) continue;
                    var distance = Vector3.Distance(leader.transform.position, nodes[index].transform.position);
                    // Fold the nearest first.
                    var i = order_count++;
                    while (i > 0 && order_distances[i - 1] > distance)
                    {
                        order_nodes[i] = order_nodes[i - 1];
                        order_distances[i] = order_distances[i - 1];
                        i--;
                    }
                    order_nodes[i] = index;
                    order_distances[i] = distance;
                }
                // Scanning nearest-first means that when the budget runs out, it has been spent on
                // the closest candidates.
                for (int rank = 0; rank < order_count; rank++)
                {
                    var index = order_nodes[rank];
                    var node = nodes[index];
                    if (node == null) continue;
                    // A node close to a live hazard is skipped.
                    if (BlacksiteHazardAwareness.Nearby(node.transform.position, 12f) != null)
                    {
                        continue;
                    }
                    if (any_tile_planner != null && any_tile_planner.TileOf(node.transform.position) != tileFilter)
                        continue;
                    // A node counts as unvisited when it has no stamp or was stamped at least 90 s
                    // ago.
                    if (!_manifest._visited.TryGetValue(node.GetInstanceID(), out var visitedAt) || Time.time - visitedAt >= 90f)
                    {
                        var distance = Vector3.Distance(leader.transform.position, node.transform.position);
                        // A node within 3 m counts as visited just by standing near it; it is
                        // stamped but not chosen.
                        if (distance < 3f)
                        {
                            _manifest._visited[node.GetInstanceID()] = Time.time;
                            continue;
                        }
                        // The routability proof has the same budget as the walk: a
                        // refused payment leaves this node unexamined.
                        if (!_manifest.SpendCandidatePath(leader.NetworkObjectId))
                        {
                            break;
                        }
                        var traveller = BlacksiteTraveller.Soldier(leader);
                        // An unreachable node is stamped 75 s in the past, so it becomes eligible
                        // again after 15 s instead of 90.
                        if (!BlacksiteReachability.Route(in traveller, leader.transform.position, node.transform.position).Reachable)
                        {
                            // Mark it spent so the scan moves on, but with a short
                            // life: a doorway the snapshot could not yet prove can
                            // open within seconds.
                            _manifest._visited[node.GetInstanceID()] = Time.time - 75f;
                            continue;
                        }
                        // Scored by the distance from the body and, when a focus
                        // record is known, by the distance from the focus.
                        var focusDistance = focus ? Vector3.Distance(node.transform.position, focusPoint) : 0f;
                        // The lowest score wins; the focus distance enters the score only when a
                        // focus record exists.
                        var score = focus
                            ? BlacksiteSquadFocusPolicy.SearchScore(distance, focusDistance, true)
                            : BlacksiteSquadFocusPolicy.SearchScore(distance, 0f, false);
                        if (score < best)
                        {
                            best = score;
                            nodeObject = node;
                            focusBias = focusDistance;
                        }
                    }
                }
                // Remembered so the between-scans branch can keep reporting the failure.
                route.Blocked = nodeObject == null;
                if (nodeObject == null)
                {
                    // A scan that ran out of planning budget retries soon instead of
                    // reporting that no candidate is reachable.
                    if (_manifest._planningBlocked.TryGetValue(leader.NetworkObjectId, out var scanCause)
                        && scanCause == BlacksiteBlockedCause.PlanningBudget)
                    {
                        // Example: a budget-limited scan at 100 s retries at 100.2 s rather than
                        // at 102 s.
                        route.Next = Time.time + 0.2f;
                    }
                    else
                    {
                        _manifest._planningBlocked[leader.NetworkObjectId] = BlacksiteBlockedCause.NoReachableCandidate;
                    }
                }
                else
                {
                    // A successful scan clears any blocked cause, including one written by an
                    // earlier scan.
                    _manifest._planningBlocked.Remove(leader.NetworkObjectId);
                }
                // With no node, the goal is the leader's own position, which the 1.8 m test then
                // treats as reached, so the 2 s rescan gate applies.
                route.Goal = nodeObject != null ? nodeObject.transform.position : leader.transform.position;
                if (nodeObject != null)
                {
                    // The chosen node is stamped at once, so other bodies scanning within 90 s
                    // pass it over.
                    _manifest._visited[nodeObject.GetInstanceID()] = Time.time;
                }
                // A new goal is held for 30 s of walking; a rescan comes sooner only once the
                // leader arrives.
                route.Until = Time.time + 30f;
                BlacksiteDiagnostics.Log("Raid", "search outside=" + leader.isOutside + ", leader=" + leader.MemberIndex + ", goal=" + route.Goal + ", visited=" + _manifest._visited.Count
                    + ", objectiveKnown=" + focus + ", bias=" + (focus && nodeObject != null ? focusBias.ToString("0.00") : "none")
                    + ", route=" + _manifest.RouteNextRoomToken + ".");
                return route.Goal;
            }

            /// <summary>
            /// When the choice is Frontier and the frontier node lies more than 1.45 m away
            /// horizontally, that node is the destination. Otherwise a doorway out of the body's
            /// current tile is picked. room receives the tile beyond the chosen doorway, or -1.
            /// </summary>
            private bool TryIdleIntentDestination(
                BlacksiteSoldierAI soldier, Duty duty, BlacksiteIdleGoal choice, Vector3 frontier,
                out Vector3 point, out string source, out int room)
            {
                point = soldier.transform.position;
                source = "none";
                room = -1;
                if (choice == BlacksiteIdleGoal.Frontier
                    && Vector3.ProjectOnPlane(frontier - soldier.transform.position, Vector3.up).magnitude > 1.45f)
                {
                    point = frontier;
                    source = "frontierNode";
                    return true;
                }

                var planner = _manifest.RoutePlanner;
                if (planner == null || soldier.isOutside)
                {
                    return false;
                }
                var tile = planner.TileOf(soldier.transform.position);
                if (tile < 0)
                {
                    return false;
                }
                var targets = planner.DoorwayTargets(tile);
                // route is true when the squad's entry doorway is among this tile's targets;
                // doorways near the entry are then skipped.
                var route = _manifest.TryEntryDoorway(out var entry) && IsOwnDoorway(targets, entry);
                var best = float.PositiveInfinity;
                var bestUnknown = false;
                for (var index = 0; index < targets.Count; index++)
                {
                    var doorway = targets[index];
                    if (route && NearIdleSweepTarget(doorway, entry))
                    {
                        continue;
                    }
                    var reachedTile = planner.TileAcrossDoorway(tile, doorway);
                    // Tiles this duty already took as a frontier, recorded through
                    // NoteFrontierTaken, are excluded.
                    if (reachedTile >= 0 && duty.SweptTiles.Contains(reachedTile))
                    {
                        continue;
                    }
                    var distance = Vector3.ProjectOnPlane(doorway - soldier.transform.position, Vector3.up).magnitude;
                    // The returned point is the navmesh snap of the doorway, while the distance is
                    // measured to the raw doorway.
                    if (distance <= 1.45f || !NavMesh.SamplePosition(doorway, out var hit, CustodyStopDistance, NavMesh.AllAreas))
                    {
                        continue;
                    }
                    // A doorway with no tile behind it counts as explored.
                    var unknown = reachedTile >= 0 && !planner.IsTileExplored(reachedTile);
                    // Priority first: an unexplored doorway outranks a nearer explored one.
                    if (bestUnknown && !unknown)
                    {
                        // Example: an explored doorway at 3 m is taken first, and an unexplored
                        // one at 8 m replaces it. A later explored one at 2 m is then skipped.
                        continue;
                    }
                    if (unknown == bestUnknown && distance >= best)
                    {
                        continue;
                    }
                    best = distance;
                    bestUnknown = unknown;
                    room = reachedTile;
                    point = hit.position;
                    source = unknown ? "frontierDoorway" : "knownDoorway";
                }
                return best < float.PositiveInfinity;
            }
            /// <summary>
            /// Marks the tile behind this member's last frontier doorway as swept, so later doorway
            /// picks for the same duty pass it by. Nothing is recorded for an unknown member or
            /// when FrontierRoom is -1.
            /// </summary>
            internal void NoteFrontierTaken(ulong member)
            {
                if (_duties.TryGetValue(member, out var duty) && duty.FrontierRoom >= 0)
                {
                    duty.SweptTiles.Add(duty.FrontierRoom);
                }
            }

            /// <summary>
            /// Succeeds only indoors, with a planner that has a next room and a tile under the
            /// body; the doorway comes from TryHopDoorway toward LeadWaypoint.
            /// </summary>
            private bool TryRouteNextDoorway(BlacksiteSoldierAI soldier, out Vector3 doorway)
            {
                doorway = Vector3.zero;
                var planner = _manifest.RoutePlanner;
                if (planner == null || soldier.isOutside || planner.NextRoom < 0)
                {
                    return false;
                }
                var tile = planner.TileOf(soldier.transform.position);
                return tile >= 0 && TryHopDoorway(planner, tile, planner.LeadWaypoint, out doorway);
            }

            /// <summary>Whether this body has lost the squad's cohesion radius.</summary>
            private bool SeparatedFromLead(BlacksiteSoldierAI soldier)
            {
                // Uses the same 14 m threshold as TryRegroupPoint, but doesn't check storeys, so a
                // free hunter can still get no regroup leg.
                var lead = _manifest.RouteLead();
                return lead != null && lead != soldier && !lead.isEnemyDead
                    && lead.isOutside == soldier.isOutside
                    && Vector3.Distance(lead.transform.position, soldier.transform.position) > 14f;
            }

            /// <summary>
            /// The point a separated body walks back to: the lead's current position.
            /// </summary>
            private bool TryRegroupPoint(BlacksiteSoldierAI soldier, float now, out Vector3 point, out Vector3 facing)
            {
                point = Vector3.zero;
                facing = Vector3.zero;
                var lead = _manifest.RouteLead();
                if (lead == null || lead == soldier || lead.isEnemyDead || lead.isOutside != soldier.isOutside)
                {
                    return false;
                }
                if (BlacksiteResponsePolicy.OffStorey(soldier.transform.position.y, lead.transform.position.y))
                {
                    return false;
                }
                if (Vector3.Distance(lead.transform.position, soldier.transform.position) <= 14f)
                {
                    return false;
                }
                // The lead's body, where it stands, facing the way the lead faces.
                point = lead.transform.position;
                // facing is a world point 5 m ahead of the lead, like every other facing here,
                // which is a point to look at.
                facing = point + lead.transform.forward * 5f;
                return true;
            }

            /// <summary>
            /// The mask is recomputed on every read from the dead-until ledger and the current
            /// time; nothing stores it.
            /// </summary>
            private int _patrolDead => BlacksitePatrolPolicy.DeadMask(_patrolDeadUntil, Time.time);

            /// <summary>
            /// Drops the whole patrol state: the loop, its candidates, the dead
            /// ledger, and the retry record.
            /// </summary>
            private void ClearPatrolLoop()
            {
                EndPatrolScans();
                _patrolLoop.Clear();
                _patrolCandidatePoints.Clear();
                _patrolCandidates.Clear();
                _patrolPick.Clear();
                _patrolDeadPoints.Clear();
                _patrolTickAt.Clear();
                _patrolExchangePoints.Clear();
                _patrolDeadUntil.Clear();
                _patrolStartRanges.Clear();
                _patrolProved = false;
                _patrolRetryAt = 0f;
                _patrolLoopSource = "none";
            }

            /// <summary>
            /// The ship-area point this guard points at this frame, and the hull
            /// position it falls back to when no patrol waypoint is available.
            /// </summary>
            internal Vector3 GuardPatrolPoint(BlacksiteSoldierAI soldier)
            {
                if (TryPatrolWaypoint(soldier, out var waypoint))
                {
                    return waypoint;
                }
                return GuardGroundPoint(soldier);
            }

            /// <summary>The hull position a guard takes when no patrol waypoint is available.</summary>
            private Vector3 GuardGroundPoint(BlacksiteSoldierAI soldier)
            {
                var ship = _manifest.Ship;
                // A zero egress from the ship is treated as missing and replaced by the rendezvous
                // position.
                var egress = ship.EgressPosition(soldier.MemberIndex);
                var exit = ship.ExitPosition;
                if (egress == Vector3.zero) egress = ship.RendezvousPosition;
                var snap = CustodyStopDistance;
                // The floor at the exit is the reference; without it the exit itself is used.
                if (!NavMesh.SamplePosition(exit, out var floor, snap, NavMesh.AllAreas))
                {
                    return exit;
                }
                // Prefer the body's own spot at the exit's height, but a spot the floor
                // cannot walk to is cut at the end of the walkable route.
                if (NavMesh.SamplePosition(new Vector3(egress.x, exit.y, egress.z), out var spot, snap, NavMesh.AllAreas))
                {
                    // The walk starts at the exit floor rather than at the guard, so the result
                    // doesn't depend on where the guard currently stands.
                    var traveller = BlacksiteTraveller.Soldier(soldier);
                    var route = BlacksiteReachability.Walk(in traveller, floor.position, spot.position, _patrolPath);
                    // A planned walk that falls short yields its end point, so the guard stops at
                    // the last walkable spot toward its egress.
                    if (route.Planned)
                    {
                        return route.Reachable
                            ? spot.position
                            : new Vector3(route.EndX, route.EndY, route.EndZ);
                    }
                    // Without a planned walk, a navmesh raycast from the floor toward the spot
                    // returns where the straight line is cut off. When nothing cuts it off, the
                    // floor at the exit is returned.
                    if (NavMesh.Raycast(floor.position, spot.position, out var onSpot, NavMesh.AllAreas))
                    {
                        return onSpot.position;
                    }
                }
                return floor.position;
            }
        }
        #endregion
    }
}
