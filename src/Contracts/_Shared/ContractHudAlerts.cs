/*
 * Gathers alert lines and turns them into what the ticker belt shows and sounds. ContractHudAlerts
 * keeps a static list of timed posts that Collect prunes and emits as segments with no source.
 * ContractHudAlertText composes one contract objective into a line and an identity.
 * ContractHudAlertContent double-buffers the segment set, detects changes by identity and
 * lethality, and builds the rotated, colour-tagged pass string. ContractHudBeltCuePolicy maps
 * before and after belt state to cues, and ContractHudBeltEdgeTracker compares sourced segments
 * between calls to report additions, failures and progress.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// First-class comms-link alerts: timed segments the ticker belt runs alongside the
    /// active layers. Callers post condensed operator copy — several entries unroll onto the
    /// belt one after another. Posts carry a hold: reposting a live message refreshes it; after
    /// it lapses the entry retires cleanly.
    /// </summary>
    internal static class ContractHudAlerts
    {
        private struct Entry
        {
            internal string Text;
            internal bool Lethal;
            internal float ExpiresAt;
        }

        /// <summary>
        /// Shared by every caller; entries keep the order of their first post.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// Holds an entry for at least one second. Reposting identical text, compared ordinally,
        /// replaces its lethal flag and expiry in place, so its position stays. For example, a post
        /// at t=10 for 5 seconds expires at 15; a repost at 12 for 0.2 seconds expires at 13.
        /// </summary>
        internal static void Post(string text, float seconds, bool lethal = false)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // Unscaled time keeps holds running regardless of Time.timeScale.
            float now = Time.unscaledTime;
            float expires = now + Mathf.Max(1f, seconds);
            for (int index = 0; index < _entries.Count; index++)
            {
                Entry existing = _entries[index];
                if (string.Equals(existing.Text, text, StringComparison.Ordinal))
                {
                    _entries[index] = new Entry { Text = text, Lethal = lethal, ExpiresAt = expires };
                    return;
                }
            }
            _entries.Add(new Entry { Text = text, Lethal = lethal, ExpiresAt = expires });
        }

        internal static void Clear()
        {
            _entries.Clear();
        }

        /// <summary>
        /// Removes expired entries, walking backwards so RemoveAt does not skip any, then appends
        /// the rest as segments with no Key or Source. Their identity is therefore their text, and
        /// the belt treats them as posted alerts. Returns the number appended; the caller's list is
        /// not cleared.
        /// </summary>
        internal static int Collect(List<ContractHudAlertSegment> segments)
        {
            int added = 0;
            float now = Time.unscaledTime;
            for (int index = _entries.Count - 1; index >= 0; index--)
            {
                if (_entries[index].ExpiresAt <= now)
                {
                    _entries.RemoveAt(index);
                }
            }
            for (int index = 0; index < _entries.Count; index++)
            {
                segments.Add(new ContractHudAlertSegment { Text = _entries[index].Text, Lethal = _entries[index].Lethal });
                added++;
            }
            return added;
        }

        /// <summary>
        /// Appends only the texts, without expiry or lethal flags, and does not prune expired
        /// entries first.
        /// </summary>
        internal static void AppendSignature(StringBuilder sb)
        {
            for (int index = 0; index < _entries.Count; index++)
            {
                sb.Append("|A:").Append(_entries[index].Text);
            }
        }
    }

    /// <summary>
    /// One ticker segment: its text, an optional stable key and source, and the state the edge
    /// tracker watches.
    /// </summary>
    internal struct ContractHudAlertSegment
    {
        internal string Text;
        internal string Key;
        internal bool Lethal;
        internal string Source;
        internal bool Audible;
        internal bool Failed;
        internal int Progress;
        /// <summary>
        /// Falls back from Key to Text to an empty string; content and posted-alert tracking match
        /// segments by this value.
        /// </summary>
        internal string Identity => Key ?? Text ?? string.Empty;
    }

    /// <summary>
    /// One condensed alert line built from structured contract state. Feature modules own their
    /// objective model; Shared only turns a read-only snapshot of it into one plain ticker line.
    /// </summary>
    internal static class ContractHudAlertText
    {
        /// <summary>
        /// Composes "TITLE · [FAILED · ]TEXT" and appends "complete/total" for action objectives
        /// with more than one step, for example "T · Find 2/4". Two blacksite keys replace the text
        /// with a fixed state and drop the title; other blacksite keys shorten the title. Keys
        /// starting with "cult.broadcast." omit the title.
        /// </summary>
        internal static void Append(StringBuilder text, string title, in MoonContractObjective objective)
        {
            string key = objective.SignatureKey;
            string state = null;
            if (title == "BLACKSITE RETRIEVAL")
            {
                if (key == "blacksite.inbound" || key == "blacksite.none")
                {
                    state = "BLACKSITE SHIP INBOUND";
                }
                else if (key == "blacksite.deploying")
                {
                    state = "BLACKSITE TEAM DEPLOYING";
                }
                else
                {
                    title = "BLACKSITE";
                }
            }
            if (state == null && !key.StartsWith("cult.broadcast.", StringComparison.Ordinal))
            {
                text.Append(title ?? string.Empty).Append(" · ");
            }
            if (objective.IsFailed)
            {
                text.Append("FAILED · ");
            }
            text.Append(state ?? objective.Text ?? string.Empty);
            if (objective.Kind == MoonContractObjectiveKind.Action && objective.Total > 1)
            {
                text.Append(' ').Append(objective.Complete).Append('/').Append(objective.Total);
            }
        }

        /// <summary>
        /// The identity includes status and lethality, so a line that fails, completes or turns
        /// lethal counts as a different message, for example "T|key|active|lethal".
        /// </summary>
        internal static string Identity(string title, in MoonContractObjective objective, bool lethal)
        {
            string status = objective.IsFailed
                ? "|failed"
                : objective.IsComplete ? "|complete" : "|active";
            return (title ?? string.Empty) + "|" + objective.SignatureKey +
                status + (lethal ? "|lethal" : string.Empty);
        }
    }

    /// <summary>
    /// The belt's current segments. Tracks message identity between sets, keeps the newest
    /// (preferring a lethal one) segment in the lead, and builds the coloured pass text.
    /// </summary>
    internal sealed class ContractHudAlertContent
    {
        /// <summary>
        /// Current and incoming sets, swapped on each Set so that neither list is reallocated.
        /// </summary>
        private List<ContractHudAlertSegment> _segments = new List<ContractHudAlertSegment>(6);
        private List<ContractHudAlertSegment> _next = new List<ContractHudAlertSegment>(6);
        private readonly StringBuilder _builder = new StringBuilder(160);
        /// <summary>
        /// Identity of the segment drawn first in the pass; it persists across sets while that
        /// segment remains.
        /// </summary>
        private string _lead;

        internal string Pass { get; private set; } = string.Empty;
        internal bool MessageChanged { get; private set; }
        internal bool HasContent => _segments.Count != 0;
        internal bool HasLethal
        {
            get
            {
                for (var index = 0; index < _segments.Count; index++)
                {
                    if (_segments[index].Lethal)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Keeps only segments with non-blank text. The message counts as changed when the count
        /// differs or any incoming segment has no match of the same identity and lethality. The
        /// first new segment becomes the lead, unless a later new one is lethal and the current
        /// pick is not; new [A, B lethal, C lethal] leads with B.
        /// </summary>
        internal bool Set(System.Collections.Generic.IReadOnlyList<ContractHudAlertSegment> segments, string accentHex, string dangerHex)
        {
            _next.Clear();
            if (segments != null)
            {
                for (int index = 0; index < segments.Count; index++)
                {
                    if (!string.IsNullOrWhiteSpace(segments[index].Text))
                    {
                        _next.Add(segments[index]);
                    }
                }
            }
            MessageChanged = _next.Count != _segments.Count;
            int leadIndex = -1;
            for (int index = 0; index < _next.Count; index++)
            {
                if (Find(_segments, _next[index].Identity, _next[index].Lethal) < 0)
                {
                    MessageChanged = true;
                    if (leadIndex < 0 || (!_next[leadIndex].Lethal && _next[index].Lethal))
                    {
                        leadIndex = index;
                    }
                }
            }
            if (leadIndex >= 0)
            {
                _lead = _next[leadIndex].Identity;
            }
            (_segments, _next) = (_next, _segments);
            return Recolor(accentHex, dangerHex) || MessageChanged;
        }

        /// <summary>
        /// Rotates the segments so the lead comes first; if the lead has gone, index 0 becomes the
        /// lead. For [A,B,C] led by B, the order is B, C, A. Each segment is trimmed, uppercased,
        /// stripped of angle brackets so it cannot open rich-text tags, and wrapped in the accent
        /// colour, or the danger colour when failed. Returns false when the result equals the
        /// current Pass.
        /// </summary>
        internal bool Recolor(string accentHex, string dangerHex)
        {
            int leadIndex = 0;
            for (int index = 0; index < _segments.Count; index++)
            {
                if (string.Equals(_segments[index].Identity, _lead, StringComparison.Ordinal))
                {
                    leadIndex = index;
                    break;
                }
            }
            if (_segments.Count != 0)
            {
                _lead = _segments[leadIndex].Identity;
            }
            _builder.Clear();
            for (int index = 0; index < _segments.Count; index++)
            {
                if (index > 0)
                {
                    _builder.Append("   //   ");
                }
                ContractHudAlertSegment segment = _segments[(leadIndex + index) % _segments.Count];
                _builder.Append("<color=").Append(segment.Failed ? dangerHex : accentHex).Append('>');
                string message = segment.Text.Trim();
                for (int letter = 0; letter < message.Length; letter++)
                {
                    char glyph = message[letter];
                    switch (glyph)
                    {
                        case '<':
                            continue;
                        case '>':
                            continue;
                        default:
                            _builder.Append(char.ToUpperInvariant(glyph));
                            break;
                    }
                }
                _builder.Append("</color>");
            }
            if (EqualsBuilder(_builder, Pass))
            {
                return false;
            }
            Pass = _builder.ToString();
            return true;
        }

        internal void Clear()
        {
            _segments.Clear();
            _next.Clear();
            _builder.Clear();
            _lead = null;
            Pass = string.Empty;
            MessageChanged = false;
        }

        /// <summary>
        /// Both identity and lethality must match, so a lethal flip counts as a new segment.
        /// </summary>
        private static int Find(System.Collections.Generic.List<ContractHudAlertSegment> segments, string key, bool lethal)
        {
            for (int index = 0; index < segments.Count; index++)
            {
                if (segments[index].Lethal != lethal)
                {
                    continue;
                }
                if (string.Equals(segments[index].Identity, key, StringComparison.Ordinal))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Compares character by character, so an unchanged pass costs no string allocation.
        /// </summary>
        private static bool EqualsBuilder(StringBuilder builder, string text)
        {
            if (builder.Length != text.Length)
            {
                return false;
            }
            for (int index = 0; index < builder.Length; index++)
            {
                if (builder[index] != text[index])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Which cues a SetSegments call earns, from the belt's own before and after state: a first
    /// line enters, a lethal line turning on (including the tick it first unrolls) sounds its
    /// warning, and any other move is a message change.
    /// </summary>
    internal static class ContractHudBeltCuePolicy
    {
        /// <summary>
        /// Leaving the active state yields Hide. A first show yields Show and Escalate, plus
        /// Warning when lethal. An active belt escalates on a message change or when lethality
        /// turns on, and adds Warning whenever it is then lethal.
        /// </summary>
        internal static ContractHudBeltCues For(bool wasActive, bool isActive, bool messageChanged, bool wasLethal, bool isLethal)
        {
            if (!isActive)
            {
                return wasActive ? ContractHudBeltCues.Hide : ContractHudBeltCues.None;
            }
            ContractHudBeltCues cues = wasActive ? ContractHudBeltCues.None : ContractHudBeltCues.Show;
            if (!wasActive || messageChanged || (isLethal && !wasLethal))
            {
                cues |= isLethal ? ContractHudBeltCues.Warning | ContractHudBeltCues.Escalate : ContractHudBeltCues.Escalate;
            }
            return cues;
        }

        /// <summary>
        /// The steady tick's cue: only an active lethal ticker asks for a warning; message changes
        /// and arrivals cue through SetSegments instead.
        /// </summary>
        internal static ContractHudBeltCues Steady(bool isActive, bool isLethal)
        {
            return isActive && isLethal ? ContractHudBeltCues.Warning : ContractHudBeltCues.None;
        }
    }

    /// <summary>
    /// Remembers the belt's sourced lines and reports, per Observe call, what changed since the
    /// last one — segments matched by their source, so a reordered pass is not an arrival. Owns
    /// no presentation; the caller plays the resulting cue.
    /// </summary>
    internal sealed class ContractHudBeltEdgeTracker
    {
        /// <summary>
        /// Last observed failure and progress for one source.
        /// </summary>
        private struct Seen
        {
            internal bool Failed;
            internal int Progress;
        }

        /// <summary>
        /// Keyed by Source, with ordinal comparison; swapped with _next after each Observe call.
        /// </summary>
        private Dictionary<string, Seen> _seen = new Dictionary<string, Seen>(4, StringComparer.Ordinal);
        private Dictionary<string, Seen> _next = new Dictionary<string, Seen>(4, StringComparer.Ordinal);

        /// <summary>
        /// Skips segments without a Source and repeat segments with a source already seen in this
        /// call. A new source raises LineAdded, and Arrived when audible. A known audible source
        /// raises Failed on a false-to-true flip, or Advanced when it is not failed and its
        /// progress rose, for example 2 to 3. A source that disappears raises nothing.
        /// </summary>
        internal ContractHudBeltEdges Observe(System.Collections.Generic.IReadOnlyList<ContractHudAlertSegment> segments)
        {
            var edges = ContractHudBeltEdges.None;
            _next.Clear();
            if (segments != null)
            {
                for (int index = 0; index < segments.Count; index++)
                {
                    var segment = segments[index];
                    if (segment.Source == null || _next.ContainsKey(segment.Source))
                    {
                        continue;
                    }
                    _next.Add(segment.Source, new Seen { Failed = segment.Failed, Progress = segment.Progress });
                    if (!_seen.TryGetValue(segment.Source, out var previous))
                    {
                        edges |= ContractHudBeltEdges.LineAdded;
                        if (segment.Audible)
                        {
                            edges |= ContractHudBeltEdges.Arrived;
                        }
                    }
                    else if (segment.Audible)
                    {
                        if (segment.Failed && !previous.Failed)
                        {
                            edges |= ContractHudBeltEdges.Failed;
                        }
                        else if (!segment.Failed && segment.Progress > previous.Progress)
                        {
                            edges |= ContractHudBeltEdges.Advanced;
                        }
                    }
                }
            }
            (_seen, _next) = (_next, _seen);
            return edges;
        }

        internal void Reset()
        {
            _seen.Clear();
            _next.Clear();
        }
    }
}
