using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Where the squad is focused, and the reason for that decision.
    /// </summary>
    internal readonly struct BlacksiteSquadFocus
    {
        internal BlacksiteSquadFocusKind Kind { get; }

        internal string Reason { get; }

        internal BlacksiteSquadFocus(BlacksiteSquadFocusKind kind, string reason)
        {
            Kind = kind;
            Reason = reason;
        }

        /// <summary>
        /// The tag naming the focus kind. <see cref="BlacksiteSquadFocusKind.None"/> and any other
        /// kind read as "none".
        /// </summary>
        internal string Anchor
        {
            get
            {
                switch (Kind)
                {
                    case BlacksiteSquadFocusKind.Objective:
                        return "objective";
                    case BlacksiteSquadFocusKind.Carrier:
                        return "carrier";
                    case BlacksiteSquadFocusKind.Search:
                        return "search";
                    default:
                        return "none";
                }
            }
        }
    }

    internal static class BlacksiteSquadFocusPolicy
    {
        /// <summary>
        /// Whether an objective in this phase can still be pursued.
        /// </summary>
        internal static bool Attainable(BlacksiteObjectivePhase phase)
        {
            return phase == BlacksiteObjectivePhase.Available
                || phase == BlacksiteObjectivePhase.Reserved
                || phase == BlacksiteObjectivePhase.Carried;
        }

        /// <summary>
        /// Orders phases by how far an attempt has advanced, Carried highest at 3. Any phase that
        /// is not attainable ranks 0, so it never outranks a live one.
        /// </summary>
        internal static int Rank(BlacksiteObjectivePhase phase)
        {
            switch (phase)
            {
                case BlacksiteObjectivePhase.Carried:
                    return 3;
                case BlacksiteObjectivePhase.Reserved:
                    return 2;
                case BlacksiteObjectivePhase.Available:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so moving a check changes which
        /// focus beats which. Standing down beats everything, and an unattainable objective forces
        /// a search before carrier or reservation state is read.
        /// </summary>
        internal static BlacksiteSquadFocus Resolve(
            bool standingDown,
            bool anyKnownObjective,
            bool objectiveAttainable,
            bool standRefused,
            bool liveCarrier,
            bool liveReservation,
            bool holderInMemberWorld,
            bool sweeps)
        {
            if (standingDown)
            {
                return new BlacksiteSquadFocus(
                    BlacksiteSquadFocusKind.None,
                    "the raid is returning or this member is withdrawing");
            }

            if (!anyKnownObjective)
            {
                return new BlacksiteSquadFocus(
                    BlacksiteSquadFocusKind.Search,
                    "no objective record exists yet");
            }

            if (!objectiveAttainable)
            {
                return new BlacksiteSquadFocus(
                    BlacksiteSquadFocusKind.Search,
                    "every known objective is finished or unavailable");
            }

            // Sweeping outranks escorting, supporting and staging.
            if (sweeps)
            {
                return new BlacksiteSquadFocus(
                    BlacksiteSquadFocusKind.Search,
                    "sweeping while the operator works");
            }

            if (liveCarrier)
            {
                return new BlacksiteSquadFocus(BlacksiteSquadFocusKind.Carrier, "escorting the carrier");
            }

            // A refused standing point, with the holder in the member's world, sends the squad searching.
            if (standRefused && holderInMemberWorld)
            {
                return new BlacksiteSquadFocus(
                    BlacksiteSquadFocusKind.Search,
                    "the known objective's standing point is refused from afar");
            }

            // A live reservation counts only when the holder is in the member's world; otherwise
            // the squad stages on the objective.
            if (liveReservation && holderInMemberWorld)
            {
                return new BlacksiteSquadFocus(BlacksiteSquadFocusKind.Carrier, "supporting the reserved operator");
            }

            return new BlacksiteSquadFocus(
                BlacksiteSquadFocusKind.Objective,
                "staging on the known objective between attempts");
        }

        /// <summary>
        /// Scores a search node: its distance from the leader, plus its distance to the objective
        /// when the objective is known.
        /// </summary>
        internal static float SearchScore(float leaderToNode, float nodeToObjective, bool objectiveKnown)
        {
            return leaderToNode + (objectiveKnown ? nodeToObjective : 0f);
        }
    }
}
