namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Pure decisions lifted out of the body's whole-goal machine, kept
    /// behind static methods so proofs can pin them.
    /// </summary>
    internal static class BlacksiteIdlePolicy
    {
        /// <summary>
        /// Perpendicular clearance from the operator's own walked polyline
        /// for a coverage or frontier waypoint.
        /// </summary>
        internal const float LaneClearance = 1.5f;

        /// <summary>
        /// How many navigation-nearest frontier/blocked candidates a body
        /// tries before falling through.
        /// </summary>
        internal const int MaxBlockedChoices = 3;

        /// <summary>
        /// How far a viewpoint must see along its direction before hitting
        /// a wall to count as a clear look.
        /// </summary>
        internal const float ClearLookMetres = 2f;

        /// <summary>
        /// Eye height a viewpoint's ray is cast from, above its own
        /// measured ground.
        /// </summary>
        internal const float EyeMetres = 1.6f;

        /// <summary>
        /// Pure idle-goal priority order. A guard patrols when patrolling,
        /// else observes. A non-guard holding useful cover with budget left
        /// observes; otherwise it takes wedge coverage (or its own lane when
        /// already on the operator's lane), then a frontier, then the
        /// blocked fallback when on the operator's lane or spent, else
        /// observes.
        /// </summary>
        internal static BlacksiteIdleGoal Choose(bool guard, bool patrol, bool holdingUsefulCover,
            bool onOperatorLane, bool cover, bool frontier, bool spent)
        {
            if (guard)
            {
                // A guard never takes coverage, frontier or blocked goals.
                return !patrol ? BlacksiteIdleGoal.Observe : BlacksiteIdleGoal.Patrol;
            }

            // Once the budget is spent, useful cover no longer keeps the body in place, and it
            // moves on to the goals below.
            if (holdingUsefulCover && !spent)
            {
                return BlacksiteIdleGoal.Observe;
            }

            if (cover)
            {
                return !onOperatorLane ? BlacksiteIdleGoal.Coverage : BlacksiteIdleGoal.Lane;
            }

            if (frontier)
            {
                return BlacksiteIdleGoal.Frontier;
            }

            // With nothing else to do, the blocked fallback is used only when the body is on the
            // operator's lane or spent; otherwise it stays and observes.
            return onOperatorLane || spent
                ? BlacksiteIdleGoal.Blocked
                : BlacksiteIdleGoal.Observe;
        }

        /// <summary>
        /// True when an idle goal that routes to a place -- a frontier
        /// choice or its blocked fallback -- is issued without a committed
        /// route.
        /// </summary>
        internal static bool IssuesRoutelessDestination(BlacksiteIdleGoal choice, bool hasCommittedRoute)
        {
            // Coverage and Lane goals are never counted here, even without a route.
            return !hasCommittedRoute && (choice == BlacksiteIdleGoal.Frontier
                || choice == BlacksiteIdleGoal.Blocked);
        }

        /// <summary>
        /// True when the measured clear distance along a look reaches
        /// <see cref="ClearLookMetres"/>.
        /// </summary>
        internal static bool IsClearLook(float clearMetres)
        {
            return clearMetres >= ClearLookMetres;
        }

        /// <summary>
        /// Index of the first candidate whose <paramref name="clearMetres"/>
        /// is a clear look, scanning the full ring from
        /// <paramref name="start"/> at <paramref name="stride"/>.
        /// -1 when no candidate clears.
        /// </summary>
        internal static int FirstClearLook(System.Collections.Generic.IReadOnlyList<float> clearMetres,
            int count, int start, int stride)
        {
            // count must be greater than 0 and no larger than clearMetres; a stride that shares a
            // factor with count visits some indices more than once and misses others.
            for (int visited = 0; visited < count; visited += 1)
            {
                // The double modulo keeps the index non-negative for a negative start or stride.
                // Start -1 with count 8 gives index 7.
                int index = (((start + (visited * stride)) % count) + count) % count;
                if (BlacksiteIdlePolicy.IsClearLook(clearMetres[index]))
                {
                    return index;
                }
            }

            return -1;
        }
    }
}
