/*
 * Two runtime-writable custody toggles, plus the fixed take distance and retake backoff.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>Settings read by detached custody.</summary>
internal static class BlacksiteCustodySettings
{
    internal static bool EscortEnabled = true;
    internal static bool CustodyBrokenByKnockdown = true;
    internal const float CustodyTakeDistance = 1.2f;

    internal const float CustodyRetakeBackoffSeconds = 15f;
}
