/*
 * Pure float math for the card's arrival: the intro belt constants, the docked card's final
 * height, and an eased interpolation of position, scale, size and header pose between a start and
 * an end geometry over FlightSeconds. ContractHudArrivalState is an immutable flag that Begin
 * clears and Dock sets; ContentVisible requires that flag and availability together. No Unity
 * types appear here.
 */
using System;

namespace TelviVia.Contracts._Shared;

/// <summary>The belt intro and flight, separated from Unity.</summary>
internal static class ContractHudArrival
{
    internal const float IntroWidth = 600f;
    internal const float IntroHeight = 190f;
    internal const float IntroScale = 1.35f;

    internal const float WipeSeconds = 0.30f;
    internal const float HoldSeconds = 0.65f;
    internal const float FlightSeconds = 1.2f;

    /// <summary>
    /// Two flash frames only when the theme gives no intro time, meaning zero or negative.
    /// </summary>
    internal static int StockFlashFrames(float themeIntroSeconds) =>
            themeIntroSeconds > 0f ? 0 : 2;

    internal static bool ContentVisible(bool isSettled, bool available = true)
            => isSettled && available;

    /// <summary>
    /// For example, padding 16 + title 40 + gap 12 + body 60 + bottom 14 = 142; a minimum of 176
    /// wins, and 30 units of sections give 206.
    /// </summary>
    internal static float DockedHeight(
            float bodyHeight, float minimum, float topPadding, float titleHeight,
            float titleGap, float bottomPadding, float sectionsHeight)
            => ArrivalDestinationHeight(
                Math.Max(minimum, topPadding + titleHeight + titleGap + bodyHeight + bottomPadding),
                sectionsHeight);

    // Keep the settled card body at its measured height, then append sections below it.
    internal static float ArrivalDestinationHeight(float measuredBaseHeight, float sectionsHeight)
            => measuredBaseHeight + sectionsHeight;

    internal static ContractHudArrivalGeometry Flight(
            in ContractHudArrivalGeometry start,
            in ContractHudArrivalGeometry end,
            float elapsed)
    {
        // Elapsed time becomes a 0–1 fraction of 1.2 s, then smoothstep; at 0.3 s the raw value is
        // 0.25 and the eased value is 0.15625, and at 0.6 s both are 0.5.
        float raw = Math.Max(0f, Math.Min(1f, elapsed / FlightSeconds));
        float eased = raw * raw * (3f - 2f * raw);
        return new ContractHudArrivalGeometry(
                Lerp(start.X, end.X, eased), Lerp(start.Y, end.Y, eased),
                Lerp(start.Scale, end.Scale, eased), Lerp(start.Width, end.Width, eased),
                Lerp(start.Height, end.Height, eased), Lerp(start.HeaderPose, end.HeaderPose, eased));
    }

    private static float Lerp(float start, float end, float t) => start + (end - start) * t;
}

internal readonly struct ContractHudArrivalState
{
    internal bool IsSettled { get; }

    private ContractHudArrivalState(bool isSettled) => IsSettled = isSettled;

    /// <summary>
    /// Both ignore the current value and return a fresh state.
    /// </summary>
    internal ContractHudArrivalState Begin() => new(false);

    internal ContractHudArrivalState Dock() => new(true);
}

/// <summary>Card position, scale and size at one point of the arrival flight.</summary>
internal readonly struct ContractHudArrivalGeometry
{
    internal readonly float X, Y, Scale, Width, Height, HeaderPose;

    internal ContractHudArrivalGeometry(
            float x, float y, float scale, float width, float height, float headerPose)
    {
        X = x; Y = y; Scale = scale; Width = width; Height = height; HeaderPose = headerPose;
    }
}
