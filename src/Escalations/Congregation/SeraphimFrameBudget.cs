/*
 * Holds the Seraphim's tuning constants and small pure checks, used to decide when aura and light
 * ticks run, whether the aura shows, and when renderer bounds or agent toggles apply.
 */
namespace TelviVia.Escalations.Congregation;


internal static class SeraphimFrameBudget
{
    internal const float AuraUpdateIntervalSeconds = 0.05f;
    internal const float AuraHideDistance = 120f;
    internal const float AuraShowDistance = AuraHideDistance - 10f;
    internal const float LightPulseIntervalSeconds = 0.05f;
    internal const float RendererBoundsMargin = 2f;
    internal const float MinUsableBoundsExtent = 0.01f;
    internal const double SamplerWindowSeconds = 10d;
    internal const double FinalFlushMinimumSeconds = 1d;

    internal static bool IsTickDue(float now, float lastTick, float interval) => (now - lastTick) >= interval;

    // Hysteresis: the aura stays visible while within 120m and, once hidden,
    // remains hidden until it comes back inside 110m.
    internal static bool ResolveAuraVisible(float sqrDistance, bool currentlyVisible)
        => currentlyVisible
            ? sqrDistance <= AuraHideDistance * AuraHideDistance
            : sqrDistance < AuraShowDistance * AuraShowDistance;

    internal static float ExpandExtent(float extent) => extent * 2f;

    internal static bool IsBoundsExtentUsable(float x, float y, float z)
        => IsExtentUsable(x) && IsExtentUsable(y) && IsExtentUsable(z);

    internal static bool ShouldTightenRendererBounds(bool rising, bool rootCorrectionActive, bool alreadyTightened)
        => !rising && !rootCorrectionActive && !alreadyTightened;

    /// <summary>
    /// True only when an enable request is made for an enemy that is still alive.
    /// </summary>
    internal static bool ShouldSuppressAgentEnable(bool enable, bool isEnemyDead) => enable && !isEnemyDead;

    /// <summary>
    /// NaN fails the comparison, so it counts as unusable.
    /// </summary>
    private static bool IsExtentUsable(float extent) => extent >= MinUsableBoundsExtent && !float.IsInfinity(extent);
}
