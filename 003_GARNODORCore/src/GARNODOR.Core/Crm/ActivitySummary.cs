namespace GARNODOR.Core.Crm;

public sealed class ActivitySummary
{
    public int OpenCount { get; init; }
    public int DueTodayCount { get; init; }
    public int OverdueCount { get; init; }
    public int CompletedThisWeekCount { get; init; }
}
