/*
 * Allows a warp only when neither its origin nor its landing point is observed, and exposes sample
 * heights for observer checks.
 */
namespace TelviVia.Escalations.Bundy
{
    internal static class BundyUnseenWarpPolicy
    {
        internal const float ObserverLowSampleHeight = 0.5f;
        internal const float ObserverHighSampleHeight = 1.6f;

        internal static bool MayWarp(bool originObserved, bool landingObserved)
        {
            return !originObserved && !landingObserved;
        }
    }
}
