/*
 * Normalizes a raw note label into a detached report row: it strips markup tags, decodes entities,
 * collapses whitespace, trims leading quote and bullet marks and trailing periods, and floors the
 * amount at zero.
 */
namespace TelviVia.Contracts._Shared
{
    // A detached, immutable ledger row: the cleaned label, its amount and priority.
    internal readonly struct PerformanceReportNoteEntry
    {
        internal readonly string Label;
        internal readonly int Amount;
        internal readonly int Priority;
        internal const int SurvivalFactPriority = 900;
        internal PerformanceReportNoteEntry(string label, int amount, int priority)
        {
            string clean = System.Net.WebUtility.HtmlDecode(
                System.Text.RegularExpressions.Regex.Replace(label ?? string.Empty, "<[^>]*>", string.Empty));
            // Example: "<b>*  Found  the&amp;key.</b>" becomes "Found the&key".
            Label = System.Text.RegularExpressions.Regex.Replace(clean, "\\s+", " ")
                .Trim().TrimStart('>', '*', ' ').TrimEnd('.');
            Amount = System.Math.Max(0, amount);
            Priority = priority;
        }
        /// <summary>
        /// Rows at or above 900 feed the survival line rather than the ranked XP rows.
        /// </summary>
        internal bool IsSurvivalFact => Priority >= SurvivalFactPriority;
        internal string NoteLine => Label;
    }
}
