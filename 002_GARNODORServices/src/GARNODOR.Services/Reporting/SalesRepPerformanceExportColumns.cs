/*
 * Lists the export columns for sales rep performance rows. Each pairs a header with a selector for
 * the rep name, open, won and lost deal counts and values, and the win rate.
 */
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

public static class SalesRepPerformanceExportColumns
{
    public static readonly IReadOnlyList<ExportColumn<SalesRepPerformanceRow>> All =
    new List<ExportColumn<SalesRepPerformanceRow>>
    {
    new ExportColumn<SalesRepPerformanceRow>("Assigned User", r => r.AssignedUser),
    new ExportColumn<SalesRepPerformanceRow>("Open Deals", r => r.OpenCount),
    new ExportColumn<SalesRepPerformanceRow>("Open Value", r => r.OpenValue),
    new ExportColumn<SalesRepPerformanceRow>("Won Deals", r => r.WonCount),
    new ExportColumn<SalesRepPerformanceRow>("Won Value", r => r.WonValue),
    new ExportColumn<SalesRepPerformanceRow>("Lost Deals", r => r.LostCount),
    new ExportColumn<SalesRepPerformanceRow>("Lost Value", r => r.LostValue),
    new ExportColumn<SalesRepPerformanceRow>("Win Rate %", r => r.WinRatePercent)
    };
}
