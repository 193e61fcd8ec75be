/*
 * Converts committed scrap value into burn seconds as value × rate, with negative values as zero
 * and a NaN, infinite or non-positive rate replaced by 0.6; for example, 50 gives 30.
 */
using System;

namespace TelviVia.Contracts.WasteDisposal;

internal static class WasteDisposalIncineratorRules
{
    internal const float DefaultBurnSecondsPerScrapValue = 0.6f;

    internal static float CalculateBurnDurationSeconds(int committedScrapValue, float secondsPerValue)
    {
        if (float.IsNaN(secondsPerValue) || float.IsInfinity(secondsPerValue) || secondsPerValue <= 0)
        {
            secondsPerValue = DefaultBurnSecondsPerScrapValue;
        }

        return (float)Math.Min(float.MaxValue, Math.Max(0, committedScrapValue) * (double)secondsPerValue);
    }
}
