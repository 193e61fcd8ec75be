/*
 * Pure decision rules for survey guidance: which target to guide to, whether its arrow shows,
 * where a joined copy counts as located, and when a remote grab keeps its position. No state is
 * shared between calls.
 */
namespace TelviVia.Contracts.Survey
{
    internal static class SurveyGuidanceRule
    {
        private const float GroundedSiteArrowRadiusScale = 1.35f;

        internal static SurveyGuide Choose(bool placed, bool inFactory, bool entranceKnown,
            bool openSiteAvailable)
        {
            if (placed) return SurveyGuide.Site;
            // A placed site wins even outside the factory, since it is checked first.
            if (!inFactory) return entranceKnown ? SurveyGuide.Entrance : SurveyGuide.None;
            return openSiteAvailable ? SurveyGuide.Site : SurveyGuide.None;
        }

        internal static bool ShowArrow(SurveyGuide guide, bool anyHeld, float flatDistance,
            float radius)
        {
            switch (guide)
            {
                case SurveyGuide.Entrance:
                    return true;
                case SurveyGuide.Site:
                    // With nothing held and radius 10, the arrow shows up to flat distance 13.5.
                    return anyHeld || flatDistance <= radius * GroundedSiteArrowRadiusScale;
                default:
                    return false;
            }
        }

        internal static bool JoinedCopyInFactory(bool carried, bool carrierInside, bool liesInside)
        {
            // A carried copy uses its carrier's location, not its own.
            return carried ? carrierInside : liesInside;
        }

        internal static bool RemoteGrabTakesWhereItIs(bool isServer, bool grabberIsLocal,
            bool sitesReady)
        {
            return !isServer && !grabberIsLocal && sitesReady;
        }
    }
}
