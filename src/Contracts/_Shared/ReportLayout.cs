using System;
using UnityEngine;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// A rectangle by its edges: RectTransform offsets, or bounds in a coordinate root.
/// </summary>
internal readonly struct ReportRect
{
    internal readonly float MinX;
    internal readonly float MinY;
    internal readonly float MaxX;
    internal readonly float MaxY;

    internal ReportRect(float minX, float minY, float maxX, float maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }
}

/// <summary>
/// The performance report's shared layout rules: the cell solver's tuning, the sanity limit for
/// measured bounds, the note labels' rect and right-edge wall, and where the revised quota's arrow
/// sits in its cell.
/// </summary>
internal static class ReportLayout
{
    // Cells are wider than tall; the gap shrinks with a short or narrow row, and the row keeps a
    // small margin above and below its cells.
    internal static readonly ReportCellLayoutTuning CellLayout = new ReportCellLayoutTuning(
        cellWidthPerCellHeight: 1.6f,
        gap: 6f,
        gapMaxRowHeightFraction: 0.1f,
        gapMaxRowWidthFraction: 0.05f,
        verticalMarginMin: 4f,
        verticalMarginRowFraction: 0.08f);

    // The arrow takes the right end of the revised quota cell, centred vertically.
    internal static readonly Vector2 RevisedQuotaArrowAnchorMin = new Vector2(0.82f, 0.3f);
    internal static readonly Vector2 RevisedQuotaArrowAnchorMax = new Vector2(0.96f, 0.7f);

    // Measured bounds may be up to twice the canvas's larger side before they count as broken.
    private const float ReasonableCanvasSpans = 2f;

    // A label reaching less than this past the wall is left where it is.
    private const float NoteClampToleranceUnits = 0.5f;

    internal static float MaxReasonableSpan(float canvasWidth, float canvasHeight)
    {
        return Math.Max(canvasWidth, canvasHeight) * ReasonableCanvasSpans;
    }

    // Non-finite, empty or oversized spans are not reasonable.
    internal static bool IsReasonableSpan(float width, float height, float maxSpan)
    {
        return width > 0f && height > 0f
            && !float.IsInfinity(width) && !float.IsInfinity(height)
            && width <= maxSpan && height <= maxSpan;
    }

    /// <summary>
    /// The note rect's offsets as captured before vanilla padded them on a size refit, so each
    /// refit starts again from the same rect.
    /// </summary>
    internal static ReportRect ReclaimedNoteRect(ReportRect original)
    {
        return new ReportRect(original.MinX, original.MinY, original.MaxX, original.MaxY);
    }

    internal static bool NoteClampPullsBack(float minX, float maxX, float limit)
    {
        return maxX > limit + NoteClampToleranceUnits && minX < maxX;
    }
}
