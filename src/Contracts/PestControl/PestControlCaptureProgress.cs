using System;

namespace TelviVia.Contracts.PestControl;

// Capture progress toward a required count, clamped to 1-8. A replicated
// total wins over the local fallback when present, and completion is
// reported only on the capture that crosses the required count.
internal static class PestControlCaptureProgress
{
    internal const int MinRequired = 1;
    internal const int MaxRequired = 8;

    internal static int ClampRequired(int required)
    {
        return Math.Min(MaxRequired, Math.Max(MinRequired, required));
    }

    internal static int ResolveRequired(int replicated, int fallback)
    {
        // Any replicated value of zero or less means not yet replicated, so the local fallback is
        // used.
        return replicated <= 0 ? ClampRequired(fallback) : ClampRequired(replicated);
    }

    internal static int ObjectiveComplete(int captured, int required)
    {
        var boundedRequired = ClampRequired(required);
        // Progress is clamped to 0..required, so over-capture never shows more than the target.
        return Math.Min(boundedRequired, Math.Max(0, captured));
    }

    internal static bool IsSatisfied(int captured, int required)
    {
        return captured >= ClampRequired(required);
    }

    internal static CaptureEvent Classify(int totalBefore, int totalAfter, int required)
    {
        var boundedRequired = ClampRequired(required);
        // Only the capture that crosses the target completes. For a target of 3, a 2→3 step gives
        // Completed, while 3→4 and 1→2 give Capture.
        if (totalBefore >= boundedRequired || totalAfter < boundedRequired)
        {
            return CaptureEvent.Capture;
        }
        return CaptureEvent.Completed;
    }

    internal enum CaptureEvent
    {
        Capture,
        Completed,
    }
}
