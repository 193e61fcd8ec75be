using System.Collections.Generic;
using System.Text;

namespace TelviVia.Contracts._Shared
{
    /// Formats already-typed contract HUD facts.
    internal static class ContractHudCardStackComposer
    {
        // The void line is displayed special state, not an objective's row.
        internal const string VoidedText = "Contract voided.";

        // Shared cards cannot depend on the notification size profile — and
        // need none: their type is fixed, so the title/status geometry is as
        // fixed. Both hands of the card carry diagonal bevels of this
        // maximum width; the row indents past them. The title's Capsule
        // context sits after its 36-unit lane, set by that small renderer.
        internal const float TitleIconUnits = 36f;
        /// <summary>
        /// The title line is indented 36 + 8 = 44 units.
        /// </summary>
        internal const float TitleIconGapUnits = 8f;
        internal const float RowIndentUnits = 32f;
        // The board's own reading depth + average column gap
        // (ContractsBootstrap.GuidanceIndentInUnits/ColumnGapUnits): the
        // boost board row and its description share that depth.
        internal const float SubRowIndentUnits = 64f;
        /// <summary>
        /// Acts both as the display separator and as the delimiter ClockStart searches for, so
        /// changing it changes clock detection.
        /// </summary>
        internal const string Separator = " · ";

        /// <summary>
        /// Counts 1 of 1 as an Action, so it draws a checked box in the Dim ink, unlike the live
        /// rows.
        /// </summary>
        internal static readonly MoonContractObjective AllCompleteRow =
            new MoonContractObjective(
                ContractHudCardRows.AllComplete,
                1, 1, false, MoonContractObjectiveKind.Action, null, false, false);

        /// <summary>
        /// One shared builder, not thread-safe; it is reset before each use and its result copied
        /// out before it is reused.
        /// </summary>
        private static readonly StringBuilder Builder = new StringBuilder(256);

        internal static ContractHudCardStack Compose(
            MoonContractType displayed,
            IReadOnlyList<MoonContractObjective> objectives)
        {
            var stack = new ContractHudCardStack();
            stack.Compose(displayed, objectives);
            return stack;
        }

        /// <summary>
        /// A row counts as a timer either by its key suffix or by its text ending in a clock.
        /// </summary>
        internal static bool IsTimer(in MoonContractObjective row)
        {
            return (row.Key != null &&
                    row.Key.EndsWith(".timer", System.StringComparison.Ordinal)) ||
                   ClockStart(row.Text) >= 0;
        }

        /// <summary>
        /// Returns the index where the clock starts: either after the last separator or, with no
        /// separator, at the start of the text. Returns -1 when that tail is not a clock.
        /// </summary>
        internal static int ClockStart(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1;
            int separator = text.LastIndexOf(Separator, System.StringComparison.Ordinal);
            int start = separator < 0 ? 0 : separator + Separator.Length;
            return IsClock(text, start) ? start : -1;
        }

        internal static string MainText(in MoonContractObjective row)
        {
            if (row.Kind != MoonContractObjectiveKind.Status)
                return ContractHudObjectivePresentation.WithCounter(row);
            return ContractHudObjectivePresentation.Escape(row.Text);
        }

        internal static string StatusText(in MoonContractObjective row)
        {
            return ContractHudObjectivePresentation.Escape(row.Text);
        }

        /// <summary>
        /// Only a Status row that has not failed goes without a box; failed statuses still show
        /// "[!]".
        /// </summary>
        internal static ContractHudStackMarker MainMarker(in MoonContractObjective row)
        {
            return row.Kind == MoonContractObjectiveKind.Status && !row.IsFailed
                ? ContractHudStackMarker.None
                : ContractHudStackMarker.Checkbox;
        }

        /// Ink is data: the `[!]` a peril died still carved in (`Failed`)
        /// keeps its amber though it reads dead; a brief window's peril down
        /// dims with it (`Lost`).
        internal static string MainTint(
            in MoonContractObjective row,
            in ContractHudStackInks inks)
        {
            // A lethal row stays in the Danger ink even once it is complete; failed rows dim only
            // when they are Lost.
            if (!row.IsFailed)
                return row.Lethal ? inks.Danger
                    : row.IsComplete ? inks.Dim : inks.White;
            return row.Lost ? inks.Dim : inks.Danger;
        }

        internal static string FormatMainRow(
            in MoonContractObjective row,
            in ContractHudStackInks inks)
        {
            string tint = MainTint(row, inks);
            string text = MainText(row);
            if (MainMarker(row) == ContractHudStackMarker.None)
                return "<indent=" + RowIndentUnits +
                    "><color=" + tint + ">" + text + "</color></indent>";

            // The marker is drawn with alpha set to zero, so it keeps its column width while
            // invisible; the text then starts at the indent position.
            return "<indent=" + RowIndentUnits + ">" +
                "<pos=0><alpha=#00>" + MarkerChars(row) + "<alpha=#FF>" +
                "<pos=" + RowIndentUnits + ">" +
                "<color=" + tint + ">" + text + "</color></indent>";
        }

        internal static string FormatMainRows(
            ContractHudCardStack stack,
            in ContractHudStackInks inks)
        {
            if (stack == null || stack.MainRows.Count == 0)
                return string.Empty;
            if (stack.MainRows.Count == 1)
                return FormatMainRow(stack.MainRows[0], inks);

            // The single-row case above skips the shared builder; this path resets it before use.
            Builder.Length = 0;
            for (int index = 0; index < stack.MainRows.Count; index++)
            {
                if (index > 0) Builder.Append('\n');
                Builder.Append(FormatMainRow(stack.MainRows[index], inks));
            }
            return Builder.ToString();
        }

        internal static string FormatStatusBlock(
            ContractHudCardStack stack,
            in ContractHudStackInks inks)
        {
            // A voided card with no status rows still produces a block holding only the void line.
            if (stack == null || (stack.StatusRows.Count == 0 && !stack.Voided))
                return string.Empty;

            Builder.Length = 0;
            for (int index = 0; index < stack.StatusRows.Count; index++)
                AppendStatusLine(StatusText(stack.StatusRows[index]), inks);
            if (stack.Voided)
                AppendStatusLine(VoidedText, inks);
            return Builder.ToString();
        }

        internal static string SubHeaderText(
            ContractHudSideKind kind,
            string title)
        {
            return ContractHudObjectivePresentation.Escape(
                ContractHudSideSection.Header(kind, title));
        }

        internal static string SubRowText(in MoonContractObjective row)
        {
            return MainText(row);
        }

        internal static ContractHudStackMarker SubMarker(ContractHudSideKind kind)
        {
            return kind == ContractHudSideKind.Fault
                ? ContractHudStackMarker.Warning
                : ContractHudStackMarker.Diamond;
        }

        /// A boost row at the board's own reading depth, bracket down:
        /// header dim, the row's text pays its own tint (the same rule a
        /// checked board row follows); an owed-but-undone row's text dims —
        /// the 3D/Manhunt board's own convention. Compact collapses the
        /// two lines to one "Title · attempt" reading.
        internal static string FormatSubBlock(
            ContractHudSideKind kind, string title,
            in MoonContractObjective row, bool compact, bool dimmed,
            in ContractHudStackInks inks)
        {
            // Despite its name, this holds an ink colour: Dim for owed-but-undone rows, DimWhite
            // otherwise.
            string text = dimmed ? inks.Dim : inks.DimWhite;
            string marker = row.IsComplete ? "[X]" : "[ ]";
            string header = SubHeaderText(kind, title);
            string entry = SubRowText(row);
            if (compact)
                return "<indent=" + SubRowIndentUnits +
                    "><pos=" + RowIndentUnits + "><alpha=#00>" + marker +
                    "<alpha=#FF><pos=" + SubRowIndentUnits + ">" +
                    "<color=" + inks.Dim + ">" + header + "</color>" +
                    "<color=" + text + ">" + Separator + entry + "</color>" +
                    "</indent>";
            return "<indent=" + RowIndentUnits + ">" +
                "<color=" + inks.Dim + ">" + header + "</color>" +
                "\n<indent=" + SubRowIndentUnits + ">" +
                "<pos=" + RowIndentUnits + "><alpha=#00>" + marker +
                "<alpha=#FF><pos=" + SubRowIndentUnits + ">" +
                "<color=" + text + ">" + entry + "</color></indent>";
        }

        // The main block's text indents per line kind: contract rows and the
        // status column read at 32 (as on the board); the boost badge's
        // header and row at 64, the board's own reading depth.
        internal static float LineIndent(ContractHudStackLine line)
        {
            switch (line)
            {
                case ContractHudStackLine.Title:
                    return TitleIconUnits + TitleIconGapUnits;
                case ContractHudStackLine.SubHeader:
                case ContractHudStackLine.SubRow:
                    return SubRowIndentUnits;
                default:
                    return RowIndentUnits;
            }
        }

        internal static float LineExtent(
            ContractHudStackLine line, float textWidth)
        {
            // Negative widths are clamped to zero, so the extent is never less than the line's
            // indent.
            return LineIndent(line) + (textWidth > 0f ? textWidth : 0f);
        }

        private static void AppendStatusLine(string text, in ContractHudStackInks inks)
        {
            // The newline only goes between lines, because FormatStatusBlock clears the builder
            // first.
            if (Builder.Length > 0) Builder.Append('\n');
            Builder.Append("<indent=").Append(RowIndentUnits)
                .Append("><color=").Append(inks.Dim).Append('>')
                .Append(text).Append("</color>");
        }

        private static string MarkerChars(in MoonContractObjective row)
        {
            if (row.IsFailed) return "[!]";
            return row.IsComplete ? "[X]" : "[ ]";
        }

        private static bool IsClock(string text, int start)
        {
            // Accepts "--:--", "M:SS" or "MM:SS" after start; for example "02:30" gives a length
            // of 5 with the colon at Length-3.
            int length = text.Length - start;
            // Launch proposed but not yet confirmed. It already wears the
            // MM:SS shape every established deadline wears.
            bool pending =
                length == 5 &&
                string.CompareOrdinal(text, start, "--:--", 0, 5) == 0;
            if (pending)
                return true;

            if (length != 4 && length != 5)
                return false;

            // The colon must be third from the end, so "1:234" is rejected.
            int colon = text.Length - 3;
            if (text[colon] != ':')
                return false;

            for (int index = start; index < text.Length; index++)
            {
                if (index == colon) continue;
                if (text[index] < '0' || text[index] > '9')
                    return false;
            }
            return true;
        }
    }
}
