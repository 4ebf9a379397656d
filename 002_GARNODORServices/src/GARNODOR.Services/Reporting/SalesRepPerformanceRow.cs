/*
 * Holds one assigned user's opportunity counts and estimated-value sums by status, plus the win
 * rate over closed deals.
 */
namespace GARNODOR.Services.Reporting;

public sealed class SalesRepPerformanceRow
{
    public string AssignedUser { get; set; } = "";
    public int OpenCount { get; set; }
    public decimal OpenValue { get; set; }
    public int WonCount { get; set; }
    public decimal WonValue { get; set; }
    public int LostCount { get; set; }
    public decimal LostValue { get; set; }
    public double WinRatePercent { get; set; }
}
