/*
 * Decides each poll while waiting for host placement readiness. Readiness wins first. At 20
 * seconds the wait ends in a degraded proceed. Before that, a log is due once the next log time is
 * reached; otherwise the wait simply continues.
 */
namespace TelviVia.Facility.Interior.Placement.Authored
{
    internal static class AuthoredPlacementReadinessPolicy
    {
        internal const float TimeoutSeconds = 20f;
        internal const float ProgressLogIntervalSeconds = 5f;

        /// <summary>
        /// Timeout beats logging. Example: 21 seconds while not ready gives ProceedDegraded. At 12
        /// seconds with the next log at 10, the result is LogAndWait.
        /// </summary>
        internal static AuthoredPlacementReadinessDisposition Evaluate(
            HostFacilityPlacementReadiness readiness,
            float elapsedSeconds,
            float nextProgressLogSeconds)
        {
            if (readiness.IsReady) {
                return AuthoredPlacementReadinessDisposition.Ready;
            }

            if (elapsedSeconds >= TimeoutSeconds) {
                return AuthoredPlacementReadinessDisposition.ProceedDegraded;
            }

            if (elapsedSeconds >= nextProgressLogSeconds) {
                return AuthoredPlacementReadinessDisposition.LogAndWait;
            }

            return AuthoredPlacementReadinessDisposition.Wait;
        }
    }
}
