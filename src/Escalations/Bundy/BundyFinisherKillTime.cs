namespace TelviVia.Escalations.Bundy;

/// <summary>Normalized kill time of each finisher body, clamped to the known body indices.</summary>
internal static class BundyFinisherKillTime
{
    private static readonly double[] NormalizedByBodyIndex = { 0.43333333333333335, 0.53, 0.7 };

    /// <summary>
    /// Out-of-range indices clamp to the nearest known body instead of throwing, so body 5 uses
    /// 0.7.
    /// </summary>
    internal static double Normalized(int bodyIndex) =>
        NormalizedByBodyIndex[bodyIndex <= 0 ? 0 : bodyIndex >= 2 ? 2 : bodyIndex];
}
