/*
 * Watches the soldiers as they work blacksite objectives, logs how attempts end, and releases
 * leases that stop making progress. On each observation ObserveJob or ObserveCarryJob classifies
 * the soldier's phase and picks a navigation goal. It measures the remaining route and passes the
 * result through ObserveJobClock before the job's Tick, so a retarget or track resets the job
 * clock first. Per-object dictionaries keep the last goal, planner crossing count, record
 * position, barrier state and rolling holder samples, so the next observation can detect changes.
 * The lease-ending helpers write the working record copy back into Records before calling Release
 * by index, then read it again.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Contracts.Payload;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        private void LogObjectiveClosed(
            BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI owner,
            BlacksiteRaidJob job,
            int generation,
            BlacksiteAttemptOutcome outcome,
            BlacksiteObjectiveCloseCause cause,
            BlacksiteObjectiveAttempts history,
            in BlacksiteRouteVerdict holderVerdict = default,
            BlacksiteObjectiveWithdrawal withdrawal = BlacksiteObjectiveWithdrawal.None)
        {
            // Only the two unreachable causes raise a warning, and they do so whenever the
            // bootstrap log exists, even with diagnostics off; every later line needs diagnostics
            // enabled.
            if ((cause == BlacksiteObjectiveCloseCause.ApproachUnreachable ||
                 cause == BlacksiteObjectiveCloseCause.Unreachable) &&
                ContractsBootstrap.Log != null)
            {
                ContractsBootstrap.Log.LogWarning(
                    $"[MoonContracts.Blacksite] Objective attempt closed: " +
                    $"object={record.ObjectId}, kind={record.Kind}, cause={cause}, " +
                    $"approachRefusal={ClosedApproachRefusal(record.ObjectId)}, " +
                    $"member={(owner == null ? "none" : owner.MemberIndex.ToString())}, missionSeconds={MissionSeconds:0.00}.");
            }

            if (!BlacksiteDiagnostics.Enabled) return;

            var publishedGoal = ClosedStandingPoint(record.ObjectId);
            // The goal counts as live (staleGoal) when a standing point was published or the kind
            // has no resolvable barrier. For example, with no published point and a barrier that
            // resolves, staleGoal is false: no route distances are measured and the goal prints as
            // none.
            bool stalePublicationGuard = BlacksiteObjectiveApproach.TryResolveBarrier(
                _mission,
                record.Kind,
                out Vector3 _,
                out Bounds? _);
            bool staleGoal = publishedGoal.HasValue || !stalePublicationGuard;
            // Without a published standing point, the objective's own position serves as the goal
            // for the route measurements.
            var goal = publishedGoal ?? record.Position;
            string goalKind = ObjectiveGoalKind(record, out string container);
            var next = SelectOperator(record, _members);
            // -1 means no retry is scheduled; otherwise it is the seconds left until the retry,
            // and it goes negative once that time has passed.
            float retryIn = _retryAt.TryGetValue(record.ObjectId, out float at) ? at - Time.time : -1f;
            // A route is measured only with an owner and a live goal; otherwise holderRoute stays
            // NaN and both remaining and holderRoute are formatted from that NaN.
            float holderRoute = owner != null && staleGoal
                ? RouteDistance(owner.transform.position, goal)
                : float.NaN;
            string causeText = cause.ToString();
            float holderMoved = HolderMovedLast15s(record.ObjectId, owner);

            BlacksiteDiagnostics.Log("Objective",
                $"event=closed, object={record.ObjectId}, kind={record.Kind}" +
                $", member={(owner != null ? owner.MemberIndex.ToString() : "none")}, attempt={generation}" +
                $", outcome={outcome}, cause={causeText}" +
                $", phase={(job != null ? job.Phase.ToString() : "none")}" +
                $", sinceProgress={(job != null ? (Time.time - job.LastProgressAt).ToString("0.00") : "none")}" +
                $", remaining={RouteText(holderRoute)}" +
                $", best={(job == null || float.IsInfinity(job.BestRemaining) || float.IsNaN(job.BestRemaining) ? "none" : job.BestRemaining.ToString("0.00"))}" +
                $", goalKind={goalKind}" +
                $", goal={(staleGoal ? BlacksiteDiagnosticFormat.V(goal) : "none")}" +
                $", navStatus={(owner != null ? "Path" + BlacksiteMotionPolicy.PathToken(owner.Navigator.PathState) : "none")}" +
                $", containerOpen={container}" +
                $", failures={history.Failures}/6" +
                $", retryIn={retryIn:0.00}" +
                $", nextOwner={(next != null ? next.MemberIndex.ToString() : "none")}" +
                $", movedLast15s={(holderMoved >= 0f ? holderMoved.ToString("0.00") : "none")}" +
                $", closingLast10s={HolderClosingLast10s(record.ObjectId)}" +
                $", holderRoute={RouteText(holderRoute)}" +
                $", nextRoute={(next != null && staleGoal ? RouteText(RouteDistance(next.transform.position, goal)) : "none")}" +
                $", standingPoint={(publishedGoal.HasValue ? BlacksiteDiagnosticFormat.V(publishedGoal.Value) : "none")}");

            // The withdrawal line is written only for non-loot objectives that have become
            // Unavailable.
            if (record.Kind == BlacksiteObjectiveKind.Loot || record.Phase != BlacksiteObjectivePhase.Unavailable) return;
            bool outstandingWork = false;
            // Outstanding work means any other non-loot record still in its default phase,
            // Reserved or Carried; the first match ends the scan.
            foreach (BlacksiteObjectiveSnapshot other in Records)
            {
                if (other.ObjectId == record.ObjectId || other.Kind == BlacksiteObjectiveKind.Loot) continue;
                if (other.Phase == default(BlacksiteObjectivePhase) ||
                    other.Phase == BlacksiteObjectivePhase.Reserved ||
                    other.Phase == BlacksiteObjectivePhase.Carried)
                {
                    outstandingWork = true;
                    break;
                }
            }

            // Both attempt-exhaustion withdrawals share one reason text, and None or any unlisted
            // value falls through to the local pickup text.
            string reason = withdrawal switch
            {
                BlacksiteObjectiveWithdrawal.NoStandingPoint =>
                    "no complete navmesh path from the holder (" + holderVerdict.PathReason + ")",
                BlacksiteObjectiveWithdrawal.MissionAttemptsExhausted =>
                    "attempt budget spent without haul progress",
                BlacksiteObjectiveWithdrawal.CartImmovable =>
                    "the cart is stuck where no ship device can lift it; the squad leaves without it",
                BlacksiteObjectiveWithdrawal.AttemptsExhausted => "attempt budget spent without haul progress",
                _ => "local pickup attempts exhausted",
            };
            BlacksiteDiagnostics.Log("Objective",
                $"event=withdrawn, object={record.ObjectId}, reason={reason}" +
                $", failures={history.Failures}/6" +
                $", outstanding={outstandingWork}" +
                $", aliveRaiders={AliveRaiders}, missionSeconds={MissionSeconds:0.00}" +
                $", withdrawal={BlacksiteObjectivePolicy.WithdrawalToken(withdrawal)}");
        }

        /// <summary>
        /// Haul progress is credited to the attempt history before the attempt is closed as
        /// Completed.
        /// </summary>
        private void CompleteHaul(BlacksiteObjectiveSnapshot record)
        {
            BlacksiteObjectiveAttempts attempts = Attempts(record.ObjectId);
            attempts.CreditHaulProgress();
            CloseAttempt(record, BlacksiteAttemptOutcome.Completed, BlacksiteObjectiveCloseCause.Completed);
        }

        /// <summary>
        /// Only re-arming kinds whose withdrawal the policy treats as a write-off are noted as
        /// lost, always with the Abandoned cause.
        /// </summary>
        private void WriteOffWithdrawn(BlacksiteObjectiveSnapshot record, BlacksiteObjectiveWithdrawal withdrawal)
        {
            if (!ReArms(record.Kind) ||
                !BlacksiteObjectivePolicy.WritesOffObjective(withdrawal))
            {
                return;
            }

            NoteObjectiveLost(record, BlacksiteObjectiveCloseCause.Abandoned);
        }

        /// <summary>
        /// Returns None unless there is a cart, an attempt history for the object, and that history
        /// is marked Stuck; otherwise the policy decides from the outside and lift flags, with the
        /// stuck flag always passed as true.
        /// </summary>
        private BlacksiteCartStuckAnswer StuckCartAnswer(
            BlacksiteObjectiveSnapshot r, PayloadCartController cart)
        {
            if (cart == null ||
                !_attempts.TryGetValue(r.ObjectId, out BlacksiteObjectiveAttempts history) ||
                !history.Stuck) return BlacksiteCartStuckAnswer.None;

            bool outside;
            bool lift = ShipCanLift(cart, out outside);
            return BlacksiteObjectivePolicy.CartStuckAnswer(true, outside, lift);
        }

        /// <summary>
        /// Lifting needs the cart outside, a ship, and the cart within the ship's payload lift
        /// reach; outside is still reported when there is no ship.
        /// </summary>
        private bool ShipCanLift(PayloadCartController cart, out bool outside)
        {
            outside = cart != null && BlacksiteWorld.Outside(cart);
            return outside && Ship != null &&
                   Ship.WithinPayloadLiftReach(cart.transform.position);
        }

        /// <summary>
        /// Nothing is logged for None. The device is none without a ship, hoverCable while the ship
        /// hovers, and groundMagnet otherwise. Any answer other than ShipLift gets a leave-behind
        /// reason that depends on whether the cart is inside or outside.
        /// </summary>
        private void LogStuckCartAnswer(
            BlacksiteObjectiveSnapshot r,
            PayloadCartController cart,
            BlacksiteCartStuckAnswer answer)
        {
            if (answer == BlacksiteCartStuckAnswer.None) return;

            var where = cart.transform.position;
            bool outside = BlacksiteWorld.Outside(cart);
            string device = Ship == null ? "none" : Ship.IsHovering ? "hoverCable" : "groundMagnet";
            string reason = answer == BlacksiteCartStuckAnswer.ShipLift
                ? "within the lift reach of the ship's " + device
                : !outside
                    ? "inside the facility, where no ship device reaches; the squad leaves without it"
                    : "outside beyond the ship's lift, the squad leaves without it";
            BlacksiteDiagnostics.Log("Objective",
                $"event=cartStuck, object={r.ObjectId}, pose={BlacksiteDiagnosticFormat.V(where)}" +
                $", outside={outside}" +
                $", device={device}" +
                $", liftDistance={(Ship == null ? "none" : Vector3.Distance(where, CargoDeliveryPoint(r)).ToString("0.00"))}" +
                $", answer={BlacksiteObjectivePolicy.CartStuckAnswerToken(answer)}" +
                $", result={r.Phase}, reason={reason}");
        }

        /// <summary>
        /// Acts only on a WriteOff answer and returns true only then. The record copy is stored
        /// before AbandonCargo runs, and the log reads Records afterwards so the result field shows
        /// the phase after abandonment.
        /// </summary>
        private bool AnswerStuckCartAgain(
            int index, BlacksiteObjectiveSnapshot r, PayloadCartController cart)
        {
            BlacksiteCartStuckAnswer answer = StuckCartAnswer(r, cart);
            if (answer != BlacksiteCartStuckAnswer.WriteOff) return false;

            Records[index] = r;
            AbandonCargo(index, BlacksiteObjectiveCloseCause.NoCartRoute, "stuck cart answer=writeOff");
            LogStuckCartAnswer(Records[index], cart, answer);
            return true;
        }

        /// <summary>
        /// Creates on demand a probe backoff history for each object, kept in its own dictionary
        /// apart from the attempt histories in _attempts.
        /// </summary>
        private BlacksiteObjectiveAttempts ProbeBackoff(ulong objectId)
        {
            if (!_probeBackoff.TryGetValue(objectId, out BlacksiteObjectiveAttempts history))
            {
                _probeBackoff[objectId] = history = new BlacksiteObjectiveAttempts();
            }

            return history;
        }

        /// <summary>
        /// Loot and Salvage do not re-arm: they skip the objective board lane and are never written
        /// off as lost.
        /// </summary>
        private static bool ReArms(BlacksiteObjectiveKind kind) =>
            kind != BlacksiteObjectiveKind.Loot && kind != BlacksiteObjectiveKind.Salvage;

        /// <summary>
        /// Runs over every record that has a carrier and is Reserved or Carried, renewing the
        /// carrier's claim on the objective lane with the given timestamp. Re-arming kinds also
        /// renew the objective board lane, unless the carrier's world match and carried state make
        /// the record unworkable under the policy; in that case the board claim is released.
        /// </summary>
        private void ReconcileObjectiveClaims(float now)
        {
            BlacksiteResourceBroker lanes = Broker;
            if (lanes == null) return;

            for (int i = 0; i < Records.Count; i++)
            {
                BlacksiteObjectiveSnapshot r = Records[i];
                if (r.CarrierId == NoCarrier) continue;
                if (r.Phase != BlacksiteObjectivePhase.Reserved &&
                    r.Phase != BlacksiteObjectivePhase.Carried) continue;

                lanes.Request(BlacksiteResourceKey.Objective(r.ObjectId), r.CarrierId, now, "carrier");
                if (!ReArms(r.Kind)) continue;

                var board = BlacksiteResourceKey.ObjectiveBoard();
                BlacksiteSoldierAI soldier = Soldier(r.CarrierId);
                // A carrier that cannot be found as a soldier skips this check and keeps renewing
                // the board claim.
                if (soldier != null &&
                    !BlacksiteObjectivePolicy.MayWorkRecord(soldier.isOutside == ObjectiveWorld(r), r.Phase == BlacksiteObjectivePhase.Carried))
                {
                    lanes.Release(board, r.CarrierId);
                    continue;
                }

                // The board lane is served for the carrier, if the lane exists, before the
                // carrier's request on it is renewed.
                if (lanes.TryGetLane(board, out BlacksiteResourceLane lane))
                    lane.Serve(r.CarrierId, now);
                lanes.Request(board, r.CarrierId, now, "carrier of " + r.Kind);
            }
        }

        /// <summary>
        /// Writes nothing when diagnostics are disabled; the objective's attempt failures are
        /// printed against 6.
        /// </summary>
        private void LogJobEvent(
            BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI soldier,
            BlacksiteRaidJob job,
            BlacksiteJobPhase phase,
            float remaining,
            BlacksiteJobResult result,
            string tail)
        {
            if (!BlacksiteDiagnostics.Enabled) return;

            BlacksiteDiagnostics.Log("Job",
                $"object={record.ObjectId}, member={soldier.MemberIndex}, attempt={job.Generation}" +
                $", phase={phase}, remaining={remaining:0.0}, result={result}" +
                $", objectiveFailures={Attempts(record.ObjectId).Failures}/6" +
                $", {tail}");
        }

        /// <summary>
        /// Keeps two rolling windows per object: holder positions for 15 s and remaining routes for
        /// 10 s, and each window always keeps its newest sample. For example, with samples at t=0,
        /// 5 and 16, the t=0 sample is 16 s old at t=16 and is dropped.
        /// </summary>
        private void TrackHolder(ulong objectId, Vector3 position, float route)
        {
            if (!_holderTrack.TryGetValue(objectId, out List<(float T, Vector3 P)> positions)) _holderTrack[objectId] = positions = new();
            positions.Add((Time.time, position));
            while (positions.Count > 1 && Time.time - positions[0].T > 15f) positions.RemoveAt(0);

            if (!_holderRoutes.TryGetValue(objectId, out List<(float T, float Route)> routes)) _holderRoutes[objectId] = routes = new();
            routes.Add((Time.time, route));
            while (routes.Count > 1 && Time.time - routes[0].T > 10f) routes.RemoveAt(0);
        }

        /// <summary>
        /// Returns the largest straight-line distance from any position in the window to the
        /// owner's current position, or -1 with no owner or no window. For example, samples at
        /// (0,0,0) and (3,0,4) with the owner at (0,0,0) give 5.
        /// </summary>
        private float HolderMovedLast15s(ulong objectId, BlacksiteSoldierAI owner)
        {
            if (owner == null || !_holderTrack.TryGetValue(objectId, out List<(float T, Vector3 P)> positions)) return -1f;
            float moved = 0f;
            foreach ((_, Vector3 p) in positions)
            {
                float d = Vector3.Distance(p, owner.transform.position);
                if (d > moved) moved = d;
            }
            return moved;
        }

        /// <summary>
        /// The holder is closing when the oldest route in the 10 s window exceeds the newest by
        /// more than 0.5 m. For example, 12.0 then 11.2 is closing, but 12.0 then 11.6 is not.
        /// </summary>
        private bool HolderClosingLast10s(ulong objectId) =>
            _holderRoutes.TryGetValue(objectId, out List<(float T, float Route)> routes) &&
            routes.Count > 1 && routes[0].Route - routes[^1].Route > 0.5f;

        /// <summary>
        /// Compares this observation with the previous one for the object. The goal has changed if
        /// it moved more than 1.45 m or the planner's crossing count for the soldier differs. On
        /// the first observation nothing is stored yet, so neither a goal change nor a barrier
        /// change is reported.
        /// </summary>
        private void ObserveJobClock(
            BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI soldier,
            BlacksiteRaidJob job,
            BlacksiteJobPhase phase,
            Vector3 goal,
            float remaining)
        {
            int crossings = Planner.CrossingCount(soldier.NetworkObjectId);
            bool routeChanged = _jobGoalCrossings.TryGetValue(record.ObjectId, out int recordedCrossings) &&
                                recordedCrossings != crossings;
            bool hadGoal = _jobGoals.TryGetValue(record.ObjectId, out Vector3 was);
            bool goalChanged = hadGoal &&
                               (Vector3.Distance(was, goal) > 1.45f || routeChanged);
            (bool hasBarrier, Vector3 barrierNow) = BarrierIdentity(record.Kind);
            bool barrierChanged = _jobBarriers.TryGetValue(record.ObjectId, out var barrier) &&
                                  BarrierChanged(true, barrier, (hasBarrier, barrierNow));
            // The barrier state is stored after the comparison so the next observation compares
            // against it.
            _jobBarriers[record.ObjectId] = (hasBarrier, barrierNow);
            if (barrierChanged || goalChanged)
            {
                bool recordMoved = _jobGoalTargets.TryGetValue(record.ObjectId, out Vector3 recordWas);
                float recordDistance = recordMoved ? Vector3.Distance(recordWas, record.Position) : 0f;
                // A goal shift counts as tracking when no barrier or route change occurred, the
                // record itself moved more than 1.45 m, and the goal moved at most that far plus
                // 1.45 m. For example, a 3 m record move with a 4 m goal move tracks (4 <= 4.45),
                // while a 5 m goal move retargets.
                bool trackedMove = !barrierChanged && recordMoved && !routeChanged &&
                                   recordDistance > 1.45f &&
                                   Vector3.Distance(was, goal) <= recordDistance + 1.45f;
                if (trackedMove) job.Track(Time.time, remaining);
                else job.Retarget(Time.time, remaining);
                // Clearing the route window keeps HolderClosingLast10s from comparing distances
                // measured to the old goal.
                _holderRoutes.Remove(record.ObjectId);
                // Retarget logging is throttled to once per second per object.
                if (!_retargetLogAt.TryGetValue(record.ObjectId, out float knownAt) || Time.time >= knownAt)
                {
                    _retargetLogAt[record.ObjectId] = Time.time + 1f;
                    LogJobEvent(record, soldier, job, phase, remaining, BlacksiteJobResult.Continue,
                        "event=retarget, kind=" + (trackedMove ? "track" : barrierChanged ? "barrier" : "retarget") +
                        ", from=" + (hadGoal ? was.ToString("0.00") : "none") +
                        ", to=" + goal.ToString("0.00") + $", barrierClosed={hasBarrier}");
                }
            }
            // The goal, crossing count and record position are saved for the next observation's
            // change checks.
            _jobGoals[record.ObjectId] = goal; _jobGoalCrossings[record.ObjectId] = crossings;
            _jobGoalTargets[record.ObjectId] = record.Position;
            TrackHolder(record.ObjectId, soldier.transform.position, remaining);
        }

        /// <summary>
        /// Carry observation measures the route to the given goal and runs the clock and tick as
        /// ObserveJob does. It then feeds the attempt history the carrier's world, the goal, a 1.45
        /// m tolerance, whether the carrier is waiting, the route verdict and a 5 m progress step.
        /// A log line is written only when ObserveCarry returns true and there were failures
        /// beforehand.
        /// </summary>
        private void ObserveCarryJob(BlacksiteObjectiveSnapshot record, BlacksiteSoldierAI carrier, BlacksiteJobPhase phase, Vector3 goal)
        {
            BlacksiteRaidJob job = Job(record);
            BlacksiteJobPhase before = job.Phase;
            var verdict = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(carrier), carrier.transform.position, goal);
            float remaining = verdict.ReportedRemaining;
            ObserveJobClock(record, carrier, job, phase, goal, remaining);
            job.Tick(Time.time, phase, remaining, 0.5f);
            if (before != phase) BlacksiteDiagnostics.Log("Job",
                $"object={record.ObjectId}, member={carrier.MemberIndex}, attempt={job.Generation}, phase={phase}, remaining={remaining:0.0}, objectiveFailures={Attempts(record.ObjectId).Failures}.");

            BlacksiteObjectiveAttempts attempts = Attempts(record.ObjectId);
            int failuresBefore = attempts.Failures;
            if (!attempts.ObserveCarry(
                    BlacksiteWorld.Outside(carrier),
                    goal.x,
                    goal.y,
                    goal.z,
                    1.45f,
                    phase == BlacksiteJobPhase.Waiting,
                    verdict.Distance,
                    verdict.Reachable,
                    5f,
                    out float ground) ||
                failuresBefore == 0) return;

            BlacksiteDiagnostics.Log("Job",
                $"object={record.ObjectId}, member={carrier.MemberIndex}, attempt={job.Generation}, " +
                $"haul progress: newGround={ground:0.0}m of {5f:0}m, " +
                $"best={attempts.HaulBest:0.0}, " +
                $"objectiveFailures={failuresBefore}/6 cleared.");
        }

        /// <summary>
        /// Returns false, and observes nothing, when ObserveNow does not allow an observation now.
        /// The phase is Waiting when the policy keeps the holder; otherwise Travel when in the
        /// other world or more than 6 m away, then Interact when at access, and otherwise Approach.
        /// For example, same world, 4 m away and not at access gives Approach.
        /// </summary>
        private bool ObserveJob(
            BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI soldier,
            Vector3 approach,
            bool atAccess)
        {
            if (!ObserveNow(record.ObjectId)) return false;

            bool sameWorld = soldier.isOutside == ObjectiveWorld(record);
            float distance = Vector3.Distance(soldier.transform.position, record.Position);
            BlacksiteJobPhase phase = BlacksiteObjectivePolicy.ShouldReleaseHolder(
                    soldier.IsWaitingForTraversal,
                    soldier.IsObjectiveCombatActive,
                    soldier.HasCommittedJobTraversal) == BlacksiteHolderRelease.Keep
                ? BlacksiteJobPhase.Waiting
                : !sameWorld || distance > 6f
                ? BlacksiteJobPhase.Travel
                : atAccess
                    ? BlacksiteJobPhase.Interact
                    : BlacksiteJobPhase.Approach;
            // In the other world, the goal becomes the main entrance on the soldier's own side
            // instead of the approach point.
            var goal = sameWorld
                ? approach
                : soldier.isOutside
                    ? _mission.SquadDirector.OutsideMainEntrance
                    : _mission.SquadDirector.InsideMainEntrance;
            BlacksiteRaidJob job = Job(record);
            BlacksiteJobPhase before = job.Phase;
            var verdict = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(soldier), soldier.transform.position, goal);
            float remaining = verdict.ReportedRemaining;
            ObserveJobClock(record, soldier, job, phase, goal, remaining);
            job.Tick(Time.time, phase, remaining, 0.5f);
            if (before != phase) BlacksiteDiagnostics.Log("Job",
                $"object={record.ObjectId}, member={soldier.MemberIndex}, attempt={job.Generation}, phase={phase}, remaining={remaining:0.0}, objectiveFailures={Attempts(record.ObjectId).Failures}.");
            // On a transition into Approach or Interact, the arrival is logged with the horizontal
            // distance between the soldier and the approach point.
            if (before != phase && (phase == BlacksiteJobPhase.Approach || phase == BlacksiteJobPhase.Interact) && BlacksiteDiagnostics.Enabled)
            {
                string kind = ObjectiveGoalKind(record, out string container);
                BlacksiteDiagnostics.Log("Objective",
                    $"event=arrived, object={record.ObjectId}, member={soldier.MemberIndex}, remaining={remaining:0.00}" +
                    $", goalKind={kind}, containerOpen={container}" +
                    $", approachError={Vector3.ProjectOnPlane(soldier.transform.position - approach, Vector3.up).magnitude:0.00}" +
                    $", settled={soldier.IsSettledForInteraction}");
            }
            return true;
        }

        /// <summary>
        /// Releases the lease once the job has gone 16 observations without progress. The cause is
        /// ApproachRefused for a NoDeliverablePose handle and NoProgress otherwise, and r is
        /// refreshed from Records afterwards.
        /// </summary>
        private void EndStalledCartLease(
            int index,
            ref BlacksiteObjectiveSnapshot r,
            BlacksiteObjectiveManifestController.HandleApproach handle)
        {
            int attempts = Job(r).ObservesWithoutProgress;
            if (attempts < 16f) return;

            string refusal = _lastApproachRefusal.TryGetValue(r.ObjectId, out string text) ? text : "none";
            Records[index] = r;
            Release(index,
                handle == BlacksiteObjectiveManifestController.HandleApproach.NoDeliverablePose
                    ? BlacksiteReleaseCause.ApproachRefused
                    : BlacksiteReleaseCause.NoProgress,
                $"no lease progress in {attempts} observes, handle={handle}, last refusal={refusal}",
                null,
                true);
            r = Records[index];
        }

        /// <summary>
        /// Applies only when the soldier stands within 0.8 m of a valid approach point in the
        /// objective's world without access, and the stored barrier state for the object is open.
        /// Witness and Payload kinds are excluded. After 16 observations without progress the lease
        /// is released as ApproachRefused.
        /// </summary>
        private void EndRefusedPickupLease(
            int index,
            ref BlacksiteObjectiveSnapshot r,
            BlacksiteSoldierAI carrier,
            Vector3 approach,
            bool approachValid,
            bool atAccess)
        {
            if (r.Kind == BlacksiteObjectiveKind.Witness || r.Kind == BlacksiteObjectiveKind.Payload ||
                !approachValid || atAccess ||
                !_approachBarrier.TryGetValue(r.ObjectId, out (bool, Vector3) closed) || closed.Item1 ||
                carrier.isOutside != ObjectiveWorld(r) ||
                Vector3.Distance(carrier.transform.position, approach) >= 0.8f) return;
            int attempts = Job(r).ObservesWithoutProgress;
            if (attempts < 16f) return;
            string rejection = _lastPickupRejection.TryGetValue(r.ObjectId, out string text) ? text : "none";
            Records[index] = r;
            Release(index,
                BlacksiteReleaseCause.ApproachRefused,
                $"no pickup access at the published point in {attempts} observes, last rejection={rejection}",
                null,
                true);
            r = Records[index];
        }

        /// <summary>
        /// Releases only when the job has gone 16 observations without progress and the carrier
        /// stands at the cart leg's goal, and then returns true. A lockdown seal turns the release
        /// into a portal refusal that leaves the record Available with a door blocker at the leg
        /// goal; otherwise it is an approach refusal.
        /// </summary>
        private bool EndStalledApproach(
            int index,
            BlacksiteObjectiveSnapshot r,
            BlacksiteSoldierAI carrier,
            PayloadCartController cart,
            PayloadCartLeg leg)
        {
            int attempts = Job(r).ObservesWithoutProgress;
            if (attempts < 16f ||
                !cart.NpcAtLegGoal(carrier)) return false;

            bool lockdownSealed = BlacksiteEntranceInteraction.SealedByLockdown;
            string evidence = $"no crossing at the approach in {attempts} observes, entrance={leg.EntranceId}, sealed={lockdownSealed}";
            if (lockdownSealed)
            {
                // Closed by facility lockdown.
                Release(
                    index,
                    BlacksiteReleaseCause.PortalRefused,
                    evidence,
                    null,
                    false,
                    phase: BlacksiteObjectivePhase.Available,
                    blocker: new PayloadCartBlocker(PayloadCartBlockerKind.Door, null, leg.Goal));
            }
            else
            {
                Release(index, BlacksiteReleaseCause.ApproachRefused, evidence, null, false);
            }

            return true;
        }

        /// <summary>
        /// Server only; returns false without a mission, off the server, or for a null member. A
        /// carrier is released unless it is committed to a traversal. Otherwise the first Reserved
        /// record held by the member is handled: without the stranded flag the policy may keep it,
        /// and when released, stranded maps to HolderLost and anything else to NoProgress. Returns
        /// false when the member holds nothing.
        /// </summary>
        internal bool AnswerStalledRecord(
            BlacksiteSoldierAI member,
            string reason,
            bool stranded)
        {
            if (_mission == null || !_mission.IsServer || member == null) return false;
            ulong oid = member.NetworkObjectId;
            int carrierIndex = FindCarrier(oid);
            if (carrierIndex >= 0)
            {
                if (member.HasCommittedJobTraversal) return true;
                Release(carrierIndex, BlacksiteReleaseCause.ApproachRefused, "carrier " + reason, null, false);
                return true;
            }
            for (int i = 0; i < Records.Count; i++)
            {
                BlacksiteObjectiveSnapshot record = Records[i];
                if (record.CarrierId != oid || record.Phase != BlacksiteObjectivePhase.Reserved) continue;
                if (!stranded &&
                    BlacksiteObjectivePolicy.ShouldReleaseHolder(
                        member.IsWaitingForTraversal,
                        member.IsObjectiveCombatActive,
                        member.HasCommittedJobTraversal) == BlacksiteHolderRelease.Keep)
                {
                    return true;
                }
                Release(
                    i,
                    stranded ? BlacksiteReleaseCause.HolderLost : BlacksiteReleaseCause.NoProgress,
                    reason,
                    null,
                    false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A resolved barrier is identified by its pivot position; with no barrier the identity is
        /// (false, zero).
        /// </summary>
        private (bool, Vector3) BarrierIdentity(BlacksiteObjectiveKind kind)
        {
            return BlacksiteObjectiveApproach.TryResolveBarrier(_mission, kind, out Vector3 pivot, out _)
                ? (true, pivot)
                : (false, Vector3.zero);
        }
        /// <summary>
        /// A barrier has changed when no earlier state existed, its resolved flag flipped, or both
        /// resolve and the pivot moved more than BarrierIdentityMetres; two unresolved states never
        /// count as changed.
        /// </summary>
        private static bool BarrierChanged(bool had, (bool, Vector3) was, (bool, Vector3) now) =>
            !had || was.Item1 != now.Item1 || (now.Item1 && Vector3.Distance(was.Item2, now.Item2) > BarrierIdentityMetres);
    }
}
