namespace TelviVia.Contracts._Shared;

// Console entry points for checking the performance report.
public static class PerformanceReportDebugApi
{
    public static string GetNoteCatalogAudit() => MoonContractRoundStats.BuildNoteCatalogAudit();

    // Shows a sample report with 5 or 6 cells.
    public static string ShowPreview(int cells)
    {
        // Any other count is refused with a message rather than thrown.
        if (cells != 5 && cells != 6)
            return "Performance report preview: cells must be 5 or 6.";

        // Six cells maps to the First variant and five to the Second.
        return PerformanceReportPreview.Show(
            cells == 6 ? PerformanceReportPreviewVariant.SixCells : PerformanceReportPreviewVariant.FiveCells);
    }

    public static string ClosePreview() => PerformanceReportPreview.Close();
}
