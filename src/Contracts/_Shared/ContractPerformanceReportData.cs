using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// One cell of the performance report's bottom row. A blank heading leaves the cell out.
    /// </summary>
    internal sealed class ContractPerformanceReportBox
    {
        internal string Heading;
        internal string Detail;
        /// <summary>
        /// Text shown instead of the amount when not blank.
        /// </summary>
        internal string ValueOverride;
        /// <summary>
        /// The part after the slash of a collected cell, e.g. the 300 of 120/300.
        /// </summary>
        internal string SecondaryValue;
        internal int Amount;
        internal int StartAmount;
        internal bool HasStartAmount;
        internal bool Animate;
        internal bool IsFinalQuota;
        internal ReportValence Valence;
        internal ReportPerformanceBoxKind Kind;
    }

    /// <summary>
    /// What the end-of-round performance report shows: the title, the contract, crew-loss and
    /// revised-quota cells, the crew notes and the footer lines.
    /// </summary>
    internal sealed class ContractPerformanceReportData
    {
        internal string Title;
        internal bool HasContract;
        internal bool Completed;
        internal ContractPerformanceReportBox Directive;
        internal ContractPerformanceReportBox CrewLosses;
        internal ContractPerformanceReportBox RevisedQuota;
        internal IReadOnlyList<string> PlayerNotes;
        internal string GradeOverride;
        internal string[] FooterLines;
        internal bool IsPreview;
        /// <summary>
        /// Per crew slot, the XP note candidates a preview shows; null outside previews.
        /// </summary>
        internal IReadOnlyList<PerformanceReportNoteEntry>[] PreviewXpNoteCandidates;
    }
}
