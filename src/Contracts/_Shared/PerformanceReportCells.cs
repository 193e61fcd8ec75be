using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviVia.Contracts._Shared;

// The cells the performance report adds, and the footer lines beneath them.
internal static class PerformanceReportCells
{
    internal const string ScrapHeading = "SCRAP";
    internal const string GradeHeading = "GRADE";

    // The most footer lines the report shows, the optional-objectives line included.
    internal const int MaxFooterLines = 5;

    // Joins several achievement receipts into one footer line.
    internal const string FooterReceiptSeparator = " · ";

    // The cell's face: NONE, SUCCESS or FAILURE.
    internal static ContractPerformanceReportBox Contract(
        bool hasContract, bool completed) => new ContractPerformanceReportBox
        {
            Heading = "CONTRACT",
            ValueOverride = !hasContract ? "NONE" : completed ? "SUCCESS" : "FAILURE",
            Valence = !hasContract ? ReportValence.Lead : completed ? ReportValence.Benefit : ReportValence.Penalty,
            Kind = ReportPerformanceBoxKind.Impact
        };

    // Count of player deaths; tinted as a penalty when anybody died this run.
    internal static ContractPerformanceReportBox Casualties(int playersDead)
    {
        // A negative count reads as zero deaths, so it shows "0" and the lead ink rather than a
        // penalty.
        int dead = Math.Max(0, playersDead);
        return new ContractPerformanceReportBox
        {
            Heading = "DEATHS",
            ValueOverride = dead.ToString(CultureInfo.InvariantCulture),
            Valence = dead > 0 ? ReportValence.Penalty : ReportValence.Lead,
            Kind = ReportPerformanceBoxKind.Impact
        };
    }

    // The revised quota, counting up from the previous one. A quota that does not move is not animated.
    internal static ContractPerformanceReportBox Quota(int quotaBefore, int revisedQuota)
    {
        // Both ends are floored at zero, so a negative quota neither shows nor animates from below
        // zero.
        int before = Math.Max(0, quotaBefore);
        int revised = Math.Max(0, revisedQuota);
        return new ContractPerformanceReportBox
        {
            Heading = "QUOTA",
            Detail = string.Empty,
            StartAmount = before,
            HasStartAmount = true,
            Amount = revised,
            Animate = before != revised,
            IsFinalQuota = true,
            Kind = ReportPerformanceBoxKind.RevisedQuota
        };
    }

    // The report's footer, in display order, each entry one line. The optional-objectives line shows
    // only when the moon had at least one; the receipts share the remaining lines, as many receipts
    // per line as needed to fit.
    internal static string[] FooterLines(
        int available, int completed, IEnumerable<string> receiptLines)
    {
        var receipts = new List<string>();
        if (receiptLines != null)
            foreach (string receiptLine in receiptLines)
                if (!string.IsNullOrWhiteSpace(receiptLine))
                    receipts.Add(receiptLine);

        // With no optional objectives the ratio line is dropped and all five lines go to receipts.
        bool ratioShows = available >= 1;
        int room = MaxFooterLines - (ratioShows ? 1 : 0);

        // How many receipts share one line: one each when they fit, otherwise as few as the room allows.
        int maxReceiptsPerLine = receipts.Count <= room
            ? 1
            : (receipts.Count + room - 1) / room;

        var lines = new List<string>(1 + receipts.Count);
        if (ratioShows) lines.Add(OptionalObjectivesLine(available, completed));

        // The last line takes whatever remains, so it may hold fewer receipts than the others.
        for (int i = 0; i < receipts.Count; i += maxReceiptsPerLine)
            lines.Add(string.Join(FooterReceiptSeparator, receipts.GetRange(
                i, Math.Min(maxReceiptsPerLine, receipts.Count - i))));
        return lines.ToArray();
    }

    private static string OptionalObjectivesLine(int available, int completed)
    {
        // Completed is clamped into [0, available], so 7 of 5 reads "5 of 5" and -1 reads "0 of
        // 5".
        int done = completed < 0 ? 0 : completed > available ? available : completed;
        return "Optional objectives: "
            + done.ToString(CultureInfo.InvariantCulture)
            + " of "
            + available.ToString(CultureInfo.InvariantCulture)
            + " completed";
    }
}
