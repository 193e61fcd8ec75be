using System;
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Per-stage timing around report assembly, with a severity policy for
/// logging the total.
/// </summary>
internal sealed class PerformanceReportAssemblyTiming
{
    private const double LogThresholdMilliseconds = 20.0;
    private const double WarnThresholdMilliseconds = 50.0;

    /// <summary>
    /// Indexed by (int)PerformanceReportStage; the enum order must match StageNames for Describe's
    /// labels to be right.
    /// </summary>
    private readonly double[] _stageMilliseconds = new double[StageNames.Length];
    /// <summary>
    /// This static initializer is textually after the instance field but runs before any instance
    /// exists, so StageNames.Length is valid there.
    /// </summary>
    private static readonly string[] StageNames = { "data", "resolve", "sprites", "panel", "cells", "theme", "show" };
    private double _frameMilliseconds;
    private double _frameMaxMilliseconds;
    private int _frames;

    internal static long Now()
    {
        return Stopwatch.GetTimestamp();
    }

    internal static double MillisecondsSince(long startTimestamp)
    {
        return (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
    }

    internal void Reset()
    {
        for (var index = 0; index < _stageMilliseconds.Length; index++)
        {
            _stageMilliseconds[index] = 0.0;
        }

        _frameMilliseconds = 0.0;
        _frameMaxMilliseconds = 0.0;
        _frames = 0;
    }

    internal void BeginFrame()
    {
        // Each frame's running sum starts at zero so frameMax records the heaviest single frame,
        // not the cumulative total.
        _frames++;
        _frameMilliseconds = 0.0;
    }

    internal void Add(PerformanceReportStage stage, double milliseconds)
    {
        _stageMilliseconds[(int)stage] += milliseconds;
        _frameMilliseconds += milliseconds;
        if (_frameMilliseconds > _frameMaxMilliseconds)
        {
            _frameMaxMilliseconds = _frameMilliseconds;
        }
    }

    internal long Lap(PerformanceReportStage stage, long startTimestamp)
    {
        var current = Stopwatch.GetTimestamp();
        // The returned timestamp is the start of the next stage, so consecutive laps cover the
        // time without gaps or overlap.
        Add(stage, (current - startTimestamp) * 1000.0 / Stopwatch.Frequency);
        return current;
    }

    internal double TotalMilliseconds
    {
        get
        {
            var total = 0.0;
            for (var index = 0; index < _stageMilliseconds.Length; index++)
            {
                total += _stageMilliseconds[index];
            }

            return total;
        }
    }

    /// <summary>
    /// Pure severity policy. More than 50 warns; more than 20 is Info when
    /// timing logging is enabled, None when not.
    /// </summary>
    internal static PerformanceReportLogLevel ResolveLevel(double milliseconds, bool timingLoggingEnabled)
    {
        // The warning ignores the logging switch: a total above 50 ms always warns, 20 to 50 ms
        // logs only when enabled, e.g. 30 ms disabled gives None.
        if (milliseconds > WarnThresholdMilliseconds)
        {
            return PerformanceReportLogLevel.Warning;
        }

        return timingLoggingEnabled && milliseconds > LogThresholdMilliseconds
            ? PerformanceReportLogLevel.Info
            : PerformanceReportLogLevel.None;
    }

    internal PerformanceReportLogLevel Level(bool timingLoggingEnabled)
    {
        return ResolveLevel(TotalMilliseconds, timingLoggingEnabled);
    }

    internal string Describe(int readbacks)
    {
        var largest = 0;
        // Ties keep the earlier stage because the comparison is strict.
        for (var index = 1; index < _stageMilliseconds.Length; index++)
        {
            if (_stageMilliseconds[index] > _stageMilliseconds[largest])
            {
                largest = index;
            }
        }

        return "[MoonContracts.Timing] Performance report assembled: "
            + string.Format("total={0:0.00}ms over {1} frame(s), ", TotalMilliseconds, _frames)
            + string.Format("largest={0} {1:0.00}ms, frameMax={2:0.00}ms; ", StageNames[largest], _stageMilliseconds[largest], _frameMaxMilliseconds)
            + string.Format("data={0:0.00} resolve={1:0.00} ", Stage(PerformanceReportStage.Data), Stage(PerformanceReportStage.Resolve))
            + string.Format("sprites={0:0.00} (readbacks={1}) ", Stage(PerformanceReportStage.Sprites), readbacks)
            + string.Format("panel={0:0.00} ", Stage(PerformanceReportStage.Panel))
            + string.Format("cells={0:0.00} ", Stage(PerformanceReportStage.Cells))
            + string.Format("theme={0:0.00} show={1:0.00}",
                Stage(PerformanceReportStage.Theme), Stage(PerformanceReportStage.Show));
    }

    private double Stage(PerformanceReportStage stage)
    {
        return _stageMilliseconds[(int)stage];
    }
}

/// <summary>
/// The report's audio policy: the clip each cue plays, its volume, and
/// peak-limited boosting of clip samples.
/// </summary>
internal static class PerformanceReportAudioPolicy
{
    private const float VanillaClipScale = 1f;
    internal const float DefaultReportCueBoost = 2f;
    internal const float MinReportCueBoost = 1f;
    internal const float MaxReportCueBoost = 4f;

    // Peak ceiling for boosted samples (1.0 = digital full scale).
    internal const float BoostPeakCeiling = 0.98f;

    internal static PerformanceReportClip Clip(PerformanceReportCue cue)
    {
        return cue switch
        {
            PerformanceReportCue.Settle => PerformanceReportClip.TipsHUD2,
            PerformanceReportCue.Grade => PerformanceReportClip.LevelUp,
            PerformanceReportCue.Failure => PerformanceReportClip.LevelDown,
            _ => PerformanceReportClip.ComputerBeep4,
        };
    }

    // Every cue plays at the vanilla clip scale.
    internal static float Gain(PerformanceReportCue cue)
    {
        return VanillaClipScale;
    }

    internal static float EffectiveVolume(float gain, bool enabled, float master)
    {
        // The negated comparison also treats a NaN master as silent.
        if (!enabled || !(master > 0f))
        {
            return 0f;
        }

        // Master is capped at 1, so a cue never plays above its gain.
        return gain * (master > 1f ? 1f : master);
    }

    internal static float ClampReportCueBoost(float boost)
    {
        // NaN or anything at most 1 becomes 1; above 4 becomes 4.
        return !(boost > MinReportCueBoost) ? MinReportCueBoost : boost > MaxReportCueBoost ? MaxReportCueBoost : boost;
    }

    /// <summary>
    /// Peak-limited amplification. Returns the gain actually applied (1 when
    /// boost is off or the clip is silent).
    /// </summary>
    internal static float ApplyBoost(float[] samples, float boost)
    {
        // The negated check also makes a NaN boost a no-op.
        if (samples == null || !(boost > 1f))
        {
            return 1f;
        }

        var peak = 0f;
        for (var index = 0; index < samples.Length; index++)
        {
            var magnitude = Math.Abs(samples[index]);
            if (magnitude > peak)
            {
                peak = magnitude;
            }
        }

        if (peak <= 0f)
        {
            return 1f;
        }

        // When the boost would pass full scale, gain is scaled so the peak reaches 0.98, but never
        // below 1; e.g. peak 0.7 with boost 2 gives 1.4.
        var applied = peak * boost > 1f ? Math.Max(1f, BoostPeakCeiling / peak) : boost;
        // Gain exactly 1 changes nothing, so the buffer is left untouched.
        if (applied == 1f)
        {
            return 1f;
        }

        for (var index = 0; index < samples.Length; index++)
        {
            samples[index] *= applied;
        }

        return applied;
    }
}
/// <summary>Parameters of the report-row cell solver. The solver unitises
/// every length by the row width/height it is handed.</summary>
internal readonly struct ReportCellLayoutTuning
{
    internal readonly float CellWidthPerCellHeight;
    internal readonly float Gap;
    internal readonly float GapMaxRowHeightFraction;
    internal readonly float GapMaxRowWidthFraction;
    internal readonly float VerticalMarginMin;
    internal readonly float VerticalMarginRowFraction;

    internal ReportCellLayoutTuning(
        float cellWidthPerCellHeight, float gap, float gapMaxRowHeightFraction,
        float gapMaxRowWidthFraction, float verticalMarginMin,
        float verticalMarginRowFraction)
    {
        CellWidthPerCellHeight = cellWidthPerCellHeight;
        Gap = gap;
        GapMaxRowHeightFraction = gapMaxRowHeightFraction;
        GapMaxRowWidthFraction = gapMaxRowWidthFraction;
        VerticalMarginMin = verticalMarginMin;
        VerticalMarginRowFraction = verticalMarginRowFraction;
    }
}

/// <summary>A cell's rectangle as 0-1 fractions of its row's dimensions.</summary>
internal readonly struct ReportCellRect
{
    internal readonly float MinX;
    internal readonly float MinY;
    internal readonly float MaxX;
    internal readonly float MaxY;

    internal ReportCellRect(float minX, float minY, float maxX, float maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }
}

/// <summary>
/// A report row's placed x-range: local coordinates measured from the rect
/// centre, the same frame AnchoredPositionForLocalCenter consumes.
/// </summary>
internal readonly struct ReportRowPlacement
{
    internal readonly float MinX;
    internal readonly float MaxX;
    internal readonly float Width;
    internal readonly float CenterX;

    internal ReportRowPlacement(float minX, float maxX, float width, float centerX)
    {
        MinX = minX;
        MaxX = maxX;
        Width = width;
        CenterX = centerX;
    }
}

/// <summary>
/// Vertical placement of one report row in rect-local coordinates.
/// <see cref="CenterY"/> is the row's centre; the footer line stack of
/// <see cref="FooterHeight"/> sits below the row and ends at
/// <see cref="FooterBottom"/>.
/// </summary>
internal readonly struct ReportRowVerticalPlacement
{
    internal readonly float Top;
    internal readonly float Height;
    internal readonly float FooterHeight;

    internal ReportRowVerticalPlacement(float top, float height, float footerHeight)
    {
        Top = top;
        Height = height;
        FooterHeight = footerHeight;
    }

    internal float CenterY
    {
        get { return Top - Height * 0.5f; }
    }

    internal float FooterBottom
    {
        get { return Top - Height - FooterHeight; }
    }
}
/// <summary>
/// Pure report-cell geometry. A row's cells share one gap and one width and
/// are centred vertically in the row's band; every output is a fraction of
/// the row, and all inputs are the solver's injected parameters.
/// </summary>
internal static class PerformanceReportCellLayout
{
    /// <summary>
    /// Fits a row into the viewport. The preferred span is clipped to the
    /// viewport (or replaced by it when nothing is left), its width is clamped
    /// to the declared range and to the viewport, and the row is centred as
    /// close to the preferred centre as the viewport allows. Returns false
    /// only when the viewport has no width.
    /// </summary>
    internal static bool TryFitRowToViewport(
        float preferredMinX,
        float preferredMaxX,
        float viewportMinX,
        float viewportMaxX,
        float rowWidthMin,
        float rowWidthMax,
        out ReportRowPlacement placement)
    {
        placement = default(ReportRowPlacement);

        var preferredStart = preferredMinX > viewportMinX ? preferredMinX : viewportMinX;
        var preferredEnd = preferredMaxX < viewportMaxX ? preferredMaxX : viewportMaxX;
        // A preferred span that lies fully outside the viewport falls back to the whole viewport.
        if (preferredEnd <= preferredStart)
        {
            preferredStart = viewportMinX;
            preferredEnd = viewportMaxX;
        }

        var viewport = viewportMaxX - viewportMinX;
        if (viewport <= 0f)
        {
            return false;
        }

        // The viewport cap runs after the declared range, so a narrow viewport wins over
        // rowWidthMin.
        var width = Clamp(preferredEnd - preferredStart, rowWidthMin, rowWidthMax);
        if (width > viewport)
        {
            width = viewport;
        }

        var leftMost = viewportMinX + width * 0.5f;
        var rightMost = viewportMaxX - width * 0.5f;
        // Viewport width is at least the row width, so leftMost never exceeds rightMost and the
        // clamp is well-formed.
        var centerX = Clamp((preferredStart + preferredEnd) * 0.5f, leftMost, rightMost);
        placement = new ReportRowPlacement(centerX - width * 0.5f, centerX + width * 0.5f, width, centerX);
        return true;
    }

    internal static float AnchoredPositionForLocalCenter(
        float localCenter, float parentSize, float parentPivot)
    {
        // Offset from the pivot to the parent's centre; e.g. pivot 0 and size 400 give 200, so
        // local 0 maps to anchored -200.
        var parentCenter = (0.5f - parentPivot) * parentSize;
        return localCenter - parentCenter;
    }

    /// <summary>
    /// Maps a sheet column to the same fraction of the placed row width.
    /// Returns the row-local x.
    /// </summary>
    internal static float SheetColumnToLocalX(
        float pixel, float sheetWidth, float rectMinX, float rectWidth)
    {
        // A zero or NaN sheet width maps every column to the left edge instead of dividing by
        // zero.
        return !(sheetWidth > 0f) ? rectMinX : rectMinX + pixel / sheetWidth * rectWidth;
    }

    /// <summary>
    /// Vertical twin of SheetColumnToLocalX: a sheet row offset measured from
    /// the sheet's top maps to the same fraction of the row's height from its
    /// top edge. Returns the rect-local y.
    /// </summary>
    internal static float SheetRowToLocalY(
        float rowFromTop, float sheetHeight, float rectMaxY, float rectHeight)
    {
        return !(sheetHeight > 0f) ? rectMaxY : rectMaxY - rowFromTop / sheetHeight * rectHeight;
    }

    /// <summary>
    /// Place one row inside its block. The row height is the smaller of the
    /// block's room (less the footer reserve) and the height for its width,
    /// clamped to the declared range. A <paramref name="centered"/> row puts
    /// the block's centre on the padded row's centre; otherwise the row's top
    /// is <c>blockTop</c> and it may grow down to <paramref name="floorY"/>.
    /// </summary>
    internal static ReportRowVerticalPlacement PlaceRowInBlock(
        float blockTop,
        float blockBottom,
        float heightForWidth,
        float footerReserve,
        float rowHeightMin,
        float rowHeightMax,
        bool centered,
        float floorY = float.NegativeInfinity,
        int footerLines = 1)
    {
        var footerHeight = FooterReserveFor(footerReserve, footerLines);
        var blockHeight = blockTop - blockBottom - footerHeight;
        var height = Clamp(
            blockHeight < heightForWidth ? blockHeight : heightForWidth, rowHeightMin, rowHeightMax);
        // A top-anchored row may extend down to floorY rather than stopping at the block's bottom.
        var availableHeight = centered ? blockHeight : blockTop - floorY - footerHeight;
        if (height > availableHeight)
        {
            // The height never drops below 1, even when the room left is smaller.
            height = availableHeight > 1f ? availableHeight : 1f;
        }

        var top = centered
            ? (blockTop + blockBottom) * 0.5f + (height + footerHeight) * 0.5f
            : blockTop;
        return new ReportRowVerticalPlacement(
            top,
            height,
            FooterReserveFor(footerReserve, footerLines));
    }

    /// <summary>The reserved height of an n-line footer stack: n * one band,
    /// at least one.</summary>
    internal static float FooterReserveFor(float lineReserve, int footerLines)
    {
        return lineReserve * (footerLines > 1 ? footerLines : 1);
    }

    /// <summary>
    /// One footer line's vertical band: line n sits n bands below the stack's
    /// top edge; offsets are negative, measured down from that edge.
    /// </summary>
    internal static void FooterLineOffsets(
        int line,
        float lineReserve,
        float gap,
        out float bottom,
        out float top)
    {
        var stackLine = line < 0 ? 0 : line;
        bottom = -lineReserve * (stackLine + 1);
        // The gap is taken off the top of each band; e.g. reserve 20 and gap 2 give line 1 the
        // band from -40 to -22.
        top = -lineReserve * stackLine - gap;
    }

    internal static ReportCellRect Solve(
        in ReportCellLayoutTuning tuning,
        float rowWidth,
        float rowHeight,
        int cellCount,
        int index)
    {
        var cells = cellCount > 1 ? cellCount : 1;
        // Counts and index are clamped so any input gives a rect inside the row.
        index = index < 0 ? 0 : index > cells - 1 ? cells - 1 : index;
        var width = rowWidth > 1f ? rowWidth : 1f;
        var height = rowHeight > 1f ? rowHeight : 1f;
        var gap = GapFor(in tuning, width, height, cells);
        var cellWidth = CellWidth(width, gap, cells);
        var slotX = (cellWidth + gap) * index;
        var bandHeight = BandHeight(in tuning, height);
        var idealHeight = tuning.CellWidthPerCellHeight > 0f
            ? cellWidth / tuning.CellWidthPerCellHeight
            : bandHeight;
        // The cell takes its ideal ratio height only when that fits the band; otherwise it fills
        // the band.
        var cellHeight = idealHeight > 0f && idealHeight < bandHeight ? idealHeight : bandHeight;
        var bandHalf = (height - cellHeight) * 0.5f / height;
        return new ReportCellRect(
            Clamp01(slotX / width),
            Clamp01(bandHalf),
            Clamp01((slotX + cellWidth) / width),
            Clamp01(1f - bandHalf));
    }

    /// <summary>
    /// Height a row must claim for its cells to keep their width-to-height
    /// ratio plus the vertical margins; the gap and margin rules are iterated
    /// three times.
    /// </summary>
    internal static float RowHeightForWidth(
        in ReportCellLayoutTuning tuning, float rowWidth, int cellCount)
    {
        if (cellCount <= 0 || tuning.CellWidthPerCellHeight <= 0f)
        {
            return 0f;
        }

        var width = rowWidth > 1f ? rowWidth : 1f;
        // Starts from a square guess; three fixed-point passes refine the height, since gap and
        // margin both depend on it.
        var height = width;
        for (var pass = 0; pass < 3; pass++)
        {
            var gap = GapFor(in tuning, width, height, cellCount);
            height = CellWidth(width, gap, cellCount) / tuning.CellWidthPerCellHeight
                + 2f * VerticalMargin(in tuning, height);
        }

        return height;
    }

    private static float CellWidth(float rowWidth, float gap, int cellCount)
    {
        var width = (rowWidth - gap * (cellCount - 1)) / cellCount;
        return width > 1f ? width : 1f;
    }

    internal static float BandHeight(in ReportCellLayoutTuning tuning, float rowHeight)
    {
        var height = rowHeight > 1f ? rowHeight : 1f;
        var band = height - 2f * VerticalMargin(in tuning, height);
        // When margins would leave a band of 1 or less, the whole row height is used as the band.
        return band > 1f ? band : height;
    }

    private static float VerticalMargin(in ReportCellLayoutTuning tuning, float rowHeight)
        => rowHeight * tuning.VerticalMarginRowFraction > tuning.VerticalMarginMin
            ? rowHeight * tuning.VerticalMarginRowFraction
            : tuning.VerticalMarginMin;

    private static float GapFor(
        in ReportCellLayoutTuning tuning, float rowWidth, float rowHeight, int cellCount)
    {
        if (cellCount < 2)
        {
            return 0f;
        }

        var gap = tuning.Gap;
        var heightCap = rowHeight * tuning.GapMaxRowHeightFraction;
        // The height cap is applied before the width cap, so the width cap always has the last
        // say.
        if (heightCap < gap)
        {
            gap = heightCap;
        }
        if (gap < 0f)
        {
            gap = 0f;
        }

        var widthCap = rowWidth * tuning.GapMaxRowWidthFraction;
        if (gap * (cellCount - 1) > widthCap)
        {
            // Gaps are shrunk evenly so their total equals the width share; e.g. width 100,
            // fraction 0.1 and 4 cells gives a gap of 10/3 each.
            gap = widthCap / (cellCount - 1);
        }

        return gap;
    }

    private static float Clamp(float value, float min, float max)
        => value < min ? min : value > max ? max : value;

    private static float Clamp01(float value)
        => value < 0f ? 0f : value > 1f ? 1f : value;
}
