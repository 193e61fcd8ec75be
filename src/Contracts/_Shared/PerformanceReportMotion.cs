using System;

namespace TelviVia.Contracts._Shared;

// The position math of the report's sweep line, kept free of Unity types.
internal static class PerformanceReportMotion
{
    // The normalized position across the panel of a sweep's line at the given progress in [0,1]:
    // left to right for a forward pass, right to left for a reverse one. Progress is clamped.
    internal static float SweepPosition(float progress, int direction)
    {
        const float Start = 0.12f;
        const float End = 0.88f;
        // Travel is End minus Start, so a pass runs between 0.12 and 0.88 and leaves a margin at
        // each edge.
        const float Travel = 0.76f;
        float p = Math.Max(0f, Math.Min(1f, progress));
        // Direction 0 counts as forward; only negative values reverse.
        return direction >= 0 ? Start + (Travel * p) : End - (Travel * p);
    }
}
