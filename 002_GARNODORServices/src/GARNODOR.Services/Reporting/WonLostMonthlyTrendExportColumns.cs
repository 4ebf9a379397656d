/*
 * Column definitions for exporting won/lost monthly trend rows, pairing each header with the row
 * value it reads, in list order.
 */
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

public static class WonLostMonthlyTrendExportColumns
{
    /// <summary>
    /// "Win Rate %" reads a 0–100 value already rounded to one decimal.
    /// </summary>
    public static readonly IReadOnlyList<ExportColumn<WonLostMonthlyTrendRow>> All =
    [
        new("Month", r => r.MonthLabel),
        new("Won Deals", r => r.WonCount),
        new("Won Value", r => r.WonValue),
        new("Lost Deals", r => r.LostCount),
        new("Lost Value", r => r.LostValue),
        new("Win Rate %", r => r.WinRatePercent)
    ];
}
