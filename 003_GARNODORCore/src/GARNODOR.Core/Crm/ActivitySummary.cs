/*
 * Four activity counts as settable integers, each starting at zero.
 */
namespace GARNODOR.Core.Crm;

public sealed class ActivitySummary
{
    public int OpenCount { get; set; }
    public int DueTodayCount { get; set; }
    public int OverdueCount { get; set; }
    public int CompletedThisWeekCount { get; set; }
}
