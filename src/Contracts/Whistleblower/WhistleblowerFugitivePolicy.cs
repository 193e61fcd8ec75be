using System;

namespace TelviVia.Contracts.Whistleblower;

/// <summary>
/// Pure collaborator decisions extracted from the MonoBehaviour for host-side
/// unit coverage. These routines make no Unity calls and do not retry expensive
/// NavMesh work in the caller.
/// </summary>
internal static class WhistleblowerFugitivePolicy
{
    internal const float PlayerClearance = 1.8f;
    internal const float AssessmentSeconds = 0.65f;
    internal const float RouteRetrySeconds = 0.75f;
    internal const float StuckSeconds = 1.5f;

    /// <summary>
    /// Contact time scales the clip time by the playback rate. For example, a 1.2 s left clip at
    /// rate 2 gives 1.2 * 0.5416667 / 2 = 0.325 s. A zero rate divides by zero.
    /// </summary>
    internal static float PunchContactTime(bool left, float sourceDuration, float playbackRate)
        => sourceDuration * (left ? 0.5416667f : 0.45833334f) / playbackRate;

    /// <summary>
    /// A navmesh path corner stores final height from path finding; the
    /// agent's baseOffset must not be added a second time. A marked slice must
    /// clear both the point-to-segment radius and a one-floor vertical band.
    /// </summary>
    internal static bool SegmentClearsPlayer(
        float ax, float ay, float az,
        float bx, float by, float bz,
        float px, float py, float pz)
    {
        float abx = bx - ax, abz = bz - az;
        // For a segment that is almost vertical, t is 0, so the start point stands for the whole
        // segment.
        float t = abx * abx + abz * abz <= 0.0001f
            ? 0f
            : Math.Max(0f, Math.Min(1f,
                  ((px - ax) * abx + (pz - az) * abz) /
                  (abx * abx + abz * abz)));
        float pathY = ay + (by - ay) * t;
        // A player more than 1.75 m above or below the path point is taken to be on another floor
        // and never blocks.
        if (Math.Abs(pathY - py) > PlayerClearance - 0.05f) return true;

        float dx = px - ax, dz = pz - az;
        float segmentHorizontal = dx * dx + dz * dz;
        float qx = ax + abx * t - px, qz = az + abz * t - pz;
        float qHorizontal = qx * qx + qz * qz;
        float required = PlayerClearance;
        // The radius test is capped by the distance from the player to the segment start. A
        // segment starting inside 1.8 m can still pass if it does not get closer than its start.
        return qHorizontal + 0.0001f >= Math.Min(required * required, segmentHorizontal);
    }
}
