/*
 * Moves one squad member through a trip on the game's mineshaft elevator: a task is built only
 * when the member is on another storey than the landing, has no complete walk there, and the far
 * landing can reach the goal on foot. Each frame Tick first carries the body with the moving
 * cabin, then checks the broker lease and whether the member is committed, then picks one step:
 * walk to the landing, wait or call the car, claim a ride slot and step in, press the inside
 * button, or step off. Members on the same car see each other through the static LiveLinks
 * registry. A per-controller adapter, cached in _car, wraps the native controller's state, call
 * and press. End is the one exit for every trip, and a trip that ends as a miss blocks new tasks
 * for that goal until the car's state changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Payload;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// The interaction that makes the squad USE the mineshaft elevator: it queues a
    /// member for the cabin, boards it, carries it with the car and steps it off on
    /// the far landing. Every line of elevator knowledge is here, behind one
    /// interaction.
    /// </summary>
    internal sealed class BlacksiteElevatorInteraction
    {
        /// <summary>
        /// Clears every piece of static per-round state: the cached car adapter, the registry of
        /// live links, the report gate and the broker's sessions. Call it between rounds so that no
        /// adapter, link or report key from the previous level is carried over.
        /// </summary>
        internal static void ResetRoundSessions()
        {
            _car = null;
            LiveLinks.Clear();
            LinkGate.Reset();
            BlacksiteResourceBroker.ClearAll();
        }

        /// <summary>
        /// Answers whether the member can no longer back out of the trip. It returns false when
        /// there is no soldier, no Link context or no live controller. Otherwise the body is lifted
        /// by InsideProbe before the cabin test.
        /// </summary>
        internal bool IsCommitted(BlacksiteInteractionTask task)
        {
            if (_soldier == null || !(task?.Context is Link link) || link.Car.Controller == null)
                return false;

            return Committed(link, link.Car.IsInside(_soldier.transform.position + InsideProbe));
        }

        /// <summary>
        /// Commitment rule shared by IsCommitted, Tick and TryGetCrossingLanding. Any one of the
        /// three conditions is enough: the agent was saved for the ride, the body is inside, or the
        /// member has boarded.
        /// </summary>
        private static bool Committed(Link link, bool inside) { return link.AgentSaved || inside || link.Boarded; }

        /// <summary>
        /// Single-leg form, where the landing to reach is the final goal itself.
        /// </summary>
        internal bool TryCreateNativeMineshaftTask(Vector3 finalDestination, out BlacksiteInteractionTask task)
        {
            return TryCreateNativeMineshaftLeg(finalDestination, finalDestination, out task);
        }

        internal bool TryCreateNativeMineshaftLeg(
            Vector3 finalDestination,
            Vector3 landing,
            out BlacksiteInteractionTask task)
        {
            // The gates run in order and each one returns false with task left null: the member is
            // indoors, a car with an inside point exists, the body is on another storey than the
            // landing, no miss is recorded for this goal, no complete walk exists, and the far
            // landing reaches the landing. On success the task is stored in _task and this
            // interaction is registered once.
            task = null;
            if (_soldier == null || _soldier.isOutside)
                return false;

            NativeMineshaftAdapter car = CurrentCar();
            if (car == null || car.InsideButton == null)
                return false;

            // A goal more than 1.45 m from the one that missed counts as a new goal, so the miss
            // is lifted. For example, a goal 1.0 m from the missed one is still refused at the
            // check below.
            if (_hasMissedGoal && Vector3.Distance(finalDestination, _missedGoal) > 1.45f)
                _hasMissedGoal = false;

            Vector3 body = _soldier.transform.position;
            if (!BlacksiteResponsePolicy.OffStorey(body.y, landing.y))
                return false;

            if (_hasMissedGoal)
            {
                ReportTripRefused(finalDestination, "missedGoal: the last link for this goal ended without arriving");
                return false;
            }

            // A complete walk to the landing needs no elevator.
            if (HasCompleteDirectPath(landing))
                return false;

            // True when the body is nearer the bottom floor point. That makes it the source floor
            // (it becomes SourceBottom), and the ride heads for !target.
            bool target = car.IsBottom(body);
            BlacksiteTraveller traveller = BlacksiteTraveller.Soldier(_soldier);

            // An elevator that cannot carry us to the goal is not a route.
            if (!BlacksiteReachability.Walk(
                in traveller, car.LandingOf(!target), landing, null).Reachable)
            {
                ReportTripRefused(finalDestination, "approachUnreachable: the far landing has no complete route to the goal");
                return false;
            }

            LogGeometry(car);
            // The task walks to the source staging point, aligns at the source call position and
            // confirms at the final goal. LastInsidePosition starts at the cabin's current point,
            // so the first carry delta only measures motion made after creation.
            task = new BlacksiteInteractionTask(
                BlacksiteInteractionKind.Elevator,
                car.Key,
                car.StagingOf(target),
                finalDestination,
                "mineshaft elevator " + Label(target) + "-to-" + Label(!target))
            {
                AlignPosition = car.CallPosition(target),
                ConfirmPosition = finalDestination,
                Context = new Link
                {
                    Car = car,
                    SourceBottom = target,
                    LastInsidePosition = car.InsideButton.position
                }
            };
            _task = task;
            // The guard keeps a single registry entry per interaction, even when several legs are
            // created one after another.
            if (!LiveLinks.Contains(this))
                LiveLinks.Add(this);
            return true;
        }

        private bool HasCompleteDirectPath(Vector3 goal)
        {
            // Without an enabled agent that is on the navmesh, no direct path is assumed, which
            // lets the elevator task go ahead.
            if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
                return false;

            BlacksiteTraveller traveller = BlacksiteTraveller.Soldier(_soldier);
            return BlacksiteReachability.Walk(
                in traveller, _soldier.transform.position, goal, null).Reachable;
        }

        internal BlacksiteInteractionTickResult Tick(
            BlacksiteInteractionTask task,
            out Vector3 issuedDestination)
        {
            // Defaults to the current body, so every early return still hands the navigator a real
            // point; Vector3.zero is used only when there is no soldier.
            issuedDestination = _soldier != null ? _soldier.transform.position : Vector3.zero;
            if (_soldier == null || !(task?.Context is Link link))
            {
                // End needs a Link, so a task with no soldier or no Link context is failed
                // directly here.
                task?.TransitionTo(BlacksiteInteractionPhase.Failed);
                return BlacksiteInteractionTickResult.Failed;
            }

            BlacksiteResourceBroker broker = Broker;
            NativeMineshaftAdapter car = link.Car;
            Transform button = car.InsideButton;
            if (button == null)
                return End(task, link, "noCar", false, false);

            BlacksiteResourceKey key = BlacksiteResourceKey.Elevator(car.Key);
            bool inside = car.IsInside(_soldier.transform.position + InsideProbe);

            // Checked every frame and anchored on the CABIN, not on a boarding
            // position.
            if (inside || task.Phase == BlacksiteInteractionPhase.Perform)
            {
                CarryActorWithElevator(link, button.position);
                inside = car.IsInside(_soldier.transform.position + InsideProbe);
            }
            else
                link.LastInsidePosition = button.position;

            Vector3 body = _soldier.transform.position;
            issuedDestination = body;

            // A reserved member whose lane no longer names this owner as a holder has lost its
            // lease. The trip then ends as a miss, tagged stranded or stalled according to the
            // navigator. Otherwise the request is repeated each frame with the current time.
            if (broker != null && link.Reserved)
            {
                if (!broker.TryGetLane(in key, out BlacksiteResourceLane held) || !held.Holds(_coordinator.OwnerToken))
                    return End(
                        task,
                        link,
                        _soldier.Navigator.IsStranded ? "stranded" : "stalled",
                        false,
                        true);

                broker.Request(in key, _coordinator.OwnerToken, Time.time, RequestReason);
            }

            // Until the member is committed, an interruption, a lost goal or a goal that is now on
            // the same storey ends the trip. After commitment none of these is checked, so a
            // member already on board rides to the far floor.
            if (!Committed(link, inside))
            {
                if (_soldier.IsWorldInteractionInterrupted)
                    return End(task, link, "interrupted", false, broker != null);

                if (!_coordinator.HasDesiredDestination
                    || !BlacksiteResponsePolicy.OffStorey(body.y, _coordinator.DesiredDestination.y))
                {
                    return End(task, link, "goalChanged", false, false);
                }
            }

            bool source = link.SourceBottom;
            bool target = link.TargetBottom;

            // Arrival means boarded and either the car is parked open at the target floor, or the
            // body is out of the cabin and nearer the target floor. The Confirm transition runs
            // once and frees the slot for others. StepOff then runs on every frame that follows.
            if (link.Boarded && (car.ParkedOpenAt(target)
                                 || (!inside && car.IsBottom(body) == target)))
            {
                if (task.Phase != BlacksiteInteractionPhase.Confirm)
                {
                    task.TransitionTo(BlacksiteInteractionPhase.Confirm);
                    link.Slot = -1;
                    Event(link, "arrived");
                    _soldier.NoteTraversalMilestone("elevator:arrived");
                }

                return StepOff(task, link, body, inside, out issuedDestination);
            }

            // Re-read every frame.
            string declined = car.RefusalAt(link.Boarded ? target : source);
            if (declined != null)
                return End(task, link, "refused", false, true, cause: declined);

            // Where does this member stand in the arbitration, and how many are
            // there at all.
            ReadCrowd(link, out int taken, out bool alone, out bool arriving, out bool boarding);

            // && binds tighter than ||. So boarding continues while the member is not boarded and
            // is either outside, or inside at a car standing at the source but not yet on its
            // slot. In every other case the member is treated as on board.
            if (!link.Boarded && (!inside || car.StandsAt(source) && !OnSlot(link, body)))
                return TickBoarding(
                    task, link, body, inside, broker, in key,
                    taken, alone, arriving, boarding, out issuedDestination);

            // Departure is allowed only while the car is parked open at the source and no other
            // rider is arriving or boarding.
            return TickAboard(
                task, link, broker, in key,
                departs: car.ParkedOpenAt(source) && !arriving && !boarding);
        }

        private BlacksiteInteractionTickResult TickAboard(
            BlacksiteInteractionTask task,
            Link link,
            BlacksiteResourceBroker broker,
            in BlacksiteResourceKey key,
            bool departs)
        {
            // The first call marks the member boarded, enters Perform, logs the event and drops
            // any queue entry left from waiting. After that it only handles the departure press
            // and reports Running.
            NativeMineshaftAdapter car = link.Car;
            if (!link.Boarded)
            {
                link.Boarded = true;
                task.TransitionTo(BlacksiteInteractionPhase.Perform);
                Event(link, "boarded");
                _soldier.NoteTraversalMilestone("elevator:boarded");

                DropWaiter(link, broker, in key);
            }

            // Commands with queue: false declines while anyone occupies or waits on the lane, so
            // the press is put off rather than jumping the queue. A press that returns false ends
            // the trip as a refused miss, and the cause is read back from the adapter.
            if (departs && Commands(link, broker, in key, queue: false)
                         && !car.PressInside(link.TargetBottom))
                return End(task, link, "refused", false, true, cause: car.RefusalAt(link.TargetBottom));

            return BlacksiteInteractionTickResult.Running;
        }

        private BlacksiteInteractionTickResult TickBoarding(
            BlacksiteInteractionTask task,
            Link link,
            Vector3 body,
            bool inside,
            BlacksiteResourceBroker broker,
            in BlacksiteResourceKey key,
            int taken,
            bool alone,
            bool arriving,
            bool boarding,
            out Vector3 issuedDestination)
        {
            // Stages advance across frames: walk to the staging point, wait or call while the car
            // is not parked open at the source, claim a slot, walk to the landing, then step
            // across the threshold to the ride target. Only refusals end the trip; every other
            // stage returns Running.
            issuedDestination = body;
            NativeMineshaftAdapter car = link.Car;
            bool source = link.SourceBottom;

            // A member with no slot that stands outside walks to the staging point until
            // AtLinkStart holds.
            if (link.Slot < 0 && !inside && !AtLinkStart(task, body))
            {
                task.TransitionTo(BlacksiteInteractionPhase.Approach);
                return Walk(task.ApproachPosition, out issuedDestination);
            }

            // While the car is not parked open at the source, the slot is given up and the agent
            // handed back. Commands queues so the broker records the wait. The car is called only
            // once this member is reserved and nobody is arriving or boarding, and a refused call
            // ends the trip as a miss.
            if (!car.ParkedOpenAt(source))
            {
                // The hold belongs to the PARKED cab.
                link.Slot = -1;
                HandBack(link);

                if (Commands(link, broker, in key, queue: true) && !arriving && !boarding
                    && car.Call(source) == NativeMineshaftAdapter.CallOutcome.Refused)
                    return End(task, link, "refused", false, true, cause: car.RefusalAt(source));

                return Wait(task, link, body, inside, out issuedDestination);
            }

            if (link.Slot < 0)
            {
                // Never takes a slot while another rider is still arriving.
                if (arriving)
                    return Wait(task, link, body, inside, out issuedDestination);

                // A cart pusher rides alone at the centre point. It gets no slot when any slot is
                // already taken, and no member gets one while another rides alone. Otherwise the
                // member takes the lowest free slot below capacity.
                link.Alone = PushesCart(_soldier);
                link.Slot = alone || (link.Alone && taken != 0) ? -1 : FirstFree(taken, car.Capacity);
                if (link.Slot < 0)
                {
                    // Without a slot, a reservation already held is given back (cabinFull), so
                    // another member can use the car.
                    if (broker != null && link.Reserved)
                    {
                        broker.Release(in key, _coordinator.OwnerToken);
                        link.Reserved = false;
                        Event(link, "released", "cabinFull");
                    }
                    return Wait(task, link, body, inside, out issuedDestination);
                }

                // Once a slot is owned, a queue entry that is not a reservation is released.
                DropWaiter(link, broker, in key);
            }

            Vector3 landing = car.LandingOf(source);
            // With geometry, the landing point is clamped onto the landing at the source floor
            // height.
            if (car.HasGeometry)
                landing = car.Geometry.ClampToLanding(landing, car.FloorHeight(source));

            // Outside and not yet saved, the body must be within 0.65 m horizontally and less than
            // 1.2 m vertically of the landing before stepping in. For example, a body 0.8 m away
            // keeps walking.
            if (!inside && !link.AgentSaved && (HorizontalDistance(body, landing) > 0.65f || Mathf.Abs(body.y - landing.y) >= StepStoreyBand))
            {
                task.TransitionTo(BlacksiteInteractionPhase.Approach);
                return Walk(landing, out issuedDestination);
            }

            Vector3 target = RideTarget(link);
            // With geometry, the step target is derived from the body and the ride target, at the
            // ride target's height. Without geometry it is the ride target itself.
            Vector3 stepTarget = car.HasGeometry
                ? car.Geometry.BoardingTarget(body, target, target.y)
                : target;
            // More than 0.32 m between the step height and the source floor height ends the trip
            // as a cabinFloor miss. For example, a step at 10.40 against a floor at 10.00 is
            // refused. The log is written only when LinkGate passes this member, cause and token.
            if (CabinFloorDisagreesWithLanding(
                    stepTarget.y, car.FloorHeight(source), out float disagreement))
            {
                // Refused BEFORE committing, so nothing is rebased.
                if (BlacksiteDiagnostics.Enabled && LinkGate.ShouldReport(_soldier.MemberIndex, "boardRefused", "cabinFloor", out int folded))
                    BlacksiteDiagnostics.Log("Elevator", $"event=boardRefused, member={_soldier.MemberIndex}, "
                        + $"cause=cabin floor disagrees with the landing by {disagreement:0.00}m, "
                        + $"target={BlacksiteDiagnosticFormat.V(stepTarget)}, landing={car.FloorHeight(source):0.00}, "
                        + $"floor={Label(source)}");

                return End(task, link, "cabinFloor", false, true);
            }

            // Align marks the threshold step. HandStep saves the agent and walks the physical
            // threshold, and a refused step ends the trip as a stepRefused miss.
            task.TransitionTo(BlacksiteInteractionPhase.Align);
            issuedDestination = stepTarget;
            if (!HandStep(link, stepTarget))
                return End(
                    task,
                    link,
                    "stepRefused",
                    false,
                    true);
            return BlacksiteInteractionTickResult.Running;
        }

        private BlacksiteInteractionTickResult StepOff(
            BlacksiteInteractionTask task,
            Link link,
            Vector3 body,
            bool inside,
            out Vector3 issuedDestination)
        {
            // Once the probe is out of the cabin and a navmesh point lies within 0.30 m of the
            // body, the trip completes as arrived with no miss.
            issuedDestination = body;
            if (!inside && NavMesh.SamplePosition(
                    body, out _, ExitReach, NavMesh.AllAreas))
                return End(task, link, "arrived", true, false);

            // Otherwise the member keeps stepping toward the exit target each frame.
            Vector3 target = ExitTarget(link.Car, link.TargetBottom, body);
            issuedDestination = target;
            if (HandStep(link, target))
                return BlacksiteInteractionTickResult.Running;

            // A refused step with the probe already outside the cabin still completes the trip. If
            // the probe is still inside, the trip fails and records a miss.
            bool abandoned = !link.Car.IsInside(_soldier.transform.position + InsideProbe);
            return End(task, link, "stepRefused", abandoned, !abandoned);
        }

        private BlacksiteInteractionTickResult End(
            BlacksiteInteractionTask task,
            Link link,
            string reason,
            bool arrived,
            bool miss,
            string cause = null)
        {
            // Every trip passes through here once when it terminates. The agent is handed back and
            // the entry leaves the registry, the slot is cleared, and the lane is released for
            // this owner whether or not it was reserved. A miss stores the goal and a snapshot of
            // the car state. The phase is then set to Complete or Failed, and the failure reason
            // is set only on failure.
            HandBack(link);
            LiveLinks.Remove(this);
            link.Slot = -1;

            BlacksiteResourceBroker broker = Broker;
            if (broker != null)
            {
                BlacksiteResourceKey key = BlacksiteResourceKey.Elevator(link.Car.Key);
                broker.Release(in key, _coordinator.OwnerToken);
            }

            if (link.Reserved)
                Event(link, "released", reason, cause);
            link.Reserved = false;

            // Diagnostics-only, never read when logging is off.
            if (_soldier != null && BlacksiteDiagnostics.Enabled)
                LinkGate.ShouldReport(_soldier.MemberIndex, "queued", "none", out _);

            if (miss)
            {
                _missedGoal = task.FinalDestination;
                _hasMissedGoal = true;
                // The snapshot that TickMissedLink compares against.
                _missedCarState = CarState(CurrentCar());
            }

            task.FailureReason = arrived ? null : reason;
            task.TransitionTo(arrived ? BlacksiteInteractionPhase.Complete : BlacksiteInteractionPhase.Failed);
            return arrived ? BlacksiteInteractionTickResult.Complete : BlacksiteInteractionTickResult.Failed;
        }

        internal void TickMissedLink()
        {
            // A miss is lifted as soon as the car's packed state differs from the snapshot taken
            // at the miss, and the soldier is then asked for a new decision. For example, a car
            // that leaves after parking open changes the value from 5 to 8, so the retry is
            // allowed.
            if (!_hasMissedGoal || _soldier == null || CarState(CurrentCar()) == _missedCarState)
                return;

            _hasMissedGoal = false;
            _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
        }

        private static int CarState(NativeMineshaftAdapter car)
        {
            // Bit 1 is parked open at the top, 2 parked open at the bottom, 4 doors open and 8
            // still moving; -1 means no usable car. For example, a finished car parked open at the
            // bottom gives 2|4 = 6.
            return car == null || car.InsideButton == null
                ? -1
                : (car.ParkedOpenAt(false) ? 1 : 0) | (car.ParkedOpenAt(true) ? 2 : 0)
                  | (car.DoorsAreOpen ? 4 : 0) | (car.Finished ? 0 : 8);
        }

        internal void Interrupt(BlacksiteInteractionTask task, string reason)
        {
            // A task without a Link context is ignored.
            if (!(task?.Context is Link link))
                return;

            // A finished task already handed the member back when it terminated.
            // Ending it again could free a unit that has been leased to somebody else
            // since.
            if (task.IsTerminal)
                HandBack(link);
            else
                End(task, link, "interrupted", false, Broker != null, cause: reason);
        }

        private static bool AtLinkStart(BlacksiteInteractionTask task, Vector3 body)
        {
            // At the link start means within 2.4 m horizontally and less than 1.2 m vertically of
            // the staging point.
            return HorizontalDistance(body, task.ApproachPosition) <= BoardCommitDistance
                   && Mathf.Abs(body.y - task.ApproachPosition.y) < StepStoreyBand;
        }

        private static Vector3 ExitTarget(NativeMineshaftAdapter car, bool bottom, Vector3 body)
        {
            // Without geometry the exit is the landing itself. With geometry, a body whose depth
            // is below HalfDepth minus 0.45 m is sent to the doorway waypoint first, and any other
            // body goes straight to the landing.
            if (!car.HasGeometry)
                return car.LandingOf(bottom);

            BlacksiteElevatorGeometry geometry = car.Geometry;
            return geometry.DepthOf(body) < geometry.HalfDepth - DoorReach
                ? car.DoorwayWaypoint() : car.LandingOf(bottom);
        }

        /// <summary>Where this actor stands while the cabin moves.</summary>
        private static Vector3 RideTarget(Link link)
        {
            // An alone rider (a cart pusher) stands at the cabin centre; every other rider stands
            // on its numbered slot point.
            return link.Alone ? link.Car.RidePoint : link.Car.SlotPoint(link.Slot);
        }

        private bool OnSlot(Link link, Vector3 body)
        {
            // On the slot means within 0.10 m horizontally of the ride target. A cart pusher also
            // needs its cart to fit the cabin, which is tested with the adapter's cached Contains
            // delegate.
            return link.Slot >= 0
                   && HorizontalDistance(body, RideTarget(link)) <= RidePointReach
                   && (!PushesCart(_soldier)
                       || PayloadContract.ActiveCart.FitsNpcElevator(link.Car.Contains));
        }

        /// <summary>True while the payload contract has this member body-pushing a cart.</summary>
        private static bool PushesCart(BlacksiteSoldierAI soldier)
        {
            // With no active cart, nobody is pushing one.
            PayloadCartController cart = PayloadContract.ActiveCart;
            return cart != null && cart.IsPushedBy(soldier);
        }

        private static int FirstFree(int taken, int capacity)
        {
            // Scans the bitmask from bit 0. For example, taken = 0b0101 with capacity 4 skips slot
            // 0 and returns 1, and a full mask returns -1. Capacity is capped at 32, so the shift
            // stays within an int.
            for (int scan = 0; scan < capacity; scan++)
            {
                if ((taken & (1 << scan)) == 0)
                    return scan;
            }
            return -1;
        }

        private bool TryGetLiveLink(out Link link)
        {
            // Another member's link counts only while its task still carries a Link, the soldier
            // is alive, and its coordinator is still requesting that exact task. Finished or
            // replaced tasks are skipped this way.
            link = _task?.Context as Link;
            return link != null
                   && !_soldier.isEnemyDead
                   && _coordinator.IsRequesting(_task);
        }

        /// <summary>
        /// ONE pass over the registry for everything the slot and sequencing
        /// decisions need. The OR is not an approximation: every question is
        /// "is there at least one qualifying member", and OR is what "at least
        /// one" means.
        /// </summary>
        private void ReadCrowd(Link link, out int taken, out bool alone, out bool arriving, out bool boarding)
        {
            // taken gathers the slot bits held by other members on this car. alone is set when any
            // of them rides alone. arriving is set when one stands inside a car that is standing
            // at its target. boarding is set when one that has not boarded holds a slot while the
            // car is parked open at its source.
            taken = 0;
            alone = arriving = boarding = false;
            bool standsAtThreshold = false;
            NativeMineshaftAdapter car = link.Car;

            // Reverse order removes dead registrations without disturbing the
            // registration order, which is what decides slot priority.
            for (int scan = LiveLinks.Count - 1; scan >= 0; scan--)
            {
                BlacksiteElevatorInteraction other = LiveLinks[scan];
                // A registration whose soldier is gone is removed during the scan.
                if (other._soldier == null)
                {
                    LiveLinks.RemoveAt(scan);
                    continue;
                }
                if (ReferenceEquals(other, this) || !other.TryGetLiveLink(out Link otherLink))
                    continue;
                // Members riding a different car are left out.
                if (!ReferenceEquals(otherLink.Car, car))
                    continue;

                Vector3 otherBody = other._soldier.transform.position;
                if (otherLink.Slot >= 0)
                {
                    taken |= 1 << otherLink.Slot;
                    alone |= otherLink.Alone;
                }
                // Counted whether or not that member holds a slot.
                arriving |= car.StandsAt(otherLink.TargetBottom) && car.IsInside(otherBody + InsideProbe);

                // Only members still waiting at their own parked source floor can hold the
                // departure back.
                if (otherLink.Boarded || !car.ParkedOpenAt(otherLink.SourceBottom))
                    continue;

                if (otherLink.Slot >= 0)
                    boarding = true;
                else if (AtLinkStart(other._task, otherBody) && !PushesCart(other._soldier))
                    // Only a member that is ACTUALLY at the platform needs the
                    // station cleared.
                    standsAtThreshold = true;
            }

            // held is this member's own slot bit; for example, slot 2 gives 4. The final test
            // checks that a free slot is left even once this member's slot is counted.
            int held = link.Slot >= 0 ? 1 << link.Slot : 0;
            // A PARTIAL party must not hold back a member who needs the whole
            // platform. The hold then simply shrinks to whoever can fit alongside.
            boarding |= standsAtThreshold && !alone && (held == 0 || !link.Alone)
                        && FirstFree(taken | held, car.Capacity) >= 0;
        }

        private bool Commands(Link link, BlacksiteResourceBroker broker, in BlacksiteResourceKey key, bool queue)
        {
            // True once the member holds the car: it was already reserved, there is no broker
            // (reserved as noMission), or the broker admits the request.
            if (link.Reserved)
                return true;

            if (broker == null)
            {
                link.Reserved = true;
                Event(link, "reserved", "noMission");
                return true;
            }

            // Without queuing, the request is never made while anyone occupies or waits on the
            // lane.
            if (!queue && broker.TryGetLane(in key, out BlacksiteResourceLane held)
                && (held.Occupants > 0 || held.Waiting > 0))
            {
                return false;
            }

            BlacksiteBrokerVerdict verdict = broker.Request(in key, _coordinator.OwnerToken, Time.time, RequestReason);
            if (verdict.Admitted)
            {
                link.Reserved = true;
                Event(link, "reserved");
            }
            else if (!queue)
                broker.Release(in key, _coordinator.OwnerToken);
            else if (verdict.Outcome == BlacksiteWaitOutcome.Queued)
                ReportQueued(link, verdict.Place);

            return verdict.Admitted;
        }

        /// <summary>
        /// Only a rider keeps an entry held.
        /// </summary>
        private void DropWaiter(Link link, BlacksiteResourceBroker broker, in BlacksiteResourceKey key)
        {
            // A reserved member keeps its lease; an unreserved one releases its waiting entry.
            if (broker != null && !link.Reserved)
                broker.Release(in key, _coordinator.OwnerToken);
        }

        private BlacksiteInteractionTickResult Wait(
            BlacksiteInteractionTask task,
            Link link,
            Vector3 body,
            bool inside,
            out Vector3 issuedDestination)
        {
            // Queued phase. Inside the cabin, or with the agent saved, it only reports Running.
            task.TransitionTo(BlacksiteInteractionPhase.Queued);
            issuedDestination = body;

            // Inside the cab there is nowhere to walk: the cabin carries it.
            if (inside || link.AgentSaved)
                return BlacksiteInteractionTickResult.Running;

            // Outside, the idle sweep is armed and the member holds its spot by walking to its own
            // position.
            _soldier.ArmIdleSweep();

            return Walk(body, out issuedDestination);
        }

        private BlacksiteInteractionTickResult Walk(Vector3 target, out Vector3 issuedDestination)
        {
            issuedDestination = target;
            // The stopping distance is set to 0.45 m. The destination is sent again only when it
            // moves more than 5 cm (0.0025 = 0.05 squared), so small changes do not restart the
            // path.
            _soldier.OverrideWorldInteractionStoppingDistance(DoorReach);

            BlacksiteSoldierAI.BlacksiteNavigator nav = _soldier.Navigator;
            if (!nav.HasIssuedDestination
                || (nav.IssuedDestination - target).sqrMagnitude > ReissueSqrMetres)
            {
                _soldier.IssueRawAgentDestination(target);
            }

            return BlacksiteInteractionTickResult.Running;
        }

        private bool HandStep(Link link, Vector3 target)
        {
            // The agent is saved first, so the threshold walk moves the body under manual
            // movement.
            SaveAgentForRide(link);

            if (WalkCabinThreshold(link.Car, target, out BlacksiteStepFailure failure))
            {
                // After a successful step the navigator follows the carried body within 2.4 m.
                _soldier.Navigator.FollowCarriedBody(BoardCommitDistance);
                return true;
            }

            ReportStepRefused(in failure, target);

            // Nothing was moved, so the agent is handed back.
            HandBack(link);
            return false;
        }

        private void SaveAgentForRide(Link link)
        {
            // Runs once per ride (AgentSaved guards it), and only while the navigator's body
            // writer is the agent. Otherwise the refusal is logged at most once every 3 s per
            // network object.
            if (link.AgentSaved || _agent == null || !_agent.enabled)
                return;

            BlacksiteBodyWriter writer = _soldier.Navigator.BodyWriter;
            if (writer != BlacksiteBodyWriter.Agent)
            {
                if (BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.LogRateLimited(
                        $"elevatorRideRefused.{_soldier.NetworkObjectId}",
                        3f,
                        "Elevator",
                        $"event=rideSaveRefused, member={_soldier.MemberIndex}, writer={writer}");
                return;
            }

            link.AgentSaved = true;
            // Records how BeginManualMovement reports position updates, so HandBack can restore
            // the agent the same way.
            link.AgentUpdatePosition = _soldier.Navigator.BeginManualMovement();
        }

        private void CarryActorWithElevator(Link link, Vector3 insidePosition)
        {
            SaveAgentForRide(link);

            // The delta is the cabin point's motion since the last frame. It is applied only when
            // it is nonzero and under 10 m (100 squared). For example, a cabin that drops 0.2 m
            // moves both the pushed cart and the body by (0, -0.2, 0). Larger jumps are skipped,
            // but the reference point is still updated.
            Vector3 delta = insidePosition - link.LastInsidePosition;
            if (delta.sqrMagnitude > 0f && delta.sqrMagnitude < 100f)
            {
                PayloadCartController cart = PayloadContract.ActiveCart;
                if (cart != null && cart.IsPushedBy(_soldier))
                    cart.CarryNpcWithElevator(delta);

                _soldier.Navigator.CarryWithPlatform(delta, CarriedAgentBindRadius);
            }

            link.LastInsidePosition = insidePosition;
            // The position is sent to clients on every call, even when nothing moved.
            _soldier.SyncPositionToClients();
        }

        private void HandBack(Link link)
        {
            // Does nothing unless the agent was saved and is still enabled.
            if (!link.AgentSaved || _agent == null || !_agent.enabled)
                return;

            bool updatePosition = link.AgentUpdatePosition;
            // First tries to restore the agent at its current position within 0.30 m. If that
            // fails, it restores on the landing of the floor where the car is parked open, the
            // target taking precedence. With no landing it releases manual movement in place.
            // AgentSaved is cleared whichever path ran.
            if (!_soldier.Navigator.TryRestoreAtCurrentPosition(ExitReach, float.PositiveInfinity, updatePosition, true))
            {
                Vector3 from = _soldier.transform.position;
                NativeMineshaftAdapter car = link.Car;
                bool atTarget = car.ParkedOpenAt(link.TargetBottom);
                bool landed = (atTarget || car.ParkedOpenAt(link.SourceBottom))
                              && _soldier.Navigator.TryRestoreOnLanding(
                                  car.LandingOf(atTarget ? link.TargetBottom : link.SourceBottom), updatePosition);
                if (!landed)
                    _soldier.Navigator.ReleaseManualMovementInPlace(updatePosition);

                if (BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.Log("Elevator",
                        $"event=handBack, member={_soldier.MemberIndex}, from={BlacksiteDiagnosticFormat.V(from)}, "
                        + "landing=" + (landed ? BlacksiteDiagnosticFormat.V(_soldier.transform.position) : "none") + ", "
                        + $"moved={Vector3.Distance(from, _soldier.transform.position):0.00}, doors={car.DoorsAreOpen}");
            }

            link.AgentSaved = false;
        }

        private bool WalkCabinThreshold(
            NativeMineshaftAdapter car, Vector3 target, out BlacksiteStepFailure failure)
        {
            // The car's colliders are scoped out of the step only while the doors are open and
            // bounds exist. Finally clears the scope even if the step throws.
            bool scoped = car.TryGetCarIgnore(out MineshaftElevatorController controller, out Bounds cabin)
                          && car.DoorsAreOpen;
            if (scoped)
                BeginCarStep(controller, cabin);
            try
            {
                return _soldier.Navigator.WalkPhysicalThreshold(
                    target, MemberStepIgnore, out failure);
            }
            finally
            {
                if (scoped)
                    EndCarStep();
            }
        }

        private System.Predicate<Collider> MemberStepIgnore
        {
            get
            {
                // Built once per interaction. It ignores squad bodies, the scoped car colliders
                // and the cart this soldier pushes.
                return _memberStepIgnore ?? (_memberStepIgnore = c =>
                    CarStepIgnore(c)
                    || BlacksitePhysicalStep.IsCartPushedBy(c, _soldier));
            }
        }

        private static void BeginCarStep(MineshaftElevatorController car, Bounds cabin)
        {
            // Bounds.Expand grows the total size, so 0.64 m adds 0.32 m on each side of the cabin.
            // The scope lives in static fields and covers a single step at a time.
            _scopedCar = car;
            _scopedCabin = cabin;
            _scopedCabin.Expand(0.64f);
        }

        private static void EndCarStep()
        {
            _scopedCar = null;
        }

        private static bool IgnoreCarStep(Collider c)
        {
            return BlacksitePhysicalStep.IsSquadBody(c) || IsScopedCarCollider(c);
        }

        private static bool IsScopedCarCollider(Collider c)
        {
            // Ignored only when the collider sits under the same controller and overlaps the grown
            // cabin bounds.
            if (_scopedCar == null || c == null)
                return false;
            if (c.GetComponentInParent<MineshaftElevatorController>() != _scopedCar)
                return false;
            // Only the car's colliders inside the scoped cabin.
            return _scopedCabin.Intersects(c.bounds);
        }

        internal static bool CabinFloorDisagreesWithLanding(float targetY, float landingY, out float metres)
        {
            // For example, 10.40 against 10.00 gives 0.40, which exceeds 0.32, so the floors
            // disagree; a gap of exactly 0.32 passes.
            metres = Mathf.Abs(targetY - landingY);
            return metres > 0.32f;
        }

        internal static bool TryGetCrossingLanding(
            BlacksiteSoldierAI anchor,
            Vector3 member,
            out Vector3 landing)
        {
            // Finds where a member following an anchor should cross to. A dead, missing or outdoor
            // anchor gives false.
            landing = default;
            if (anchor == null || anchor.isEnemyDead || anchor.isOutside)
                return false;

            Vector3 anchorPosition = anchor.transform.position;
            for (int scan = 0; scan < LiveLinks.Count; scan++)
            {
                BlacksiteElevatorInteraction other = LiveLinks[scan];
                if (!ReferenceEquals(other._soldier, anchor) || !other.TryGetLiveLink(out Link link))
                    continue;

                // The first registry entry for the anchor decides. When the member is on the other
                // storey from the target, the anchor must be at its link start or committed.
                // Otherwise the target landing is returned.
                bool crossing = link.TargetBottom != link.Car.IsBottom(member);
                if (crossing && !AtLinkStart(other._task, anchorPosition)
                    && !Committed(link, link.Car.IsInside(
                        anchorPosition + InsideProbe)))
                    return false;

                landing = link.Car.LandingOf(link.TargetBottom);
                return true;
            }

            // With no live link for the anchor, the anchor's own floor landing is returned. This
            // happens only when the two are off-storey and nearest different floors.
            NativeMineshaftAdapter car = CurrentCar();
            if (car == null || !BlacksiteResponsePolicy.OffStorey(member.y, anchorPosition.y)
                || car.IsBottom(anchorPosition) == car.IsBottom(member))
                return false;

            landing = car.LandingOf(car.IsBottom(anchorPosition));
            return true;
        }

        /// <summary>
        /// The cabin's two landings, or false before any car exists.
        /// </summary>
        internal static bool TryGetNativeLandings(out Vector3 top, out Vector3 bottom)
        {
            // The outputs stay default when there is no car.
            top = bottom = default;
            NativeMineshaftAdapter car = CurrentCar();
            if (car == null)
                return false;

            top = car.LandingOf(false);
            bottom = car.LandingOf(true);
            return true;
        }

        private static NativeMineshaftAdapter CurrentCar()
        {
            // The adapter is rebuilt only when the controller changes, so its caches (geometry,
            // floor height, command stamp, GeometryLogged) carry over between calls for the same
            // car.
            MineshaftElevatorController controller = RoundManager.Instance != null
                ? RoundManager.Instance.currentMineshaftElevator
                : null;
            if (controller == null || controller.elevatorTopPoint == null || controller.elevatorBottomPoint == null)
                return null;

            if (_car == null || !ReferenceEquals(_car.Controller, controller))
                _car = new NativeMineshaftAdapter(controller);

            return _car;
        }

        internal static bool OwnsOffMeshLink(OffMeshLinkData link, UnityEngine.Object navMeshOwner)
        {
            // An invalid link never belongs to the elevator. A link is the elevator's when its
            // component is on area 25, or when the component, its start or end transform, or the
            // navmesh owner sits under an elevator part.
            if (!link.valid)
                return false;

            OffMeshLink component = link.offMeshLink;
            if (component != null && (component.area == NonSmartAgentLinkArea
                || IsElevatorPart(component.transform)
                || IsElevatorPart(component.startTransform)
                || IsElevatorPart(component.endTransform)))
                return true;

            if (navMeshOwner is Component owner && IsElevatorPart(owner.transform))
                return true;

            MineshaftElevatorController lift = RoundManager.Instance != null
                ? RoundManager.Instance.currentMineshaftElevator
                : null;
            if (lift == null || lift.elevatorBounds == null)
                return false;

            // As a last test, the link's start or end falls inside the elevator bounds grown 0.32
            // m up and down.
            Bounds column = lift.elevatorBounds.bounds;
            column.Expand(new Vector3(0f, 0.64f, 0f));
            return column.Contains(link.startPos) || column.Contains(link.endPos);
        }

        /// <summary>
        /// Every answer is CACHED per concrete TYPE, and the false one too.
        /// </summary>
        private static readonly Dictionary<Type, bool> ElevatorComponentTypes
            = new Dictionary<Type, bool>();
        /// <summary>
        /// A shared scratch list that avoids allocating on each lookup; it is cleared on both
        /// exits.
        /// </summary>
        private static readonly List<MonoBehaviour> ElevatorPartScratch
            = new List<MonoBehaviour>();

        private static bool IsElevatorPart(Transform part)
        {
            // Walks up from the part through each parent. It is true on a
            // MineshaftElevatorController, or on any MonoBehaviour whose type implements the named
            // interface.
            for (Transform current = part; current != null; current = current.parent)
            {
                if (current.GetComponent<MineshaftElevatorController>() != null)
                    return true;

                current.GetComponents(ElevatorPartScratch);
                for (int scan = 0; scan < ElevatorPartScratch.Count; scan++)
                {
                    MonoBehaviour candidate = ElevatorPartScratch[scan];
                    if (candidate == null)
                        continue;

                    Type type = candidate.GetType();
                    // The answer for each concrete type is worked out once and then read from the
                    // dictionary.
                    if (!ElevatorComponentTypes.TryGetValue(type, out bool declared))
                        ElevatorComponentTypes[type] = declared = ImplementsElevatorInterface(type);
                    if (declared)
                    {
                        ElevatorPartScratch.Clear();
                        return true;
                    }
                }
            }
            ElevatorPartScratch.Clear();
            return false;
        }

        /// <summary>
        /// Runs on FIRST contact with a type only, never per frame.
        /// </summary>
        private static bool ImplementsElevatorInterface(Type type)
        {
            // Compares interface full names with ordinal matching.
            foreach (Type candidate in type.GetInterfaces())
            {
                if (string.Equals(candidate.FullName, ElevatorInterfaceTypeName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private void Event(
            Link link,
            string name,
            string reason = null,
            string cause = null)
        {
            // Writes nothing when diagnostics are off.
            if (!BlacksiteDiagnostics.Enabled)
                return;

            BlacksiteDiagnostics.Log("Elevator",
                $"event={name} member={_soldier.MemberIndex} " + $"car={BlacksiteResourceKey.Elevator(link.Car.Key).Id} " + $"from={Label(link.SourceBottom)} to={Label(link.TargetBottom)}" + (reason != null ? $", reason={reason}" : string.Empty) + (cause != null ? $", cause={cause}" : string.Empty));
        }

        private void ReportQueued(Link link, int place)
        {
            if (!BlacksiteDiagnostics.Enabled)
                return;

            // Places 0 to 7 map to their own tokens and deeper places fold into "deep", so only a
            // change between these keys is reported.
            string token = place >= 0 && place < PlaceTokens.Length ? PlaceTokens[place] : "deep";
            if (!LinkGate.ShouldReport(_soldier.MemberIndex, "queued", token, out int folded))
                return;

            BlacksiteDiagnostics.Log("Elevator",
                $"event=queued member={_soldier.MemberIndex} " + $"car={BlacksiteResourceKey.Elevator(link.Car.Key).Id} " + $"from={Label(link.SourceBottom)} to={Label(link.TargetBottom)}, place={place}");
        }

        /// <summary>
        /// Preallocated so the place token is not built as a new string on each call.
        /// </summary>
        private static readonly string[] PlaceTokens = { "0", "1", "2", "3", "4", "5", "6", "7" };

        /// <summary>Change detected per member and cause, not per report.</summary>
        private static readonly BlacksiteChangeGate LinkGate = new BlacksiteChangeGate();

        /// <summary>
        /// A refused step carries the COLLIDER that stopped the member. Change-gated
        /// on the blocker, not on positions.
        /// </summary>
        private void ReportStepRefused(in BlacksiteStepFailure failure, Vector3 target)
        {
            if (!BlacksiteDiagnostics.Enabled)
                return;

            // A step with no blocker collider is keyed as "none".
            string token = failure.Blocker != null ? failure.Blocker.name : "none";
            if (!LinkGate.ShouldReport(_soldier.MemberIndex, "stepRefused", token, out int folded))
                return;

            BlacksiteDiagnostics.Log("Elevator",
                $"event=stepRefused, member={_soldier.MemberIndex}, " + $"stepReason={failure.Describe()}, " + BlacksiteDiagnosticFormat.Blocker(failure.Blocker) +
                $", from={BlacksiteDiagnosticFormat.V(_soldier.transform.position)}, " + $"to={BlacksiteDiagnosticFormat.V(target)}, folded={folded}");
        }

        /// <summary>
        /// A miss names the CLASS of the refusal, not its full sentence.
        /// </summary>
        private void ReportTripRefused(Vector3 goal, string reason)
        {
            if (!BlacksiteDiagnostics.Enabled)
                return;

            // The cause is the text before the first colon; for example, "missedGoal: ..." gives
            // "missedGoal". A reason without a colon, or one starting with it, is used whole.
            int sentence = reason.IndexOf(':');
            string cause = sentence > 0 ? reason.Substring(0, sentence) : reason;
            // Quantized so a drifting goal does not count as a new refusal.
            const float GoalQuantization = 1.45f;
            // Each axis is divided by 1.45 and rounded. For example, x = 2.0 gives 1 and x = 2.5
            // gives 2, so only moves across a cell change the key.
            if (!LinkGate.ShouldReport(_soldier.MemberIndex, "tripRefused",
                    cause + "|" + Mathf.RoundToInt(goal.x / GoalQuantization)
                    + "|" + Mathf.RoundToInt(goal.y / GoalQuantization)
                    + "|" + Mathf.RoundToInt(goal.z / GoalQuantization), out int folded))
                return;

            BlacksiteDiagnostics.Log("Elevator",
                $"event=tripRefused, member={_soldier.MemberIndex}, "
                + $"goal={BlacksiteDiagnosticFormat.V(goal)}, "
                + $"cause={cause}, reason={reason}, folded={folded}");
        }

        private static void LogGeometry(NativeMineshaftAdapter car)
        {
            // Skipped when diagnostics are off, and in that case the car is not marked as logged
            // either.
            if (car.GeometryLogged || !BlacksiteDiagnostics.Enabled)
                return;

            // Once per car.
            car.GeometryLogged = true;

            BlacksiteElevatorGeometry geometry = car.Geometry;
            Transform insidePoint = car.InsideButton;
            float floorY = car.CabinFloorY(out string source);
            BlacksiteDiagnostics.Log("Elevator",
                $"event=geometry, cabinBounds={(car.Controller.elevatorBounds != null ? BlacksiteDiagnosticFormat.B(car.Controller.elevatorBounds.bounds) : "none")}, " + $"inside={(insidePoint != null ? BlacksiteDiagnosticFormat.V(insidePoint.position) : "none")}, " + $"doorNormal={(geometry.HasValue ? BlacksiteDiagnosticFormat.V(geometry.DoorNormal) : "none")}, " + $"landingTop={BlacksiteDiagnosticFormat.V(car.LandingOf(false))}, " + $"landingBottom={BlacksiteDiagnosticFormat.V(car.LandingOf(true))}, " + $"stagingTop={BlacksiteDiagnosticFormat.V(car.StagingOf(false))}, " + $"stagingBottom={BlacksiteDiagnosticFormat.V(car.StagingOf(true))}, " + $"ridePoint={BlacksiteDiagnosticFormat.V(car.RidePoint)}, cabinFloorY={floorY:0.00}, " + $"cabinHeight={(geometry.HasValue ? geometry.CabinHeight.ToString("0.00") : "none")}, " + $"floorSource={source}, " + $"boundsRejected={(geometry.HasValue && !geometry.BoundsAreCabinShaped ? "shaft" : "none")}");
        }

        private static void LogAdapterFailure(string missing)
        {
            // The key includes the exception message, so different messages each log once; a null
            // key becomes "<unknown>".
            if (LoggedAdapterFailures.Add(missing ?? "<unknown>"))
            {
                // Warning in every build: a declining adapter takes its whole
                // feature down. Once per missing member, never per frame.
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Blacksite] Elevator adapter disabled for one integration: missing " + missing + ".");
            }
        }

        private static string Label(bool bottom)
        {
            return bottom ? "bottom" : "top";
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            // Ignores y. For example, (0,5,0) to (3,0,4) gives 5.
            float x = a.x - b.x;
            float z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        internal static bool InCarColumn(Vector3 point)
        {
            return TryGetCarColumn(out Bounds column) && column.Contains(point);
        }

        internal static bool TryGetCarColumn(out Bounds column)
        {
            // The bounds get the same 0.32 m vertical growth as OwnsOffMeshLink, and the outputs
            // stay default when there is no controller or bounds.
            column = default;
            MineshaftElevatorController controller = RoundManager.Instance != null ? RoundManager.Instance.currentMineshaftElevator : null;
            if (controller == null || controller.elevatorBounds == null)
                return false;

            column = controller.elevatorBounds.bounds;
            column.Expand(new Vector3(0f, 0.64f, 0f));
            return true;
        }

        /// <summary>Both native landings and the controller identifying the car.</summary>
        internal static bool TryGetCar(out Vector3 top, out Vector3 bottom, out object car)
        {
            // The controller itself is returned as the identity of the car.
            top = bottom = default;
            car = null;
            NativeMineshaftAdapter adapter = CurrentCar();
            if (adapter == null)
                return false;

            top = adapter.LandingOf(false);
            bottom = adapter.LandingOf(true);
            car = adapter.Controller;
            return true;
        }

        /// <summary>
        /// Lifts a body position into the band the native inside point's y sits in.
        /// </summary>
        private static readonly Vector3 InsideProbe = Vector3.up * 0.6f;

        /// <summary>
        /// One registry shared by all members. An entry is added on task creation and removed by
        /// End, or during ReadCrowd when its soldier is gone.
        /// </summary>
        private static readonly List<BlacksiteElevatorInteraction> LiveLinks = new List<BlacksiteElevatorInteraction>();
        private static readonly HashSet<string> LoggedAdapterFailures =
            new HashSet<string>();

        /// <summary>
        /// Cached delegate, so the step filter does not allocate a new one on each call.
        /// </summary>
        private static readonly Predicate<Collider> CarStepIgnore = IgnoreCarStep;

        private const int NonSmartAgentLinkArea = 25;
        /// <summary>
        /// Also used as the radius within which a carried body stays bound to the platform.
        /// </summary>
        private const float BoardCommitDistance = 2.4f;
        private const float CarriedAgentBindRadius = BoardCommitDistance;
        private const float RidePointReach = 0.10f;
        private const float StepStoreyBand = 1.2f;
        private const float DoorReach = 0.45f;
        private const float ExitReach = 0.30f;
        /// <summary>
        /// 5 cm squared. Also the threshold for rebuilding geometry when the cabin bounds move.
        /// </summary>
        private const float ReissueSqrMetres = 0.0025f;
        private const string RequestReason = "elevator";

        /// <summary>
        /// The type resolved by NAME rather than by reference: the declaration is
        /// an interface in a library this assembly is not built against.
        /// </summary>
        private const string ElevatorInterfaceTypeName = "PathfindingLib.API.SmartPathfinding.IElevator";
        private static NativeMineshaftAdapter _car;

        internal const float VanillaCallCooldownCap = 4f;

        private readonly BlacksiteInteractionCoordinator _coordinator;
        private readonly BlacksiteSoldierAI _soldier;
        private readonly NavMeshAgent _agent;
        /// <summary>
        /// The most recent task created by this member; other members read it through
        /// TryGetLiveLink.
        /// </summary>
        private BlacksiteInteractionTask _task;
        private static MineshaftElevatorController _scopedCar;
        private static Bounds _scopedCabin;
        private Predicate<Collider> _memberStepIgnore;
        /// <summary>
        /// The miss state: goal, flag and car snapshot together. They are set by End and cleared by
        /// goal distance or by a change in car state.
        /// </summary>
        private Vector3 _missedGoal;
        private bool _hasMissedGoal;
        private int _missedCarState;
        internal BlacksiteElevatorInteraction(
            BlacksiteInteractionCoordinator coordinator,
            BlacksiteSoldierAI soldier,
            NavMeshAgent agent)
        {
            // All three references are read-only and shared with the coordinator that owns this
            // member.
            _coordinator = coordinator;
            _soldier = soldier;
            _agent = agent;
        }

        /// <summary>Built per use, like every other broker read: sessions die between rounds.</summary>
        private BlacksiteResourceBroker Broker
        {
            get
            {
                // Non-null only on the server with an active mission. Without it, Commands
                // reserves the car with no arbitration.
                return _soldier != null && _soldier.TryGetMission(out var controller, true) && controller.IsServer
                    ? controller.Blackboard.Broker
                    : null;
            }
        }

        /// <summary>True when no server-side mission broker is available.</summary>
        internal bool HasNoMission { get { return Broker == null; } }

        /// <summary>The game's own mineshaft elevator, read and driven on the server.</summary>
        private sealed class NativeMineshaftAdapter
        {
            /// <summary>
            /// Coming also covers a car that is moving or already at the floor asked for.
            /// </summary>
            internal enum CallOutcome
            {
                Coming,
                Refused
            }

            internal readonly MineshaftElevatorController Controller;
            /// <summary>
            /// Bound once to IsInside, so cart fitting can test points without a new delegate.
            /// </summary>
            internal readonly Func<Vector3, bool> Contains;
            internal bool GeometryLogged;

            /// <summary>
            /// Geometry cache keyed by a seed built from the cabin bounds.
            /// </summary>
            private BlacksiteElevatorGeometry _geometry;
            private Vector3 _geometrySeed;
            private bool _geometryBuilt;
            private float _cabinFloorY;
            /// <summary>
            /// Stamp of the last command: the packed state, the native finish timer and the time it
            /// was issued.
            /// </summary>
            private float _commandTimer;
            private float _commandAt;
            private string _refusal;
            private string _cabinFloorSource = "none";
            private float _cabinFloorSeed = float.NaN;
            private int _cabinFloorFrame = -1;
            private int _commandState = -1;

            internal NativeMineshaftAdapter(MineshaftElevatorController controller)
            {
                Controller = controller;
                Contains = IsInside;
            }

            /// <summary>
            /// The controller object itself keys the broker lane.
            /// </summary>
            internal object Key { get { return Controller; } }

            internal Transform InsideButton
            {
                get { return Controller != null ? Controller.elevatorInsidePoint : null; }
            }

            internal bool Finished
            {
                get { return Controller != null && Controller.elevatorFinishedMoving; }
            }

            internal bool DoorsAreOpen
            {
                // Doors count as open only after the car has finished moving.
                get { return Finished && Controller.elevatorDoorOpen; }
            }

            internal bool HeadsFor(bool bottom)
            {
                // A car moving down heads for the bottom, so the last direction also names the
                // floor it last went to.
                return Controller != null && Controller.elevatorMovingDown == bottom;
            }

            internal bool StandsAt(bool bottom)
            {
                // Finished and last headed for that floor, meaning the car stands there.
                return Finished && HeadsFor(bottom);
            }

            internal bool ParkedOpenAt(bool bottom)
            {
                // Also needs the inside point to be nearer the floor asked for.
                return DoorsAreOpen
                       && Controller.elevatorInsidePoint != null
                       && IsBottom(Controller.elevatorInsidePoint.position) == bottom;
            }

            private int CommandState
            {
                get
                {
                    // Bit 1 is finished, 2 moving down, 4 called.
                    return (Finished ? 1 : 0)
                           | (Controller.elevatorMovingDown ? 2 : 0)
                           | (Controller.elevatorCalled ? 4 : 0);
                }
            }

            private void Stamp()
            {
                _commandState = CommandState;
                _commandTimer = Controller.elevatorFinishTimer;
                _commandAt = Time.time;
            }

            /// <summary>
            /// True while the last command still stands and the car has not yet left
            /// the far floor; a command left unanswered too long turns into a refusal.
            /// </summary>
            private bool Commanded(bool floor)
            {
                // The stamp holds only while the state bits and finish timer match those at Stamp.
                // Any change clears both the stamp and the refusal.
                if (_commandState != CommandState || _commandTimer != Controller.elevatorFinishTimer)
                {
                    _commandState = -1;
                    _refusal = null;
                    return false;
                }

                // A command counts as pending only while the car still stands at the opposite
                // floor.
                if (!StandsAt(!floor))
                    return false;

                // After more than 4 s plus one frame unanswered, it turns into a refusal. For
                // example, a stamp at t = 10 is refused at t = 14.1 with a frame of 0.016.
                if (_refusal == null && Time.time - _commandAt > 4f + Time.deltaTime)
                    _refusal = "callNotAnswered";
                return true;
            }

            internal CallOutcome Call(bool bottom)
            {
                // A car that is moving or already at this floor needs no call.
                if (!StandsAt(!bottom))
                    return CallOutcome.Coming;

                // The call is issued once per stamp. An exception is logged rather than thrown,
                // and a call that leaves the car uncalled while it still stands at the far floor
                // is recorded as callIgnored.
                if (!Commanded(bottom))
                {
                    try
                    {
                        Controller.CallElevatorOnServer(bottom);
                    }
                    catch (Exception exception)
                    {
                        LogAdapterFailure("native mineshaft call (" + exception.Message + ")");
                    }

                    Stamp();
                    _refusal = Controller.elevatorCalled || !StandsAt(!bottom) ? null : "callIgnored";
                }

                return _refusal != null ? CallOutcome.Refused : CallOutcome.Coming;
            }

            internal bool PressInside(bool target)
            {
                // True when the car is moving or already at the target.
                if (!StandsAt(!target))
                    return true;

                // Presses once per stamp. If the car has already left, the press succeeds without
                // a stamp; if it still stands, pressIgnored is recorded until the state changes.
                if (!Commanded(target))
                {
                    try
                    {
                        Controller.PressElevatorButtonOnServer(true);
                    }
                    catch (Exception exception)
                    {
                        LogAdapterFailure("native mineshaft press (" + exception.Message + ")");
                    }

                    if (!StandsAt(!target))
                        return true;

                    Stamp();
                    _refusal = "pressIgnored";
                }

                return _refusal == null;
            }

            internal string RefusalAt(bool floor)
            {
                // Reports a refusal only while the command it belongs to still stands.
                return Commanded(floor) ? _refusal : null;
            }

            internal bool IsBottom(Vector3 position)
            {
                // The nearer floor point by height wins, and a tie counts as top.
                return Mathf.Abs(position.y - Controller.elevatorBottomPoint.position.y)
                       < Mathf.Abs(position.y - Controller.elevatorTopPoint.position.y);
            }

            internal float FloorHeight(bool bottom)
            {
                Transform point = bottom ? Controller.elevatorBottomPoint : Controller.elevatorTopPoint;
                return point.position.y;
            }

            internal Vector3 CallPosition(bool bottom)
            {
                // The bottom uses its door point when there is one. A missing point gives
                // Vector3.zero.
                Transform point = bottom
                    ? (Controller.elevatorBottomPointDoor != null ? Controller.elevatorBottomPointDoor : Controller.elevatorBottomPoint)
                    : Controller.elevatorTopPoint;
                return point != null ? point.position : Vector3.zero;
            }

            internal bool HasGeometry { get { return EnsureGeometry().HasValue; } }

            internal BlacksiteElevatorGeometry Geometry { get { return EnsureGeometry(); } }

            /// <summary>Rebuilt only when the cabin bounds moved or changed size.</summary>
            private BlacksiteElevatorGeometry EnsureGeometry()
            {
                // The seed packs the centre's x and z with the sum of the x and z sizes. A move or
                // resize under 5 cm reuses the cached geometry.
                if (Controller == null || Controller.elevatorBounds == null)
                    return default;

                Bounds bounds = Controller.elevatorBounds.bounds;
                Vector3 seed = new Vector3(bounds.center.x, bounds.size.x + bounds.size.z, bounds.center.z);
                if (_geometryBuilt && (seed - _geometrySeed).sqrMagnitude < ReissueSqrMetres)
                    return _geometry;

                Transform frame = Controller.elevatorBounds.transform;
                Transform door = Controller.elevatorBottomPointDoor != null
                    ? Controller.elevatorBottomPointDoor
                    : Controller.elevatorBottomPoint;
                // A missing frame or door returns default without caching, so the next call tries
                // again.
                if (frame == null || door == null)
                    return default;

                _geometry = BlacksiteElevatorGeometry.Build(bounds, frame.right, frame.forward, door.position);
                _geometrySeed = seed;
                _geometryBuilt = true;
                return _geometry;
            }

            internal Vector3 LandingOf(bool bottom)
            {
                // Without geometry the landing is the call position. With it, the point is sampled
                // onto the navmesh within 2 m.
                BlacksiteElevatorGeometry geometry = EnsureGeometry();
                if (!geometry.HasValue)
                    return CallPosition(bottom);

                return Sample(geometry.LandingPosition(FloorHeight(bottom)));
            }

            internal Vector3 StagingOf(bool bottom)
            {
                // The staging point is sampled onto the navmesh, then clamped back onto the
                // landing at that floor's height.
                BlacksiteElevatorGeometry geometry = EnsureGeometry();
                if (!geometry.HasValue)
                    return CallPosition(bottom);

                float floor = FloorHeight(bottom);
                return geometry.ClampToLanding(Sample(geometry.StagingPosition(floor)), floor);
            }

            internal Vector3 RidePoint
            {
                get
                {
                    // The cabin centre's x and z, at the snapped floor height.
                    float floor = CabinFloorY(out _);
                    BlacksiteElevatorGeometry geometry = EnsureGeometry();
                    Vector3 centre = geometry.HasValue ? geometry.Center : Controller.elevatorInsidePoint.position;
                    return new Vector3(centre.x, floor, centre.z);
                }
            }

            internal int Capacity
            {
                // Capped at 32 so the slot bitmask fits an int; without geometry the cabin holds
                // one rider.
                get { return HasGeometry ? Mathf.Min(Geometry.Capacity, 32) : 1; }
            }

            internal Vector3 SlotPoint(int slot)
            {
                BlacksiteElevatorGeometry geometry = EnsureGeometry();
                // Without geometry every slot falls back to the centre ride point.
                if (!geometry.HasValue)
                    return RidePoint;

                return geometry.RideSlot(slot, CabinFloorY(out _));
            }

            internal Vector3 DoorwayWaypoint()
            {
                // Without geometry the inside point is used; with it, the waypoint is snapped to
                // the floor collider.
                BlacksiteElevatorGeometry geometry = EnsureGeometry();
                if (!geometry.HasValue)
                    return Controller.elevatorInsidePoint.position;

                return SnapToCabinFloor(geometry.DoorwayWaypoint(CabinFloorY(out _)));
            }

            internal bool TryGetCarIgnore(out MineshaftElevatorController car, out Bounds cabin)
            {
                // Returns the controller even when there are no bounds, but in that case the
                // result is false.
                car = Controller;
                bool hasBounds = Controller != null && Controller.elevatorBounds != null;
                cabin = hasBounds ? Controller.elevatorBounds.bounds : default;
                return hasBounds;
            }

            internal bool IsInside(Vector3 position)
            {
                if (Controller == null)
                    return false;

                // With bounds, a point must lie inside them and between the floor minus 0.10 m and
                // the floor plus 1.96 m. For example, a floor at 3.0 accepts heights from 2.9 to
                // 4.96.
                if (Controller.elevatorBounds != null)
                {
                    if (!Controller.elevatorBounds.bounds.Contains(position))
                        return false;

                    float floor = CabinFloorY(out _);
                    return position.y >= floor - RidePointReach && position.y <= floor + 1.96f;
                }

                // Without bounds, a point must be within 2 m vertically and 1.25 m horizontally of
                // the inside point.
                return Controller.elevatorInsidePoint != null
                       && Mathf.Abs(position.y - Controller.elevatorInsidePoint.position.y) < 2f
                       && HorizontalDistance(position, Controller.elevatorInsidePoint.position) <= 1.25f;
            }

            /// <summary>The cabin floor height, snapped to the floor collider once per frame.</summary>
            internal float CabinFloorY(out string source)
            {
                BlacksiteElevatorGeometry geometry = EnsureGeometry();
                float seed;
                // The seed comes from the inside point, or from the geometry floor when there is
                // none.
                if (Controller != null && Controller.elevatorInsidePoint != null)
                {
                    seed = Controller.elevatorInsidePoint.position.y;
                    source = "insidePoint";
                }
                else
                {
                    seed = geometry.HasValue ? geometry.FloorY : 0f;
                    source = "bounds";
                }

                // The snapped height is reused for the rest of the frame while the seed is
                // unchanged.
                if (_cabinFloorFrame == Time.frameCount && _cabinFloorSeed == seed)
                {
                    source = _cabinFloorSource;
                    return _cabinFloorY;
                }

                Vector3 probe;
                // The probe is placed at the geometry centre when there is one, otherwise under
                // the inside point.
                if (geometry.HasValue)
                    probe = new Vector3(geometry.Center.x, seed, geometry.Center.z);
                else if (Controller != null && Controller.elevatorInsidePoint != null)
                    probe = new Vector3(Controller.elevatorInsidePoint.position.x, seed, Controller.elevatorInsidePoint.position.z);
                else
                    probe = new Vector3(0f, seed, 0f);

                _cabinFloorY = SnapToCabinFloor(probe).y;
                _cabinFloorSeed = seed;
                _cabinFloorSource = source;
                _cabinFloorFrame = Time.frameCount;
                return _cabinFloorY;
            }

            private static Vector3 Sample(Vector3 candidate)
            {
                // Falls back to the raw candidate when no navmesh point lies within 2 m.
                return NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2f, NavMesh.AllAreas)
                    ? hit.position
                    : candidate;
            }

            private static Vector3 SnapToCabinFloor(Vector3 candidate)
            {
                // The ray starts 1.2 m above the candidate and runs 2.4 m down, so it finds a
                // floor from 1.2 m above to 1.2 m below. Triggers are ignored, and every layer is
                // used when there is no round instance. With no hit the candidate is left
                // unchanged.
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                if (Physics.Raycast(
                        candidate + Vector3.up * StepStoreyBand,
                        Vector3.down,
                        out RaycastHit hit,
                        2.4f,
                        mask,
                        QueryTriggerInteraction.Ignore))
                {
                    candidate.y = hit.point.y;
                }
                return candidate;
            }
        }

        /// <summary>The per-task state of one member's trip.</summary>
        private sealed class Link
        {
            internal NativeMineshaftAdapter Car;
            internal bool SourceBottom;
            /// <summary>
            /// Reserved means this member holds the broker lease for the car. Slot -1 means no ride
            /// slot. AgentSaved and AgentUpdatePosition track the manual-movement hand-off until
            /// HandBack.
            /// </summary>
            internal bool Reserved;
            internal bool Boarded;
            internal bool Alone;
            internal bool AgentSaved;
            internal bool AgentUpdatePosition;
            internal Vector3 LastInsidePosition;
            internal int Slot = -1;

            /// <summary>
            /// The target is always the floor opposite the source.
            /// </summary>
            internal bool TargetBottom { get { return !SourceBottom; } }
        }
    }
}
