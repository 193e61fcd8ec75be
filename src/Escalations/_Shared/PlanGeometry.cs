/*
 * Tests, in the XZ plane only with y ignored, whether segment a→b touches the box spanning −half
 * to +half around the origin.
 */
using UnityEngine;

namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// A segment across an axis-aligned box in the ground plane is two clamped
    /// 1-D slab intersections.
    /// </summary>
    internal static class PlanGeometry
    {
        internal static bool SegmentCrossesBox(Vector3 a, Vector3 b, Vector3 half)
        {
            float t0 = 0f, t1 = 1f;
            return Slab(a.x, b.x - a.x, half.x, ref t0, ref t1)
                && Slab(a.z, b.z - a.z, half.z, ref t0, ref t1);
        }

        private static bool Slab(float origin, float delta, float half,
            ref float t0, ref float t1)
        {
            // When there is no movement on this axis, the segment is inside the slab either
            // everywhere or nowhere.
            if (Mathf.Abs(delta) < 1e-6f)
                return Mathf.Abs(origin) <= half;

            // Example: origin −5, delta 10, half 1 gives t in [0.4, 0.6]. The running window
            // narrows to that range, and an empty window means there is no crossing.
            float ta = (-half - origin) / delta;
            float tb = ( half - origin) / delta;
            if (ta > tb) { float s = ta; ta = tb; tb = s; }

            t0 = Mathf.Max(t0, ta);
            t1 = Mathf.Min(t1, tb);
            return t0 <= t1;
        }
    }
}
