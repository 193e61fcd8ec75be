using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval {
    // Watches each blacksite commitment and reports stalls, refused routes and
    // strandings to the squad planner. The monitor fires only while the
    // commitment keeps the identity it was timed under.
    internal sealed class BlacksiteMotionMonitor {
        internal const float WindowSeconds = 8f;
        internal const float DropMetres = 1f;

        // Only travel and push commitments are judged for progress; every
        // other kind is a hold and must never be called a stall.
        internal static bool Judged(BlacksiteCommitmentKind kind) {
            return kind == BlacksiteCommitmentKind.Travel
                || kind == BlacksiteCommitmentKind.Push;
        }

        // The committed outcomes, in priority order: a stranding outranks every
        // hold, and a body that is not agent-driven is crossing.
        internal static BlacksiteCommitmentKind KindOf(
            bool stranded,
            bool seated,
            bool inDwell,
            bool inCombat,
            bool queued,
            bool coupledPush,
            bool bodyIsAgent,
            bool travelling) {
            if (stranded) {
                return BlacksiteCommitmentKind.Stranded;
            }
            if (seated) {
                return BlacksiteCommitmentKind.Seat;
            }
            if (inDwell) {
                return BlacksiteCommitmentKind.Dwell;
            }
            if (inCombat) {
                return BlacksiteCommitmentKind.Combat;
            }
            if (queued) {
                return BlacksiteCommitmentKind.Queue;
            }
            if (coupledPush) {
                return BlacksiteCommitmentKind.Push;
            }
            if (!bodyIsAgent) {
                // A link or elevator owns the move.
                return BlacksiteCommitmentKind.Crossing;
            }
            return travelling
                ? BlacksiteCommitmentKind.Travel
                : BlacksiteCommitmentKind.None;
        }

        // One snapshot's readings, kept apart so the decision stays a pure
        // function of (commitment, now, reading).
        internal struct Reading {
            internal Vector3 Goal;
            internal BlacksiteCommitmentKind Kind;
            internal float Remaining;
            internal Vector3 RouteEnd;
            internal Vector3 Leg;
            internal float LegReach;
            internal Vector3 Body;
            internal bool Refused;
            internal Vector3 RefusedGoal;
        }

        internal enum Verdict {
            None,
            Stalled,
            Refused,
            Stranded,
        }

        internal struct Commitment {
            internal bool Open;
            internal Vector3 Goal;
            internal BlacksiteCommitmentKind Kind;
            internal float LastProgressAt;
            internal bool Routed;
            internal float Best;
            internal Vector3 RouteEnd;
            internal Vector3 RouteLeg;
            // The refusal this commitment has already answered, and which goal
            // it answered it for.
            internal bool RefusalAnswered;
            internal Vector3 RefusedGoal;
        }

        internal static Verdict Observe(
            ref Commitment c, float now, in Reading r) {
            // Goal moves within 1.45 m are treated as the same commitment, so small drift of the
            // goal does not restart the window.
            if (!c.Open
                || r.Kind != c.Kind
                || Vector3.Distance(r.Goal, c.Goal) > 1.45f) {
                // The stranding verdict must not be swallowed by the
                // commitment reset that precedes it.
                bool newStranding = r.Kind == BlacksiteCommitmentKind.Stranded
                    && (!c.Open || c.Kind != BlacksiteCommitmentKind.Stranded);
                // Read before the reset below overwrites c: a refusal already answered survives
                // the reset only when the goal stayed within 1.45 m, so a change of kind alone
                // does not re-raise the same refusal.
                bool sameRefusedGoal = c.Open
                    && Vector3.Distance(r.Goal, c.Goal) <= 1.45f;
                c = new Commitment {
                    Open = true,
                    Goal = r.Goal,
                    Kind = r.Kind,
                    LastProgressAt = now,
                    Best = float.NaN,
                    RefusalAnswered = sameRefusedGoal && c.RefusalAnswered,
                    RefusedGoal = c.RefusedGoal,
                };
                // The reset has already taken place; returning here reports a stranding once, on
                // entry, and a stranding that lasts yields None afterwards, since Stranded is not
                // judged.
                if (newStranding) {
                    return Verdict.Stranded;
                }
            }

            // A refusal is judged without waiting the progress window, and
            // answered once per refused goal.
            if (Judged(c.Kind) && r.Refused
                && (!c.RefusalAnswered
                    || Vector3.Distance(r.RefusedGoal, c.RefusedGoal) > 1.45f)) {
                c.RefusalAnswered = true;
                c.RefusedGoal = r.RefusedGoal;
                // Answering a refusal also restarts the window, so no stall follows on the next
                // tick.
                c.LastProgressAt = now;
                return Verdict.Refused;
            }

            if (!Judged(c.Kind)) {
                // A hold is never a stall.
                c.LastProgressAt = now;
                return Verdict.None;
            }

            // Push commitments have no route readings, so only NoteProgress or a refusal restarts
            // their window.
            if (c.Kind == BlacksiteCommitmentKind.Travel) {
                Advance(ref c, now, in r);
            }

            // Example: progress at 10 s and now at 17.9 s gives None; at 18 s a stall is reported
            // and the window restarts.
            if (now - c.LastProgressAt < WindowSeconds) {
                return Verdict.None;
            }

            // One verdict per progress window.
            c.LastProgressAt = now;
            return Verdict.Stalled;
        }

        internal static void Progress(ref Commitment c, float now) {
            if (c.Open) {
                c.LastProgressAt = now;
            }
        }

        // Progress along a route: the remaining length must fall a full
        // DropMetres below the route's best. Passing a corner also counts as
        // progress, and a new route or leg re-bases the best length. A pending
        // path reports a negative length and is skipped.
        private static void Advance(
            ref Commitment c, float now, in Reading r) {
            // Pending paths read -1 here, so neither Best nor the timer moves until a path exists.
            if (r.Remaining < 0f) {
                return;
            }
            bool legChanged = c.Routed
                && PassedCorner(r.Body, c.RouteLeg, r.Leg, r.LegReach);
            // Re-basing on a new route end or leg avoids comparing lengths of different routes,
            // where a longer new route would never beat the old best.
            if (!c.Routed || legChanged
                || Vector3.Distance(r.RouteEnd, c.RouteEnd) > 1.45f) {
                // Crossing a corner is motion, not a number going down: the
                // length that just entered may read longer than the one left.
                if (legChanged) {
                    c.LastProgressAt = now;
                }
                c.Routed = true;
                c.Best = r.Remaining;
                c.RouteEnd = r.RouteEnd;
                c.RouteLeg = r.Leg;
                return;
            }
            // Progress needs a drop of a full DropMetres below the best so far: with Best 20, a
            // reading of 19.5 is not progress, 19 is, and Best becomes 19.
            if (r.Remaining > c.Best - DropMetres) {
                return;
            }
            c.Best = r.Remaining;
            c.LastProgressAt = now;
        }

        // The body left the leg whose length was last timed and reached the
        // next one, measured on the flat.
        internal static bool PassedCorner(
            Vector3 body, Vector3 oldLeg, Vector3 newLeg, float legReach) {
            // The reach is at least one metre, so a zero or tiny leg reach still lets a body count
            // as on its leg.
            float reach = Mathf.Max(1f, legReach);
            return Flat(body, oldLeg) <= reach
                && Flat(body, newLeg) > reach;
        }

        private static float Flat(Vector3 a, Vector3 b) {
            // Height is ignored so a body on a slope or stairs is measured only across the ground.
            a.y = b.y;
            return Vector3.Distance(a, b);
        }

        private readonly Dictionary<ulong, Commitment> _commitments = new Dictionary<ulong, Commitment>();
        private readonly BlacksiteRetrievalMissionController _mission;

        internal BlacksiteMotionMonitor(BlacksiteRetrievalMissionController mission) {
            _mission = mission;
        }

        internal void Tick(
            float now, IReadOnlyList<BlacksiteSoldierAI> members) {
            for (int index = 0; index < members.Count; index++) {
                TickMember(now, members[index]);
            }
        }

        // Progress reported by the hold itself, which the verdict cannot see.
        internal void NoteProgress(BlacksiteSoldierAI member) {
            // Soldiers not yet seen by Tick have no entry, and their progress is dropped.
            if (member == null
                || !_commitments.TryGetValue(member.NetworkObjectId, out Commitment commitment)) {
                return;
            }
            // Uses Time.time; Tick receives now from its caller, so both clocks must agree for the
            // window to be measured right.
            Progress(ref commitment, Time.time);
            _commitments[member.NetworkObjectId] = commitment;
        }

        internal void Forget(BlacksiteSoldierAI member) {
            if (member != null) {
                _commitments.Remove(member.NetworkObjectId);
            }
        }

        internal void Reset() {
            _commitments.Clear();
        }

        private void TickMember(float now, BlacksiteSoldierAI member) {
            // Dead soldiers keep their entry until Forget or Reset removes it.
            if (member == null || member.isEnemyDead) {
                return;
            }
            BlacksiteSoldierAI.BlacksiteNavigator navigator = member.Navigator;
            if (navigator == null) {
                return;
            }
            ulong id = member.NetworkObjectId;
            // A missing entry yields a default Commitment with Open false, which Observe opens on
            // this first tick.
            _commitments.TryGetValue(id, out Commitment commitment);
            Reading reading = Read(member, navigator, in commitment);
            Verdict verdict = Observe(ref commitment, now, in reading);
            // Stored back even on None, since Observe updates the commitment by reference on every
            // call.
            _commitments[id] = commitment;
            if (verdict == Verdict.None) {
                return;
            }

            // A refusal is logged and reported against the refused goal, not the current
            // commitment goal.
            Vector3 judged = verdict == Verdict.Refused
                ? reading.RefusedGoal
                : reading.Goal;
            BlacksitePathState path = navigator.PathState;
            string cause = verdict == Verdict.Stranded
                ? ", cause=stranded"
                : verdict == Verdict.Refused
                    ? ", cause=" + navigator.Motion.LastVerdict.Reason
                    : string.Empty;
            BlacksiteDiagnostics.Log("Monitor",
                "stalled member=" + member.MemberIndex
                + ", goal=" + BlacksiteDiagnosticFormat.V(judged)
                + ", path=" + path + cause);
            // Every verdict re-samples the soldier's decision.
            member.RequestDecision(BlacksiteDecisionCause.Outcome);
            BlacksiteObjectiveManifestController.BlacksiteSquadPlanner planner = _mission.Objectives?.Planner;
            if (planner == null) {
                return;
            }
            if (verdict == Verdict.Stranded) {
                planner.NoteStranded(member);
            } else {
                planner.NoteStalled(member, judged, path);
            }
        }

        private static Reading Read(
            BlacksiteSoldierAI member,
            BlacksiteSoldierAI.BlacksiteNavigator navigator,
            in Commitment commitment) {
            Vector3 goal = navigator.CommitmentGoal;
            bool senseRefusal = navigator.Motion.LastRefusedRoute(
                out Vector3 refusedGoal);
            // A refusal counts as fresh only if this commitment has not yet answered one, or
            // answered it for a goal more than 1.45 m away; a fresh refusal may mark the soldier
            // as travelling even without an issued destination.
            bool refused = senseRefusal && (!commitment.Open
                || !commitment.RefusalAnswered
                || Vector3.Distance(refusedGoal, commitment.RefusedGoal) > 1.45f);
            BlacksiteInteractionCoordinator interactions = navigator.Interactions;
            // A body counts as agent-driven only when the agent writes it and
            // no traversal forbids it from stopping.
            bool bodyIsAgent =
                navigator.BodyWriter == BlacksiteBodyWriter.Agent
                && (interactions == null
                    || !interactions.TraversalForbidsStop);
            BlacksiteCommitmentKind kind = KindOf(
                navigator.IsStranded,
                member.IsSeated,
                navigator.InDwell,
                member.InCombat,
                navigator.InTraversalQueue,
                navigator.IsPayloadCoupled,
                bodyIsAgent,
                (navigator.HasIssuedDestination || refused)
                    && !navigator.HasArrived(goal));
            var reading = new Reading { Goal = goal, Kind = kind,
                Refused = senseRefusal, RefusedGoal = refusedGoal };
            // Route fields are filled only for Travel; other kinds leave them at zero, which
            // Observe never reads.
            if (kind == BlacksiteCommitmentKind.Travel) {
                reading.Remaining = navigator.PathState == BlacksitePathState.Pending
                    ? -1f
                    : navigator.RemainingDistance;
                reading.RouteEnd = navigator.RouteEnd;
                // The leg whose length `Remaining` spans, and how close the
                // body must be to it to count as on it.
                reading.Leg = navigator.IssuedDestination;
                reading.LegReach = navigator.LegReach;
                // The position the corner transition is judged at, taken in
                // the same pass the lengths are.
                reading.Body = member.transform.position;
            }
            return reading;
        }
    }
}
