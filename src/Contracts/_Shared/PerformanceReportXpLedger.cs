/*
 * Holds one snapshot of XP source rows per player and composes each player's note block for the
 * performance report. RecordSources checks a batch of parallel key, label and amount arrays
 * against a declared total and stores the accepted per-player rows; Save and Restore copy the
 * whole table out and back. ComposeNotes merges those rows with the company's candidate notes,
 * ranks them by priority and then by amount, and fills up to three body lines under a "Notes:"
 * header, testing each addition with a caller-supplied height function. It parses a foreign note
 * for a cause of death, which takes the survival line, and for a lone starred joke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelviVia.Contracts._Shared
{
    public static class PerformanceReportXpLedger
    {
        public const int ProtocolVersion = 1;
        public const int LabelBudgetChars = 19;

        internal const string NotesHeader = "Notes:";

        /// <summary>
        /// Counts body lines only; the header is not included.
        /// </summary>
        internal const int MaxNoteLines = 3;

        // One snapshot per player: a batch replaces the player's earlier snapshot, or is
        // rejected whole and leaves it untouched.
        public static bool RecordSources(
            int playerIndex, string[] keys, string[] labels, int[] amounts, int total)
        {
            // Mismatched array lengths, a negative player index or a negative total reject the
            // batch before any row is read.
            if (playerIndex < 0 || keys == null || labels == null || amounts == null
                || keys.Length != labels.Length || keys.Length != amounts.Length || total < 0)
                    return false;
            var accepted = new List<PerformanceReportNoteEntry>();
            // Rows with no key, no positive amount, or (for per-player rows) no label are
            // skipped; duplicate keys count once. Crew-wide rows only count toward the sum.
            long accountedXp = 0;
            var accountedKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < keys.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(keys[i]) || amounts[i] <= 0) continue;
                bool crewWide = IsCrewWideKey(keys[i]);
                if (!crewWide && string.IsNullOrWhiteSpace(labels[i])) continue;
                // Duplicates are compared ordinally, so keys that differ only in case count
                // separately, and the first valid row for a key wins.
                if (!accountedKeys.Add(keys[i])) continue;
                if (crewWide)
                {
                    accountedXp += amounts[i];
                    continue;
                }
                // Rows keyed "contract." rank above other rows (priority 100 against 80); both
                // stay below the survival threshold of 900.
                bool contract = keys[i].StartsWith("contract.", StringComparison.Ordinal);
                accepted.Add(new PerformanceReportNoteEntry(
                    label: labels[i],
                    amount: amounts[i],
                    priority: contract ? 100 : 80));
            }
            // The sums use long so large amounts cannot wrap. Example: rows of 40 and 30 plus a
            // crew-wide 20 make 90, which is accepted with total 100 and rejected with total 80.
            long accountedTotal = 0;
            foreach (var source in accepted)
                accountedTotal += source.Amount;
            // Rows summing past the total reject the whole batch.
            if (accountedTotal + accountedXp > total)
                return false;

            Players[playerIndex] = new Snapshot(accepted, total);
            return true;
        }

        private static bool IsCrewWideKey(string key)
        {
            return key.StartsWith(PerformanceReportXpAmounts.LineKeys.CrewWidePrefix,
                                  StringComparison.OrdinalIgnoreCase);
        }

        public static void Clear(string reason = null)
        {
            Players.Clear();
        }

        internal static SavedState Save()
        {
            // The dictionary is copied, but the Snapshot objects are shared; they are read-only,
            // so later batches replace them instead of changing them.
            return new SavedState(new Dictionary<int, Snapshot>(Players));
        }

        // Restore copies the saved entries back, so the SavedState itself stays unchanged.
        internal static void Restore(SavedState state)
        {
            // A null state leaves the table empty, the same as Clear.
            Players.Clear();
            if (state == null) return;
            foreach (var player in state.Players)
                Players[player.Key] = player.Value;
        }

        // One player's note block, header first: the survival line, then the XP rows ranked
        // highest first (or, with none, the company block's own second line), then a coroner joke
        // when it still fits. Lines stop at MaxNoteLines or at the height limit. Empty when only
        // the header would remain, so the caller keeps the stock note.
        internal static List<string> ComposeNotes(
            int playerIndex,
            IEnumerable<PerformanceReportNoteEntry> candidates,
            string companyNoteBlock,
            string foreignNote,
            Func<string, float> blockHeight,
            float maxHeight)
        {
            // Candidates are copied into a list because they are read several times below.
            var companyNotes = new List<PerformanceReportNoteEntry>();
            if (candidates != null)
                companyNotes.AddRange(candidates);

            var rows = new List<PerformanceReportNoteEntry>();
            if (Players.TryGetValue(playerIndex, out Snapshot snapshot))
                rows.AddRange(snapshot.Sources);
            // Company notes join the ranking only when they are not survival facts and have a
            // positive amount and a label.
            foreach (var note in companyNotes)
                if (!note.IsSurvivalFact && note.Amount > 0 && note.Label.Length > 0)
                    rows.Add(note);
            // Insertion sort keeps the first of equal rows first.
            for (int i = 1; i < rows.Count; i++)
                for (int j = i; j > 0 && Outranks(rows[j], rows[j - 1]); j--)
                    (rows[j], rows[j - 1]) = (rows[j - 1], rows[j]);

            var lines = new List<string> { NotesHeader };
            // The header's height serves as the height of one text line, which SourceNoteLine
            // shortens rows to meet.
            float oneLineHeight = blockHeight(NotesHeader);
            // The survival line is added first, so at most two XP rows follow it within the
            // three-line cap.
            AddNoteLine(lines, SurvivalFactLine(companyNotes, foreignNote), blockHeight, maxHeight);
            // The company block's fallback line takes a slot only when there are no ranked rows.
            if (rows.Count == 0)
                AddNoteLine(lines, SecondLineWithoutLedger(companyNoteBlock, companyNotes), blockHeight, maxHeight);
            var shown = new HashSet<string>(StringComparer.Ordinal);
            // Rows with the same cleaned label appear once; since the rows are already sorted, the
            // higher-ranked one shows.
            foreach (var row in rows)
                if (shown.Add(row.Label))
                    AddNoteLine(lines, SourceNoteLine(row, blockHeight, oneLineHeight), blockHeight, maxHeight);
            // The joke is added last, into whatever slots remain.
            AppendJoke(lines, CoronerJoke(foreignNote), blockHeight, maxHeight);

            if (lines.Count == 1)
                lines.Clear();
            return lines;
        }

        // Adds a body line while fewer than MaxNoteLines are used and the block still fits.
        private static void AddNoteLine(List<string> lines, string line, Func<string, float> blockHeight, float limit)
        {
            // Example: with three body lines already present, any further line is dropped; blank
            // lines and lines that would push the joined block past the limit are dropped as well.
            if (string.IsNullOrEmpty(line) || lines.Count - 1 >= MaxNoteLines
                || blockHeight(string.Join("\n", lines) + "\n" + line) > limit)
                return;
            lines.Add(line);
        }

        // Shortens the label at word boundaries until the row fits one line or no word
        // boundary remains.
        private static string SourceNoteLine(PerformanceReportNoteEntry source, Func<string, float> blockHeight, float oneLineHeight)
        {
            ReadOnlySpan<char> label = source.Label.AsSpan();
            string suffix = ": " + FormatAmount(source.Amount);
            string line = source.Label + suffix;
            // Trace: if "Collected the big shiny bell: 120 XP" is too tall, "bell" is cut, then
            // "shiny", and so on, with trailing commas, semicolons, colons, dashes and spaces
            // trimmed each time; a single overlong word stays as it is.
            while (blockHeight(line) > oneLineHeight)
            {
                int space = label.LastIndexOf(' ');
                if (space < 0) break;
                label = label.Slice(0, space).TrimEnd(",;:- ".AsSpan());
                line = label.ToString() + suffix;
            }
            return line;
        }

        private static string SecondLineWithoutLedger(string companyNoteBlock, List<PerformanceReportNoteEntry> companyNotes)
        {
            // Each line loses its " (N XP)" tail and is cleaned like a note label; the first
            // non-empty line that is not a company survival fact wins.
            foreach (string line in (companyNoteBlock ?? string.Empty).Split('\n', StringSplitOptions.None))
            {
                var note = new PerformanceReportNoteEntry(XpDecoration.Replace(line, string.Empty), 0, 0);
                if (note.Label.Length > 0 && !IsCompanySurvivalFact(note, companyNotes))
                    return note.NoteLine;
            }
            return null;
        }

        private static bool IsCompanySurvivalFact(PerformanceReportNoteEntry note, List<PerformanceReportNoteEntry> companyNotes)
        {
            foreach (var companyNote in companyNotes)
                if (companyNote.IsSurvivalFact && string.Equals(companyNote.Label, note.Label, StringComparison.Ordinal))
                    return true;
            return false;
        }

        private static string FormatAmount(int amount)
        {
            return Math.Max(0, amount).ToString(CultureInfo.InvariantCulture) + " XP";
        }

        // A cause of death from the foreign note wins; otherwise the highest-ranked survival fact.
        private static string SurvivalFactLine(List<PerformanceReportNoteEntry> companyNotes, string foreignNote)
        {
            string cause = CoronerCause(foreignNote);
            if (cause != null) return cause;
            // Ties go to the earlier note because Outranks is strict.
            PerformanceReportNoteEntry? best = null;
            foreach (var note in companyNotes)
            {
                if (!note.IsSurvivalFact || note.Label.Length == 0) continue;
                if (!best.HasValue || Outranks(note, best.Value))
                    best = note;
            }
            return best.HasValue ? best.Value.NoteLine : null;
        }

        private static string CoronerCause(string foreignNote)
        {
            // Each heading is searched anywhere in the text, without its final colon and ignoring
            // case, before any line is scanned.
            if (!HoldsCauseHeading(foreignNote)) return null;
            string[] lines = foreignNote.Replace("\r", "").Split('\n', StringSplitOptions.None);
            // Scans from the last line upward. "Cause of Death:\n* Fell" yields "Fell", and "*
            // Cause of Death: Crushed" yields "Crushed".
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = RichTextTag.Replace(lines[i], string.Empty).Trim();
                if (XpLine.IsMatch(line)) continue;
                if (line.StartsWith("*", StringComparison.Ordinal))
                    line = line.Substring(1).TrimStart();
                int headingLength = CauseHeadingLength(line);
                if (headingLength > 0)
                    line = line.Substring(headingLength).Trim();
                // A line that held only a heading is empty by now and is skipped.
                if (!line.EndsWith(":", StringComparison.Ordinal) && line.TrimStart('>', ' ').TrimEnd('.').Length != 0)
                    return line;
            }
            return null;
        }

        // A single starred line that is neither a cause of death nor a vanilla award.
        private static string CoronerJoke(string foreignNote)
        {
            if (string.IsNullOrEmpty(foreignNote)) return null;
            string onlyLine = null;
            foreach (string raw in foreignNote.Replace("\r", "").Split('\n', StringSplitOptions.None))
            {
                string line = RichTextTag.Replace(raw, string.Empty).Trim();
                string unstarred = line.StartsWith("*", StringComparison.Ordinal) ? line.Substring(1).TrimStart() : line;
                // Any line that starts with a cause heading marks a death note, so no joke is
                // taken.
                if (CauseHeadingLength(unstarred) > 0) return null;
                // Headings ending in either an ASCII or a full-width colon count as empty lines
                // here.
                if (line.Length == 0 || line.EndsWith(":", StringComparison.Ordinal)
                    || line.EndsWith("：", StringComparison.Ordinal) || XpLine.IsMatch(line))
                    continue;
                // A second content line means the note is not a lone joke.
                if (onlyLine != null) return null;
                onlyLine = line;
            }
            if (onlyLine == null || !onlyLine.StartsWith("*", StringComparison.Ordinal)) return null;
            string joke = onlyLine.Substring(1).Trim();
            // The vanilla award texts are matched exactly, case and punctuation included.
            if (joke.Length <= 0 || Array.IndexOf(VanillaAwards, joke) >= 0) return null;
            return joke;
        }

        private static bool HoldsCauseHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string heading in CauseHeadings)
                if (text.IndexOf(heading.Substring(0, heading.Length - 1), StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        private static int CauseHeadingLength(string line)
        {
            foreach (string heading in CauseHeadings)
                if (line.StartsWith(heading, StringComparison.OrdinalIgnoreCase))
                    return heading.Length;
            return 0;
        }

        private static void AppendJoke(List<string> lines, string joke, Func<string, float> blockHeight, float limit)
        {
            int bodyLines = lines.Count - 1;
            // At least one body line must already exist, so a joke never stands alone under the
            // header, and a slot must remain under MaxNoteLines.
            if (joke != null && bodyLines >= 1 && bodyLines < MaxNoteLines
                && blockHeight(string.Join("\n", lines) + "\n" + joke) <= limit)
                lines.Add(joke);
        }

        private static bool Outranks(PerformanceReportNoteEntry note, PerformanceReportNoteEntry other)
        {
            // Priority decides first and amount breaks ties; equal rows do not outrank each other.
            return note.Priority > other.Priority
                || (note.Priority == other.Priority && note.Amount > other.Amount);
        }

        private static readonly Dictionary<int, Snapshot> Players = new Dictionary<int, Snapshot>();

        /// <summary>
        /// Matches a trailing " (N XP)" as FormatSuffix writes it, along with surrounding spaces.
        /// </summary>
        private static readonly Regex XpDecoration = new Regex("\\s*\\(\\d+ XP\\)\\s*$");

        /// <summary>
        /// These are matched as line prefixes, ignoring case.
        /// </summary>
        private static readonly string[] CauseHeadings =
        {
            "Cause of Death:", "Todesursache:", "Causa de la muerte:", "Cause de la mort:", "Halál oka:",
            "Causa della Morte:", "사망 원인:", "Doodsoorzaak:", "Causa da Morte:", "Причина смерти:", "死因:"
        };

        private static readonly string[] VanillaAwards =
        {
            "The laziest employee.", "The most paranoid employee.", "Sustained the most injuries.", "Most profitable"
        };

        private static readonly Regex RichTextTag = new Regex("<[^>]*>");

        /// <summary>
        /// Matches lines ending in "N XP" with or without a closing parenthesis.
        /// </summary>
        private static readonly Regex XpLine = new Regex("\\d+ XP\\)?$");

        internal sealed class SavedState
        {
            internal readonly IReadOnlyDictionary<int, Snapshot> Players;

            internal SavedState(IReadOnlyDictionary<int, Snapshot> players)
            {
                Players = players;
            }
        }

        internal sealed class Snapshot
        {
            internal readonly IReadOnlyList<PerformanceReportNoteEntry> Sources;
            internal readonly int Total;

            internal Snapshot(IReadOnlyList<PerformanceReportNoteEntry> sources, int total)
            {
                Sources = sources;
                Total = total;
            }
        }
    }
}
