using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// The planner gate's verdicts, named once.
    /// </summary>
    internal static class BlacksiteSquadPlannerRules
    {
        /// <summary>The reason tag for an unreachable goal.</summary>
        internal const string UnreachableReason = "unreachable";

        /// <summary>
        /// Whether the planner reissues: a change, a room advance while not travelling, a ready beat,
        /// or, unless interrupted, a risen arrival, a revised goal or a retry.
        /// </summary>
        internal static bool ShouldReplan(
            bool changed,
            bool roomAdvance,
            bool travelling,
            bool beatReady,
            bool interrupted,
            bool arrivalRose,
            bool goalRevised,
            bool retry) =>
            (changed || roomAdvance && !travelling) || beatReady || (!interrupted && (arrivalRose || goalRevised || retry));

        /// <summary>
        /// The reason for a fresh send: an arrival names the arrival, a stall names the stall, and
        /// anything else was a lead change.
        /// </summary>
        internal static string RoomAdvanceCause(bool arrivalRose, bool stall) =>
            arrivalRose ? "arrival" :
            stall ? "stall" :
            "leadChanged";

        /// <summary>
        /// Follower reissues are armed when the leader stalled or its goal moved far enough.
        /// </summary>
        internal static bool ArmsFollowers(bool stall, float leadMove) => stall || leadMove >= 2.2f;

        /// <summary>
        /// Whether a body's recent motion reads as heading somewhere: its velocity projected on the
        /// floor plane has real magnitude.
        /// </summary>
        internal static bool Moving(Vector3 velocity) => Vector3.ProjectOnPlane(velocity, Vector3.up).magnitude >= 0.2f;

        /// <summary>
        /// The bodyguard's goal: the slot while the body is still out of reach of it and not moving
        /// away from it, otherwise the current goal, or the lead's goal when there is none.
        /// </summary>
        internal static Vector3 SlotFallback(Vector3 position, Vector3 velocity, Vector3? towardSlot, Vector3? currentGoal, Vector3 leadGoal)
        {
            Vector3? slot = towardSlot;
            if (slot != null)
            {
                if (Vector3.ProjectOnPlane(slot.GetValueOrDefault() - position, Vector3.up).magnitude > 1.45f)
                {
                    Vector3 projected = Vector3.ProjectOnPlane(velocity, Vector3.up);
                    // A dot product of zero or more means the horizontal motion is not pointing
                    // away from the slot. Stationary bodies skip this test because their projected
                    // velocity gives no reliable direction.
                    if (!Moving(velocity) || Vector3.Dot(slot.GetValueOrDefault() - position, projected) >= 0.0f)
                    {
                        return slot.GetValueOrDefault();
                    }
                }
            }

            // A null current goal falls back to the lead's goal, so a position is always returned.
            return currentGoal ?? leadGoal;
        }

        /// <summary>
        /// A following member's goal: none for a stationary body; a moving one takes the walking
        /// point, or the lead's goal when the walk has not resolved yet.
        /// </summary>
        internal static Vector3? MovingFollowerGoal(Vector3 velocity, Vector3? walking, Vector3 leadGoal) =>
            Moving(velocity) ? walking ?? leadGoal : null;

        /// <summary>
        /// Whether a held response duty is refreshed in place: not fresh, not a new duty, unchanged,
        /// already assigned, and the goal moved only a little.
        /// </summary>
        internal static bool RefreshesResponseInPlace(bool fresh, bool newDuty, bool changed, bool hasAssignment, float goalMove) =>
            !fresh && !newDuty && !changed && hasAssignment && goalMove <= 1.45f;

        /// <summary>
        /// Discretionary duties: guard, escort, sweep and rally.
        /// </summary>
        internal static bool Discretionary(BlacksiteJobKind kind) =>
            kind is BlacksiteJobKind.Guard or BlacksiteJobKind.Escort or BlacksiteJobKind.Sweep or BlacksiteJobKind.Rally;

        /// <summary>
        /// Whether the goal's kind follows a moving anchor.
        /// </summary>
        internal static bool MovingGoal(BlacksiteJobKind kind) =>
            kind is BlacksiteJobKind.Escort or BlacksiteJobKind.Guard or BlacksiteJobKind.Rally;

        /// <summary>
        /// The follow eligibility guards: a live anchor, its still-open attempt, a route to the
        /// goal, and a member not held by its leash.
        /// </summary>
        internal static BlacksiteFollowTarget FollowTarget(bool anchorLive, bool anchorAttemptOpen, bool anchorRouted, bool memberLeashed) =>
            anchorLive && anchorAttemptOpen && anchorRouted && !memberLeashed
                ? BlacksiteFollowTarget.Anchor
                : BlacksiteFollowTarget.None;

        /// <summary>Whether the anchor has a route with nothing blocking it.</summary>
        internal static bool AnchorRouted(bool hasRoute, BlacksiteBlockedCause blocked) => hasRoute && blocked == BlacksiteBlockedCause.None;

        /// <summary>
        /// Whether a follow reads the anchor's crossing: only when the anchor crossed and the
        /// crossing is measured from the member's own world.
        /// </summary>
        internal static bool UsesAnchorCrossing(bool anchorCrossed, bool crossedFromMemberWorld) =>
            anchorCrossed && crossedFromMemberWorld;

        /// <summary>
        /// Whether a held follow order stays in place rather than being reissued: the same follow,
        /// nothing changed, no new duty and no retry.
        /// </summary>
        internal static bool RefreshesFollowInPlace(bool followHeld, bool sameFollow, bool changed, bool newDuty, bool retry) => followHeld && sameFollow && !changed && !newDuty && !retry;

        /// <summary>
        /// The refusal repair's ladder: a crossing goal not given up beats a replanned goal, the
        /// replanned goal stands otherwise while not given up, and giving up returns nothing.
        /// </summary>
        internal static BlacksiteUnreachableRetarget RetargetUnreachable(
            float crossingFromGoal, bool crossingGivenUp, float replannedFromGoal, bool replannedGivenUp)
        {
            if (crossingFromGoal > 1.45f && !crossingGivenUp)
            {
                return BlacksiteUnreachableRetarget.Crossing;
            }

            if (replannedFromGoal > 1.45f && !replannedGivenUp)
            {
                return BlacksiteUnreachableRetarget.Replanned;
            }

            return BlacksiteUnreachableRetarget.None;
        }
    }

    /// <summary>
    /// The members marked for the planner's next pass. A marked member issues in that pass, every
    /// member does after MarkAll, and the rest issue once their due time has come.
    /// </summary>
    internal sealed class BlacksitePlannerDirtySet
    {
        /// <summary>
        /// Whether the next pass issues every candidate.
        /// </summary>
        private bool _all;

        internal void Mark(ulong member)
        {
            _marked.Add(member);
        }

        internal void MarkAll()
        {
            _all = true;
        }

        /// <summary>Drops the member's mark.</summary>
        internal void Forget(ulong member)
        {
            _marked.Remove(member);
        }

        /// <summary>
        /// Selects one pass's issue indices from the candidates, consuming the marks: a marked
        /// member issues now, as does every candidate after MarkAll or once its due time has come.
        /// </summary>
        internal void SelectPass(System.Collections.Generic.List<(ulong MemberSteamId, float Now)> candidates, float now, System.Collections.Generic.List<int> due)
        {
            bool all = _all;
            _all = false;
            due.Clear();
            for (int i = 0; i < candidates.Count; i++)
            {
                // The Now field is each candidate's due time, and a candidate whose due time
                // equals the current time is selected. due receives indices into candidates, not
                // member ids.
                if (_marked.Remove(candidates[i].MemberSteamId) || all || now >= candidates[i].Now)
                {
                    due.Add(i);
                }
            }
        }

        internal void Clear()
        {
            _marked.Clear();
            _all = false;
        }

        private readonly System.Collections.Generic.HashSet<ulong> _marked = new System.Collections.Generic.HashSet<ulong>();
    }
}
