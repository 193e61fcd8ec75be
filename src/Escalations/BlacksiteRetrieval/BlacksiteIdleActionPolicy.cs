namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Pure ranking of an idle body's next successor over the planner's published set, with a
    /// byte of refused successors (one bit per successor value) that ranking skips.
    /// </summary>
    internal static class BlacksiteIdleActionPolicy
    {
        internal const float CoverSeconds = 6f;
        internal const float FrontierSeconds = 10f;
        internal const float RegroupSeconds = 4f;
        internal const float PostSeconds = 8f;
        internal const float RallySeconds = 4f;

        /// <summary>
        /// A body waiting on a traversal holds at the rally. A body on the operator's lane steps
        /// off to cover first; then a guard post, a regroup when it is asked for first, cover, a
        /// frontier (only without a committed route of its own), a regroup, and finally the rally.
        /// A refused or unpublished successor is skipped.
        /// </summary>
        internal static BlacksiteIdleSuccessor Rank(
            bool onOperatorLane,
            bool regroupFirst,
            bool hasCommittedRoute,
            bool waitingForTraversal,
            in BlacksiteSuccessorSet successors,
            byte refused)
        {
            if (waitingForTraversal) return BlacksiteIdleSuccessor.RallyHold;
            if (onOperatorLane && Offered(in successors, refused, BlacksiteIdleSuccessor.CoverStep))
                return BlacksiteIdleSuccessor.CoverStep;
            if (Offered(in successors, refused, BlacksiteIdleSuccessor.GuardPost))
                return BlacksiteIdleSuccessor.GuardPost;
            if (regroupFirst && Offered(in successors, refused, BlacksiteIdleSuccessor.Regroup))
                return BlacksiteIdleSuccessor.Regroup;
            if (Offered(in successors, refused, BlacksiteIdleSuccessor.CoverStep))
                return BlacksiteIdleSuccessor.CoverStep;
            if (!hasCommittedRoute && Offered(in successors, refused, BlacksiteIdleSuccessor.FrontierTile))
                return BlacksiteIdleSuccessor.FrontierTile;
            if (Offered(in successors, refused, BlacksiteIdleSuccessor.Regroup))
                return BlacksiteIdleSuccessor.Regroup;
            return BlacksiteIdleSuccessor.RallyHold;
        }

        /// <summary>
        /// How long the body keeps a successor before ranking again. The policy owns each
        /// duration; a successor the set does not offer gets the rally's.
        /// </summary>
        internal static float SecondsFor(BlacksiteIdleSuccessor successor, in BlacksiteSuccessorSet successors)
        {
            if (!successors.Has(successor)) return RallySeconds;
            switch (successor)
            {
                case BlacksiteIdleSuccessor.CoverStep: return CoverSeconds;
                case BlacksiteIdleSuccessor.FrontierTile: return FrontierSeconds;
                case BlacksiteIdleSuccessor.Regroup: return RegroupSeconds;
                case BlacksiteIdleSuccessor.GuardPost: return PostSeconds;
                default: return RallySeconds;
            }
        }

        internal static byte Refuse(byte refused, BlacksiteIdleSuccessor successor)
            => (byte)(refused | Bit(successor));

        internal static bool Refused(byte refused, BlacksiteIdleSuccessor successor)
            => (refused & Bit(successor)) != 0;

        private static bool Offered(in BlacksiteSuccessorSet successors, byte refused, BlacksiteIdleSuccessor successor)
            => successors.Has(successor) && !Refused(refused, successor);

        /// <summary>
        /// Successor values run 0 to 5, so every bit fits the byte.
        /// </summary>
        private static int Bit(BlacksiteIdleSuccessor successor) => 1 << (int)successor;
    }
}
