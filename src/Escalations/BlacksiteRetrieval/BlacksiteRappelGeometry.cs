/*
 * Checks whether the ship can hover and drop its squad by rappel from a fixed cable point.
 * TryAccess finds supported navigation below the cable and requires a drop of 6 to 18 m. It then
 * lets TryPose check the hull volume and fill the landing record. Finally it needs supported
 * staging ground 2 m ahead of the foot, a drop from the foot to that ground, and egress slots for
 * the members. Every failure returns false with a reason.
 */
using System;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteRappelGeometry
    {
        internal const float MinHeight = 6f;
        internal const float MaxHeight = 18f;
        internal const float HullDepth = 4.5f;
        internal static readonly Vector3 CableTopLocal = new Vector3(0, 0, 12.65f);

        internal static bool TryAccess(Vector3 origin, Quaternion rotation, int mask,
            float footToDeck, int members, out BlacksiteLandingAccess access,
            out Vector3 exit, out string reason, Transform ignoreRoot = null,
            Transform attachedCargo = null)
        {
            access = default; exit = default;
            Vector3 cable = origin + rotation * CableTopLocal;
            RaycastHit ground;
            // Both probe failures report the same message, replacing any reason ProbeGround gave.
            if (!BlacksiteLandingGeometry.ProbeGround(cable - Vector3.up * 12f, 6.1f, mask, ignoreRoot, out ground, out reason)
                || !BlacksiteLandingGeometry.TryFloorNav(ground.point, mask, out Vector3 foot, .6f))
            { reason = "rappel foot has no supported navigation"; return false; }
            float height = cable.y - foot.y;
            // Each bound has a 1 cm tolerance, so drops of 5.99 m and 18.01 m still pass.
            if (height < MinHeight - .01f || height > MaxHeight + .01f)
            { reason = "rappel height outside 6-18m"; return false; }
            if (!TryPose(origin, rotation, foot, mask, footToDeck, out access, out reason, ignoreRoot, attachedCargo)) return false;
            if (!BlacksiteLandingGeometry.TryFloorNav(foot + rotation * Vector3.forward * 2f, mask, out exit, .6f))
            { reason = "rappel staging: no supported ground"; return false; }
            if (!BlacksiteShipNavigation.TryDropToStaging(foot, exit, mask, out reason)) return false;
            return BlacksiteShipNavigation.TryEgressSlots(rotation, exit, members, mask, out _, out reason);
        }

        internal static bool TryPose(Vector3 origin, Quaternion rotation, Vector3 foot,
            int mask, float footToDeck, out BlacksiteLandingAccess access, out string reason,
            Transform ignoreRoot = null, Transform attachedCargo = null)
        {
            access = new BlacksiteLandingAccess { Hover = true, LadderIndex = -1, FootToDeck = footToDeck };
            if (!BlacksiteLandingGeometry.ClearUsableVolume(origin, rotation, mask, ignoreRoot, HullDepth, out reason, attachedCargo))
                return false;
            Quaternion inverse = Quaternion.Inverse(rotation);
            // The drop landing and the ladder mount are both the foot point in ship-local space.
            // DropHeight is measured from the cable top in world space, as in TryAccess.
            access.DropLandingLocal = access.LadderMountLocal = inverse * (foot - origin);
            access.LadderTopLocal = BlacksiteBoardingGeometry.LipStep;
            access.DropHeight = (origin + rotation * CableTopLocal).y - foot.y;
            return ValidateColumn(Points(origin, rotation, access, false), mask, out reason);
        }

        internal static Vector3[] Points(Vector3 origin, Quaternion rotation,
            in BlacksiteLandingAccess access, bool inbound)
        {
            // The path runs from the boarding lip to the cable top and down to the landing. The
            // landing appears twice, giving a zero-length last segment that ValidateColumn still
            // checks as one step.
            Vector3[] points = new[] {
                origin + rotation * BlacksiteBoardingGeometry.LipStep,
                origin + rotation * CableTopLocal,
                origin + rotation * access.DropLandingLocal,
                origin + rotation * access.DropLandingLocal
            };
            if (inbound) Array.Reverse(points);
            return points;
        }

        internal static bool ValidateColumn(Vector3[] points, int mask, out string reason)
        {
            reason = null;
            Transform prober = BlacksitePhysicalStep.ProbeTransform;
            foreach (Vector3 point in points)
            {
                Collider blocker;
                if (!BlacksitePhysicalStep.CanOccupy(prober, point, mask, out blocker))
                {
                    reason = "rappel endpoint blocked by " + (blocker != null ? blocker.name : "saturated query");
                    return false;
                }
            }
            // Each segment is swept in both directions, with phase 1 walking the list backward, in
            // steps of at most 0.12 m. For example, a 1 m segment takes ceil(8.33) = 9 steps of
            // about 0.11 m. A null blocker is reported as a saturated query.
            for (int phase = 0; phase < 2; phase++) for (int i = 1; i < points.Length; i++)
            {
                Vector3 from = points[phase == 0 ? i - 1 : points.Length - i];
                Vector3 to = points[phase == 0 ? i : points.Length - i - 1];
                int count = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / .12f));
                Vector3 lastClear = from;
                for (int step = 1; step <= count; step++)
                {
                    Vector3 next = Vector3.Lerp(from, to, step / (float)count);
                    Collider blocker;
                    if (!BlacksitePhysicalStep.ClearSegment(prober, lastClear, next, mask, null, out blocker))
                    {
                        reason = "rappel column blocked by " + (blocker != null ? blocker.name : "saturated query");
                        return false;
                    }
                    lastClear = next;
                }
            }
            return true;
        }
    }
}
