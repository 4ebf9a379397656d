/*
 * One channel line of the source-channel report, with percentages from 0 to 100 rounded to one
 * decimal.
 */
namespace GARNODOR.Services.Reporting;

public sealed class SourceChannelRow
{
    public string Channel { get; set; } = "";
    public int BusinessCount { get; set; }
    public double PercentOfTotal { get; set; }
    public double PercentWithEmail { get; set; }
    public double PercentWithPhone { get; set; }
    public string SourceDetail { get; set; } = "";
}
