/*
 * Paints short-lived feedback cues onto a TextMeshPro text by editing its generated mesh: a light
 * sweep across a row, a pulse on the row's key word, a rolling counter and a failure glow.
 * Objective readings go through Observe into a feedback tracker, which keeps each row's cue start
 * times. Rendered lines are matched back to tracked rows as character spans, which are remapped
 * whenever the text re-renders or the tracker's rows change. Painting happens in the text's
 * pre-render hook on the mesh just generated, and in Tick, which first puts back base vertices and
 * colors and then pushes the edited mesh.
 */
namespace TelviVia.Contracts._Shared;

using System.Collections.Generic;
using TMPro;
using UnityEngine;

// Draws the per-row feedback cues (reveal sweep, word pulse, counter roll,
// failure glow) directly into a TMP text's vertex colors and positions,
// both from the text's pre-render hook and from an explicit tick.
internal sealed class ContractHudRowCueRenderer
{
    private readonly TMP_Text _text;
    /// <summary>
    /// Owned here, so its row indices are what every span's Row field points into.
    /// </summary>
    private readonly ContractHudRowFeedbackTracker _tracker = new();
    private readonly List<RowSpan> _spans = new(4);
    /// <summary>
    /// Whether the mesh currently holds painted cue colors or offsets that a rebuild or restore
    /// pass must undo.
    /// </summary>
    private bool _applied;
    /// <summary>
    /// Set by every re-render, since a new layout can move characters even when no tracked row
    /// changed.
    /// </summary>
    private bool _spansDirty = true;
    /// <summary>
    /// Starts at -1 so the first refresh always maps, whatever revision the tracker is at.
    /// </summary>
    private int _spanRevision = -1;

    // The step cue decided by the tracker's most recent observation.
    internal ContractHudStepCue StepCueThisObserve => _tracker.StepCueThisObserve;

    internal ContractHudRowCueRenderer(TMP_Text text)
    {
        _text = text;
        // A null text is tolerated: no hook is registered, and Tick reports work without drawing
        // anything.
        if (_text != null) _text.OnPreRenderText += OnPreRenderText;
    }

    /// <summary>
    /// Unscaled time keeps cue timings running when Unity's time scale is changed or set to zero.
    /// </summary>
    internal void Observe(IReadOnlyList<MoonContractObjective> rows, bool seedOnly)
        => _tracker.Observe(rows, Time.unscaledTime, seedOnly);

    // Play one row's reveal sweep right away, independent of the tick cadence.
    internal bool PlayRevealSweep(string key, float now) =>
        _tracker.PlayRevealSweep(key, now);

    // Drop every row's memory and leave the text untouched.
    internal void Clear()
    {
        _tracker.Clear();
        _spans.Clear();
        _spansDirty = true;
        Glow = 0f;
        GlowIsFailure = false;
        // Flagging the properties as changed makes the text regenerate its mesh, dropping any cue
        // colors still painted on it.
        if (_applied && _text != null) _text.havePropertiesChanged = true;
        _applied = false;
    }

    // Returns false when there is nothing to draw.
    internal bool Tick(float now)
    {
        bool animating = _tracker.IsAnimating(now);
        // Keeps going while a cue is painted or the glow is above zero, so the final restore pass
        // can clear them after animation stops.
        if (!animating && !_applied && Glow <= 0f) return false;
        if (_text == null || !_text.isActiveAndEnabled)
        {
            // The text rebuilds its mesh from scratch on every render; make sure
            // a later enable triggers one so nothing is left painted.
            if (_applied && _text != null) _text.havePropertiesChanged = true;
            _applied = false;
            Glow = 0f;
            GlowIsFailure = false;
            return true;
        }

        TMP_TextInfo info = _text.textInfo;
        // A pending rebuild would overwrite anything drawn now; the pre-render hook paints the new
        // mesh, and true is returned so the caller keeps ticking.
        if (info == null || info.characterInfo == null || info.meshInfo == null
            || _text.havePropertiesChanged) return true;

        RefreshSpans(info);
        UpdateGlow(now);
        // Tick edits the mesh in place without regenerating it, so the last pass's changes must be
        // undone before this one is applied.
        Draw(info, now, restore: true);
        _text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
        // Once the tracker stops animating, every cue window has run out, so this pass leaves base
        // colors and the next tick can exit early.
        _applied = animating;
        return true;
    }

    // The strongest completion or failure glow across the mapped rows.
    internal float Glow { get; private set; }
    internal bool GlowIsFailure { get; private set; }

    // Whether failed rows flash their glow color into the text.
    internal bool FailureFlash { get; set; }

    // ────────────────── mesh hook ──────────────────

    private void OnPreRenderText(TMPro.TMP_TextInfo info)
    {
        // Every re-render can change the character layout; remap the spans.
        _spansDirty = true;
        float now = Time.unscaledTime;
        // When nothing is animating, the newly generated mesh is already plain, so nothing counts
        // as painted.
        if (!_tracker.IsAnimating(now)) { _applied = false; return; }
        RefreshSpans(info);
        // No restore is needed here because the mesh was just built from the character data.
        Draw(info, now, restore: false);
        _applied = true;
    }

    // ────────────────── span mapping ──────────────────

    private void RefreshSpans(TMP_TextInfo info)
    {
        // Spans hold tracker row indices, so they go stale once a row joins, leaves or changes
        // text, as well as after a re-render.
        if (!_spansDirty && _spanRevision == _tracker.Revision) return;
        _spansDirty = false;
        _spanRevision = _tracker.Revision;

        _spans.Clear();
        TMP_CharacterInfo[] chars = info.characterInfo;
        if (_tracker.Count == 0 || chars == null) return;

        int count = Mathf.Min(info.characterCount, chars.Length);
        int lineStart = 0;
        // The bound includes count so that the last line, which has no trailing newline, still
        // gets mapped. Only '\n' splits lines, so a row that wraps onto several lines stays one
        // span.
        for (int i = 0; i <= count; i++)
        {
            if (i < count && chars[i].character != '\n') continue;
            MapLine(chars, lineStart, i);
            lineStart = i + 1;
        }
    }

    // Match one rendered line to a tracked row: the longest tracked text that
    // is a prefix of the line with a word boundary after it names the row.
    private void MapLine(TMP_CharacterInfo[] chars, int start, int end)
    {
        // Skip a leading "[x]" tag whose opening bracket is fully transparent.
        int offset = start;
        // Three characters are needed for the bracket, the mark and the closing bracket.
        if (end - start >= 3 && chars[start].character == '['
            && chars[start + 2].character == ']' && chars[start].color.a == 0)
            offset = start + 3;

        int best = -1;
        int bestLength = 0;
        for (int i = 0; i < _tracker.Count; i++)
        {
            string text = _tracker[i].Last.Text;
            // Texts no longer than the best match so far cannot win. For a line "Find the key
            // 1/3", the tracked texts "Find" and "Find the key" both match, and the longer one
            // names the row.
            if (string.IsNullOrEmpty(text) || text.Length <= bestLength) continue;
            if (!StartsWithPhrase(chars, offset, end, text)) continue;
            best = i;
            bestLength = text.Length;
        }
        if (best < 0) return;

        ContractHudRowState state = _tracker[best];
        var span = new RowSpan
        {
            Row = best,
            Start = offset,
            End = end,
            WordStart = -1,
            WordEnd = -1,
            NumeratorStart = -1,
            NumeratorEnd = -1,
            DenominatorStart = -1,
            DenominatorEnd = -1,
        };

        // The word offsets are added to the line's start, which assumes each character of the row
        // text becomes one rendered character.
        if (ContractHudWordPulse.TryGetKeyWord(state.Last.Text,
            out int wordOffset, out int wordLength))
        {
            span.WordStart = offset + wordOffset;
            span.WordEnd = span.WordStart + wordLength;
        }
        // When no counter is found, the span's counter fields stay -1, and no index can fall in an
        // empty -1..-1 range.
        if (ContractHudRowFeedback.ShowsCounter(state.Last))
            FindCounter(chars, offset, end, ref span);

        _spans.Add(span);
    }

    private static bool StartsWithPhrase(TMP_CharacterInfo[] chars, int from, int end, string text)
    {
        int length = text.Length;
        if (from + length > end) return false;
        for (int i = 0; i < length; i++)
            if (chars[from + i].character != ContractHudRowFeedback.EscapedChar(text[i])) return false;
        // A space or the end of the line must follow, so "Find" does not match a line that begins
        // "Findings".
        return from + length == end || chars[from + length].character == ' ';
    }

    // Rendered counters are "N/M" read from the line's tail: digits, the slash,
    // the numerator's bracketing space, then the action text.
    private static void FindCounter(TMP_CharacterInfo[] chars, int start, int end, ref RowSpan span)
    {
        int denominatorEnd = end;
        int denominatorStart = denominatorEnd;
        while (denominatorStart > start && char.IsDigit(chars[denominatorStart - 1].character)) denominatorStart--;
        // For "Collect cores 3/5", the digit run is "5"; a run that is empty or that reaches the
        // line's start is rejected.
        if (denominatorStart == denominatorEnd || denominatorStart <= start) return;
        if (chars[denominatorStart - 1].character != '/') return;

        int slash = denominatorStart - 1;
        int numeratorStart = slash;
        while (numeratorStart > start && char.IsDigit(chars[numeratorStart - 1].character)) numeratorStart--;
        if (numeratorStart == slash || numeratorStart <= start) return;
        // Without the space before it, the number belongs to a word rather than to a counter, so
        // no span fields are set.
        if (chars[numeratorStart - 1].character != ' ') return;

        span.NumeratorStart = numeratorStart;
        span.NumeratorEnd = slash;
        span.DenominatorStart = denominatorStart;
        span.DenominatorEnd = denominatorEnd;
    }

    // ────────────────── colors ──────────────────

    private void UpdateGlow(float now)
    {
        float level = 0f;
        bool failed = false;
        for (int i = 0; i < _spans.Count; i++)
        {
            ContractHudRowState state = _tracker[_spans[i].Row];
            float value = ContractHudRowFeedback.GlowLevel(now - state.GlowAt);
            // Ties keep the earlier row, and the failure flag always comes from the row that gave
            // the strongest level.
            if (value <= level) continue;
            level = value;
            failed = state.Cue == ContractHudRowCue.Fail;
        }
        Glow = level;
        GlowIsFailure = failed;
    }

    private void Draw(TMP_TextInfo info, float now, bool restore)
    {
        TMP_CharacterInfo[] chars = info.characterInfo;
        TMP_MeshInfo[] meshes = info.meshInfo;
        int count = Mathf.Min(info.characterCount, chars.Length);

        if (restore)
            for (int i = 0; i < count; i++)
            {
                // Puts back the vertex positions and colors stored in the character data, undoing
                // offsets and tints from the previous Tick.
                if (chars[i].isVisible) Restore(chars, meshes, i);
            }
        if (_spans.Count == 0) return;

        Color32 white = ContractUiTheme.White;
        Color32 danger = ContractUiTheme.Danger;

        for (int s = 0; s < _spans.Count; s++)
        {
            RowSpan span = _spans[s];
            ContractHudRowState state = _tracker[span.Row];

            float sweepAge = now - state.SweepAt;
            bool sweeping = sweepAge >= 0f && sweepAge < ContractHudRowFeedback.SweepSeconds;
            float modulation = ContractHudRowFeedback.WordModulation(now, state.WordAt,
                ContractHudWordPulse.IsActive(state.Key, now));
            float rollProgress = ContractHudRowFeedback.RollProgress(now - state.RollAt);
            bool rolling = rollProgress < 1f;
            float glow = FailureFlash && state.Cue == ContractHudRowCue.Fail
                ? ContractHudRowFeedback.GlowLevel(now - state.GlowAt) * 0.75f : 0f;
            if (!sweeping && modulation == 0f && !rolling && glow <= 0f) continue;

            int rowEnd = Mathf.Min(span.End, count);

            float xMin = 0f;
            // These defaults are used only when no sweep runs; they are never used as a divisor.
            float width = 1f;
            if (sweeping) MeasureRow(chars, span.Start, rowEnd, out xMin, out width);

            // At the start of a roll, progress is 0, so with a font size of 20 the lift is 0.55 ×
            // 20 = 11 units. A rising count starts 11 units low and climbs into place, while a
            // falling count starts 11 units high.
            float lift = rolling
                ? (1f - rollProgress) * ContractHudRowFeedback.RollTravel * _text.fontSize * (state.RollDirection > 0 ? -1f : 1f)
                : 0f;

            for (int i = span.Start; i < rowEnd; i++)
            {
                if (!chars[i].isVisible) continue;

                // Word and counter ranges are half-open; for spans with no key word or counter
                // they are -1..-1 and so never match.
                bool wordChar = modulation != 0f
                    && i >= span.WordStart && i < span.WordEnd;
                bool counterChar = rolling && ((state.RollComplete
                        && i >= span.NumeratorStart && i < span.NumeratorEnd)
                    || (state.RollTotal
                        && i >= span.DenominatorStart && i < span.DenominatorEnd));

                if (sweeping || wordChar || counterChar || glow > 0f)
                {
                    int vertex = chars[i].vertexIndex;
                    // Glow pulls a character toward the danger color, unless it is already drawn
                    // in that color, in which case it is pulled toward white so the flash still
                    // shows.
                    Color32 wordTarget = SameInk(chars[i].color, danger) ? white : danger;
                    Color32[] colors = meshes[chars[i].materialReferenceIndex].colors32;
                    Vector3[] vertices = meshes[chars[i].materialReferenceIndex].vertices;

                    for (int corner = 0; corner < 4; corner++)
                    {
                        Color32 color = colors[vertex + corner];

                        if (wordChar)
                            color = modulation > 0f
                                ? Toward(color, white, modulation * ContractHudRowFeedback.WordBrighten)
                                : Scale(color, 1f + modulation * ContractHudRowFeedback.WordDim);

                        if (sweeping)
                        {
                            // The character's corner x value as a fraction of the row's measured
                            // width, from 0 at the left edge to 1 at the right edge, which is the
                            // position the sweep weight expects.
                            float position = (vertices[vertex + corner].x - xMin) / width;
                            float weight = ContractHudRowFeedback.SweepWeight(sweepAge, position);
                            if (weight > 0f) color = Toward(color, white, weight * ContractHudRowFeedback.SweepStrength);
                        }

                        if (glow > 0f) color = Toward(color, wordTarget, glow);

                        if (counterChar)
                        {
                            // Alpha scales with progress, so the changed digits fade in while they
                            // slide into place.
                            color.a = (byte)(color.a * rollProgress);
                            vertices[vertex + corner].y += lift;
                        }

                        colors[vertex + corner] = color;
                    }
                }
            }
        }
    }

    private static void Restore(TMP_CharacterInfo[] chars, TMP_MeshInfo[] meshes, int i)
    {
        int vertex = chars[i].vertexIndex;
        Vector3[] vertices = meshes[chars[i].materialReferenceIndex].vertices;
        Color32[] colors = meshes[chars[i].materialReferenceIndex].colors32;
        // Corners are written in TMP's quad order: bottom-left, top-left, top-right, bottom-right.
        vertices[vertex] = chars[i].vertex_BL.position;
        vertices[vertex + 1] = chars[i].vertex_TL.position;
        vertices[vertex + 2] = chars[i].vertex_TR.position;
        vertices[vertex + 3] = chars[i].vertex_BR.position;
        colors[vertex] = chars[i].vertex_BL.color;
        colors[vertex + 1] = chars[i].vertex_TL.color;
        colors[vertex + 2] = chars[i].vertex_TR.color;
        colors[vertex + 3] = chars[i].vertex_BR.color;
    }

    private static bool SameInk(Color32 a, Color32 b)
        => Mathf.Abs(a.r - b.r) <= 2 && Mathf.Abs(a.g - b.g) <= 2 && Mathf.Abs(a.b - b.b) <= 2;

    private static void MeasureRow(TMP_CharacterInfo[] chars, int start, int end, out float xMin, out float width)
    {
        float min = float.MaxValue;
        float max = float.MinValue;
        for (int i = start; i < end; i++)
        {
            if (!chars[i].isVisible) continue;
            min = Mathf.Min(min, chars[i].vertex_BL.position.x);
            max = Mathf.Max(max, chars[i].vertex_TR.position.x);
        }
        xMin = min <= max ? min : 0f;
        // With no visible characters, min stays above max, so the fallback xMin is 0 and the width
        // becomes 1, which avoids dividing by zero.
        width = Mathf.Max(1f, max - min);
    }

    private static Color32 Toward(Color32 color, Color32 target, float amount)
    {
        Color32 toward = Color32.Lerp(color, target, amount);
        // The cue changes hue only, so a character's transparency, including a hidden tag bracket,
        // is kept.
        toward.a = color.a;
        return toward;
    }

    private static Color32 Scale(Color32 color, float factor) => new(
        (byte)(color.r * factor), (byte)(color.g * factor), (byte)(color.b * factor), color.a);

    /// <summary>
    /// Holds half-open character index ranges into the text's character info, with -1 marking a key
    /// word or counter that is absent.
    /// </summary>
    private struct RowSpan
    {
        internal int Row;
        internal int Start;
        internal int End;
        internal int WordStart;
        internal int WordEnd;
        internal int NumeratorStart;
        internal int NumeratorEnd;
        internal int DenominatorStart;
        internal int DenominatorEnd;
    }
}
