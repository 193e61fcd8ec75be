namespace TelviVia.Escalations.Bundy.AI
{
    internal static class BundyLockedDoorPolicy
    {
        // A door counts as the gate when it lies within this distance of the path's frontier.
        internal const float GateFrontierMetres = 2.5f;

        /// <summary>
        /// Checks run in order and the first failing one names the verdict; Unlock is returned only
        /// when all pass.
        /// </summary>
        internal static BundyLockedDoorVerdict Decide(
            bool isServer,
            bool hasDoorTrigger,
            bool hasGoal,
            bool goalPathComplete,
            float frontierToDoorMetres,
            bool isNearestDoorToFrontier,
            bool farSideRouteComplete,
            float farSideEndToGoalMetres,
            float frontierToGoalMetres)
        {
            if (!isServer)
            {
                return BundyLockedDoorVerdict.NotHost;
            }
            if (!hasDoorTrigger)
            {
                return BundyLockedDoorVerdict.NoTrigger;
            }
            if (!hasGoal)
            {
                return BundyLockedDoorVerdict.NoGoal;
            }
            if (goalPathComplete)
            {
                return BundyLockedDoorVerdict.GoalReachable;
            }
            // Written as a negated range so that a NaN distance also fails and reads as
            // NotTheGate.
            if (!(frontierToDoorMetres >= 0f && frontierToDoorMetres <= GateFrontierMetres))
            {
                return BundyLockedDoorVerdict.NotTheGate;
            }
            if (!isNearestDoorToFrontier)
            {
                return BundyLockedDoorVerdict.NotNearestDoor;
            }
            if (!FarSideIsBetter(farSideRouteComplete, farSideEndToGoalMetres, frontierToGoalMetres))
            {
                return BundyLockedDoorVerdict.FarSideNoRoute;
            }
            return BundyLockedDoorVerdict.Unlock;
        }

        // A complete route, even only as far as its end was measured, is the proof; failing
        // that, the far side is better when it really starts nearer to the goal. A measurement
        // that could not be made must never count as nearer.
        private static bool FarSideIsBetter(bool farSideRouteComplete, float farSideEndToGoalMetres, float frontierToGoalMetres)
        {
            if (farSideRouteComplete)
            {
                return true;
            }
            return IsMeasuredMetres(farSideEndToGoalMetres)
                && IsMeasuredMetres(frontierToGoalMetres)
                && farSideEndToGoalMetres < frontierToGoalMetres;
        }

        /// <summary>
        /// Negative, infinite and NaN values all count as not measured, because every comparison
        /// with NaN is false.
        /// </summary>
        private static bool IsMeasuredMetres(float metres)
        {
            return metres >= 0f && metres < float.PositiveInfinity;
        }
    }
}
