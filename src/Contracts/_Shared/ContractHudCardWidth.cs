/*
 * Picks the card width from the widest line plus padding on both sides, rounding up to 40-unit
 * steps between 320 and 500. Zero, negative, NaN or infinite inputs count as 0. The tracker keeps
 * the last width and lets it shrink only on the first call after Rebound.
 */
using System;

namespace TelviVia.Contracts._Shared;

// Card width in card units, grown in fixed steps between a floor and a ceiling.
internal static class ContractHudCardWidth
{
    internal const float StepUnits = 40f;
    internal const float MinUnits = 320f;
    internal const float MaxUnits = 500f;
    internal const float ThemedCardWidth = 500f;

    // Without a rebound the card never shrinks below its previous width.
    internal static float Compute(float widestLine, float sidePadding, float previous, bool rebound)
    {
        // For example, 350 + 2 × 8 = 366 rounds up to 400, 266 stays at the floor of 320, and 520
        // rounds to 560 and is then capped at 500.
        float needed = Measured(widestLine) + 2f * Measured(sidePadding);
        float width = needed > MinUnits
                ? (float)(Math.Ceiling(needed / (double)StepUnits) * StepUnits)
                : MinUnits;
        // With a previous width of 440 and a new need of 400, the card stays at 440.
        if (!rebound && previous > width)
        {
            width = previous;
        }
        return Math.Min(width, MaxUnits);
    }

    /// <summary>
    /// For example, 400 - 2 × 8 - 20 leaves 364 units for text; the result never goes below 0.
    /// </summary>
    internal static float TextRoom(float cardWidth, float sidePadding, float indent)
            => Math.Max(0f, cardWidth - 2f * Measured(sidePadding) - Measured(indent));

    private static float Measured(float value)
            => value > 0f && !float.IsInfinity(value) ? value : 0f;
}

internal sealed class ContractHudCardWidthTracker
{
    /// <summary>
    /// Starts true, so the first Next may pick any width.
    /// </summary>
    private bool _rebound = true;

    internal float Current { get; private set; } = ContractHudCardWidth.MinUnits;

    internal void Rebound()
    {
        _rebound = true;
    }

    internal float Next(float widestLine, float sidePadding)
    {
        Current = ContractHudCardWidth.Compute(widestLine, sidePadding, Current, _rebound);
        // The rebound applies to one call only.
        _rebound = false;
        return Current;
    }
}
