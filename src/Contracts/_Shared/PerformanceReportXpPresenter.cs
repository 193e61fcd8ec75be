/*
 * Gives outside callers the report's XP state: whether the round-end report write is pending or
 * applying, whether a published non-preview report is on the HUD, and a call that applies one
 * player's XP notes to a HUD passed as object.
 */
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Contracts._Shared
{
    public static class PerformanceReportXpPresenter
    {
        public const int ProtocolVersion = 1;

        public static bool IsReportWritePending()
        {
            return MoonContractRoundEndState.IsPerformanceReportPendingOrApplying;
        }

        public static bool IsReportApplied()
        {
            ContractPerformanceReportData data = ContractPerformanceReportUi.PublishedReportOn(HUDManager.Instance);
            return data != null && !data.IsPreview;
        }

        public static bool TryApplyNotes(object hud, int playerIndex)
        {
            return hud is HUDManager typed && ContractPerformanceReportUi.TryApplyXpNotes(typed, playerIndex);
        }
    }
}
