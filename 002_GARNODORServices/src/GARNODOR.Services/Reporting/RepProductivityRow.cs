/*
 * Holds one rep's activity counts for the productivity report: one counter per recognised activity
 * type, an Other bucket, and a total.
 */
namespace GARNODOR.Services.Reporting;

public sealed class RepProductivityRow
{
    public string Rep { get; set; } = "";
    public int PhoneCallCount { get; set; }
    public int EmailCount { get; set; }
    public int MeetingCount { get; set; }
    public int NoteCount { get; set; }
    public int FollowUpCount { get; set; }
    public int TaskCount { get; set; }
    public int OpportunityCount { get; set; }
    public int CustomerWonCount { get; set; }
    public int CustomerLostCount { get; set; }
    public int OtherCount { get; set; }
    /// <summary>
    /// The report service raises this once per counted activity, alongside one type counter.
    /// </summary>
    public int TotalCount { get; set; }
}
