/*
 * Picks the next point to steer toward along a polyline route, walked from first to last point
 * outbound or back to the first point on return. The agent's position and the destination are each
 * projected onto their nearest segment as a fractional index. The agent then heads for the next
 * vertex beyond its own projection. TryWaypoint gives no waypoint when the route is too short,
 * when the agent is near the route's end or the destination, when it has reached the destination's
 * projection, or when it has drifted from the route.
 */
using System;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteGroundRouteFollower
    {
        /// <summary>
        /// This value is compared squared against the squared distance to the route, so an agent
        /// more than 8 units from every segment gets no waypoint.
        /// </summary>
        private const float MaximumIncrementalProjectionDrift = 8f;

        internal static bool TryWaypoint(Vector3[] points, Vector3 current, Vector3 destination, bool outbound, float advanceRadius, out Vector3 waypoint, out bool isLast)
        {
            waypoint = default;
            isLast = false;
            if (points == null || points.Length < 2)
                return false;

            int terminalIndex = outbound ? points.Length - 1 : 0;
            if (ShouldYieldToDestination(points, current, destination, outbound, advanceRadius, out float currentProgress, out float currentDistanceSq) ||
                currentDistanceSq >= MaximumIncrementalProjectionDrift * MaximumIncrementalProjectionDrift)
                return false;

            // A progress of 2.3 gives vertex 3 outbound and vertex 2 on return. Vertices already
            // within the advance radius are then skipped, stopping at the terminal vertex.
            int nextIndex = outbound
                ? (int)Math.Ceiling(currentProgress)
                : (int)Math.Floor(currentProgress);
            while (nextIndex != terminalIndex && LegDue(current, points[nextIndex], advanceRadius))
                nextIndex += outbound ? 1 : -1;

            waypoint = points[nextIndex];
            isLast = nextIndex == terminalIndex;
            return true;
        }

        /// <summary>
        /// Only horizontal distance counts, so a height difference never holds back advancing. The
        /// radius bound is inclusive.
        /// </summary>
        internal static bool LegDue(Vector3 current, Vector3 point, float advanceRadius)
        {
            float dx = point.x - current.x;
            float dz = point.z - current.z;
            return dx * dx + dz * dz <= advanceRadius * advanceRadius;
        }

        private static bool ShouldYieldToDestination(
            Vector3[] points,
            Vector3 current,
            Vector3 destination,
            bool outbound,
            float advanceRadius,
            out float currentProgress,
            out float currentDistance)
        {
            currentProgress = 0f;
            currentDistance = float.PositiveInfinity;

            int terminalIndex = outbound ? points.Length - 1 : 0;
            if (LegDue(current, points[terminalIndex], advanceRadius) ||
                LegDue(current, destination, advanceRadius))
                return true;

            float destinationDistance = float.PositiveInfinity;
            float destinationProgress = 0f;
            // A zero-length segment gets progress 0 and measures distance to its start point.
            // Strict comparisons keep the earliest segment on ties.
            for (int index = 0; index < points.Length - 1; index++)
            {
                Vector3 segment = points[index + 1] - points[index];
                float lengthSq = segment.sqrMagnitude;
                float inverseLengthSq = lengthSq > 0f ? 1f / lengthSq : 0f;
                Vector3 currentOffset = current - points[index];
                Vector3 destinationOffset = destination - points[index];
                float currentSegmentProgress = Mathf.Clamp01(Vector3.Dot(currentOffset, segment) * inverseLengthSq);
                float destinationSegmentProgress = Mathf.Clamp01(Vector3.Dot(destinationOffset, segment) * inverseLengthSq);
                float currentProjectedDistance = (currentOffset - segment * currentSegmentProgress).sqrMagnitude;
                float destinationProjectedDistance = (destinationOffset - segment * destinationSegmentProgress).sqrMagnitude;

                if (currentProjectedDistance < currentDistance)
                {
                    currentDistance = currentProjectedDistance;
                    currentProgress = index + currentSegmentProgress;
                }

                if (destinationProjectedDistance < destinationDistance)
                {
                    destinationDistance = destinationProjectedDistance;
                    destinationProgress = index + destinationSegmentProgress;
                }
            }

            // On the return route, the agent yields once it has passed the destination's
            // projection, if the destination lies near the route, and otherwise follows the route
            // back. Outbound, it yields once it is at or past that projection.
            if (!outbound && destinationDistance <= advanceRadius * advanceRadius)
                return currentProgress <= destinationProgress;

            return outbound && currentProgress >= destinationProgress;
        }
    }
}
