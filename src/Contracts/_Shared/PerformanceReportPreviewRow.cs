using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    // One synthetic crew row: what the page shows and what the report names.
    internal sealed class PerformanceReportPreviewRow
    {
        internal int Slot;
        internal string Name;
        internal PerformanceReportPreviewPlayerState State;
        internal string VanillaNotes;
        internal string CompanyNote;

        // Parallel arrays; null when the row carries no ledger.
        internal string[] SourceKeys;
        internal string[] SourceLabels;
        internal int[] SourceAmounts;
        internal int SourceTotal;

        internal bool HasLedger => SourceKeys != null;

        // Levelling note candidates for this row; empty by default.
        internal IReadOnlyList<PerformanceReportNoteEntry> XpNoteCandidates = Array.Empty<PerformanceReportNoteEntry>();
    }
}
