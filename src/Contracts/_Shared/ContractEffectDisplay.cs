/*
 * Renders contract-effect receipts from a synchronised round-end report for the HUD and decides
 * whether the report is drawn. The copy helpers move ownership and receipts into and out of
 * QuotaRoundEndReport, and ReceiptLines and Describe turn receipts into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>HUD-side rendering of effect results from a net-synchronised report.</summary>
    internal static class ContractEffectDisplay
    {
        internal static string[] ReceiptLines(IReadOnlyList<ContractEffectReceipt> receipts)
        {
            if (receipts == null || receipts.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Receipts that format to empty text are skipped, so the array can be shorter than the
            // receipt list.
            var lines = new List<string>(receipts.Count);
            for (var index = 0; index < receipts.Count; index++)
            {
                var text = ContractEffectText.Format(receipts[index]);
                if (text.Length > 0)
                {
                    lines.Add(text);
                }
            }

            return lines.ToArray();
        }

        /// <summary>True when any receipt holds an effect that does not shape the quota.</summary>
        internal static bool HasNonQuotaReceipt(IReadOnlyList<ContractEffectReceipt> receipts)
        {
            if (receipts == null)
            {
                return false;
            }

            for (var index = 0; index < receipts.Count; index++)
            {
                // Tests the planned effect's kind, so a planned non-quota effect counts here.
                if (!ContractEffectKinds.IsQuotaEffect(receipts[index].Planned.Kind))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With the report off, the HUD still draws when a contract was faced and a non-quota effect resolved.
        /// </summary>
        internal static bool RendersWithQuotaOff(bool hasContract, IReadOnlyList<ContractEffectReceipt> receipts)
        {
            return hasContract && HasNonQuotaReceipt(receipts);
        }

        internal static bool ShouldRenderPerformanceReport(QuotaOwnership ownership, bool hasContract, bool isSalvageReport, bool hazardPayApplied, int crewLossPenaltyAmount, int crewLossPlayersDead, IReadOnlyList<ContractEffectReceipt> receipts)
        {
            // With the report off, only a faced contract with a non-quota receipt draws it.
            if (!ownership.ReportOn)
            {
                return RendersWithQuotaOff(hasContract, receipts);
            }

            if (!hasContract && !isSalvageReport && !hazardPayApplied)
            {
                // With no contract, salvage or hazard pay, only crew loss can draw the report: a
                // positive penalty amount when the math is on, otherwise any dead player.
                return ownership.MathOn ? crewLossPenaltyAmount > 0 : crewLossPlayersDead > 0;
            }

            return true;
        }

        internal static void CopyEffectsToReport(ref QuotaRoundEndReport report, QuotaOwnership ownership, ContractEffectReceipt[] receipts)
        {
            report.Ownership = ownership;
            report.Receipts = receipts;
        }

        internal static void CopyEffectsFromReport(in QuotaRoundEndReport report, out QuotaOwnership ownership, out ContractEffectReceipt[] receipts)
        {
            ownership = report.Ownership;
            // Null receipts become an empty array, so readers of the out value need no null check.
            receipts = report.Receipts ?? Array.Empty<ContractEffectReceipt>();
        }

        internal static string Describe(IReadOnlyList<ContractEffectReceipt> receipts)
        {
            var count = receipts != null ? receipts.Count : 0;
            // Log form, such as "2 [line; line]". The count is of receipts, so it can exceed the
            // lines shown when some format to empty text.
            return count == 0
                ? "0"
                : count.ToString(CultureInfo.InvariantCulture) + " [" + string.Join("; ", ReceiptLines(receipts)) + "]";
        }
    }
}
