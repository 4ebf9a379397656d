/*
 * One month of the won/lost trend, with the month start for sorting, a display label, per-outcome
 * counts and values, and the win rate.
 */
namespace GARNODOR.Services.Reporting;

public sealed class WonLostMonthlyTrendRow
{
    public DateTime MonthStart { get; set; }
    public string MonthLabel { get; set; } = "";
    public int WonCount { get; set; }
    public decimal WonValue { get; set; }
    public int LostCount { get; set; }
    public decimal LostValue { get; set; }
    public double WinRatePercent { get; set; }
}
