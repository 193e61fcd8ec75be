using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Congregation
{
    internal static class CongregationPlacementRules
    {
        // A snapped ritual spot must lie within 1.5 m of the ideal spot and within 1.2 m (vertically)
        // of the site's floor height.
        internal const float MaxSpotOffsetFromIdeal = 1.5f;
        internal const float MaxSpotHeightFromSite = 1.2f;

        // Verdict for a snapped spot: the distance is measured from the ideal spot, the height from
        // the site.
        internal static RitualSpotVerdict EvaluateSpot(Vector3 ideal, Vector3 snapped, float siteHeight)
        {
            // This is the squared distance over all three axes, compared against the squared limit
            // to avoid a square root. For 1.5 m the limit is 2.25.
            var horizontal = (snapped - ideal).sqrMagnitude;
            if (horizontal > MaxSpotOffsetFromIdeal * MaxSpotOffsetFromIdeal)
            {
                return RitualSpotVerdict.TooFarFromIdeal;
            }

            // Height is checked as an absolute difference, so spots above and below the site are
            // treated alike. For example, a spot 1.3 m below the site is rejected.
            var vertical = snapped.y - siteHeight;
            if (vertical < 0f)
            {
                vertical = -vertical;
            }

            return vertical <= MaxSpotHeightFromSite
                ? RitualSpotVerdict.Accepted
                : RitualSpotVerdict.TooFarFromSiteHeight;
        }
    }
}
