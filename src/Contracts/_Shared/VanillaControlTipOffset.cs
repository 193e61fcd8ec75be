using UnityEngine;
using TMPro;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Shifts the vanilla control tip lines so they clear the contract card.
///
/// Each held line's anchoredPosition is captured once per engagement, offset by the same amount
/// from its captured original, and restored on release. Writes within a small epsilon of the
/// current value are skipped.
/// </summary>
internal sealed class VanillaControlTipOffset
{
    /// <summary>
    /// Skips writes smaller than a hundredth of a unit so the layout is not dirtied every frame by
    /// float noise.
    /// </summary>
    private const float WriteEpsilon = 0.01f;
    /// <summary>
    /// Scales at or below this are treated as degenerate; dividing by them would give a huge shift.
    /// </summary>
    private const float MinScreenPerLocal = 0.0001f;

    private TextMeshProUGUI[]? _lines;
    private UnityEngine.RectTransform[] _rects = System.Array.Empty<UnityEngine.RectTransform>();
    private Vector2[] _originals = System.Array.Empty<Vector2>();
    private int _count;
    private bool _engaged;

    internal bool IsEngaged => _engaged;

    /// <summary>
    /// The offset engages only when no UI root is present, the host is not torn down, the card is
    /// showing, and a positive reserved top was reported.
    /// </summary>
    internal static bool ShouldEngage(
        bool uiPresent, bool hostTornDown, bool cardShowing, float reservedTop) =>
        !uiPresent && !hostTornDown && cardShowing && reservedTop > 0f;

    /// <summary>
    /// Converts the stacked height above the card's top into a LOCAL upward shift for the held
    /// lines, by projecting it to screen space and clearing the tips panel's top edge from it.
    /// </summary>
    internal static float ShiftForFootprint(
        float stackedTop, float cardSpaceTopScreenY, float screenPerCardUnit,
        float tipTopScreenY, float screenPerTipLocal)
    {
        // No stacked height or an unusable card scale means nothing to clear.
        if (!IsFinite(stackedTop) || stackedTop <= 0f
            || !IsFinite(screenPerCardUnit) || screenPerCardUnit <= MinScreenPerLocal
            || !IsFinite(cardSpaceTopScreenY))
            return 0f;
        // The clear line sits stackedTop card units below the card's top; e.g. top 800, stacked
        // 100, scale 2 gives 600.
        return LocalShift(tipTopScreenY, cardSpaceTopScreenY - stackedTop * screenPerCardUnit,
            screenPerTipLocal);
    }

    /// <summary>
    /// Converts a screen distance between the tips panel's top edge and the clear line into
    /// the LOCAL upward shift that closes it, using one panel's screen-per-local conversion.
    /// Zero unless the panel actually overlaps the line - the shift is a clearance, never a
    /// drag toward it.
    /// </summary>
    internal static float LocalShift(
        float tipTopScreenY, float clearLineScreenY, float screenPerLocal)
    {
        if (!IsFinite(tipTopScreenY) || !IsFinite(clearLineScreenY) || !IsFinite(screenPerLocal)
            || screenPerLocal <= MinScreenPerLocal || tipTopScreenY <= clearLineScreenY)
            return 0f;
        // E.g. tip top 650, clear line 600 and 2 screen px per local unit give a 25-unit shift.
        return (tipTopScreenY - clearLineScreenY) / screenPerLocal;
    }

    internal static bool IsFinite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// The captured original of a held line, only while this offset is engaged and the rect is
    /// the one captured at that position.
    /// </summary>
    internal bool TryGetOriginal(int index, UnityEngine.RectTransform rect, out Vector2 original)
    {
        if (_engaged && index >= 0 && index < _count && rect != null
            && ReferenceEquals(_rects[index], rect))
        {
            original = _originals[index];
            return true;
        }

        original = default;
        return false;
    }

    /// <summary>
    /// Holds the tip lines by <paramref name="shift"/> units. A new capture is taken only when the
    /// held set changed; a null roster or a non-positive or non-finite shift restores and releases.
    /// </summary>
    internal void Apply(TextMeshProUGUI[]? lines, float shift)
    {
        // The negated comparison also sends NaN to Restore, since NaN > 0 is false.
        if (lines == null || !(shift > 0f))
        {
            Restore();
            return;
        }

        // Recapture only on a new roster or changed rects; otherwise the stored originals stay the
        // untouched positions.
        if (!_engaged || !ReferenceEquals(lines, _lines) || HeldLinesChanged(lines))
            Capture(lines);

        for (int i = 0; i < _count; i++)
        {
            var rect = _rects[i];
            if (rect == null)
                continue;

            var p = rect.anchoredPosition;
            // Always measured from the captured original, so repeated calls never accumulate
            // shift.
            float target = _originals[i].y - shift;
            if (Mathf.Abs(p.y - target) <= WriteEpsilon)
                continue;
            rect.anchoredPosition = new Vector2(p.x, target);
        }
    }

    /// <summary>Puts every held line back on its captured position and releases the engagement.</summary>
    internal void Restore()
    {
        for (int i = 0; i < _count; i++)
        {
            var rect = _rects[i];
            // Cleared while walking so no destroyed or stale rect is held after release.
            _rects[i] = null!;
            if (rect == null)
                continue;

            var p = rect.anchoredPosition;
            if (p.y != _originals[i].y)
                rect.anchoredPosition = new Vector2(p.x, _originals[i].y);
        }

        _count = 0;
        _lines = null;
        _engaged = false;
    }

    private bool HeldLinesChanged(TextMeshProUGUI[] lines)
    {
        if (lines.Length != _count)
            return true;

        for (int i = 0; i < _count; i++)
        {
            if (!ReferenceEquals(RectOf(lines[i]), _rects[i]))
                return true;
        }

        return false;
    }

    private void Capture(TextMeshProUGUI[] lines)
    {
        // Restore first so a swapped roster never captures an already-shifted position as the
        // untouched original.
        Restore();

        int n = lines.Length;
        // The arrays only grow, so slots past _count can hold old data; only the first _count are
        // read.
        if (_rects.Length < n)
        {
            _rects = new UnityEngine.RectTransform[n];
            _originals = new Vector2[n];
        }

        for (int i = 0; i < n; i++)
        {
            var rect = RectOf(lines[i]);
            _rects[i] = rect!;
            // A null line keeps a null rect slot, which Apply and Restore skip.
            _originals[i] = rect != null ? rect.anchoredPosition : default;
        }

        _count = n;
        _lines = lines;
        _engaged = true;
    }

    private static UnityEngine.RectTransform? RectOf(TextMeshProUGUI line)
        => line != null ? line.rectTransform : null;
}
