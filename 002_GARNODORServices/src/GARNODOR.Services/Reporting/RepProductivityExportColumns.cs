/*
 * Lists the columns for exporting rep productivity rows. Each entry pairs a header text with a
 * selector that reads one RepProductivityRow count, in list order, ending with the per-rep total.
 */
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

public static class RepProductivityExportColumns
{
    public static readonly IReadOnlyList<ExportColumn<RepProductivityRow>> All =
    new List<ExportColumn<RepProductivityRow>>
    {
    new ExportColumn<RepProductivityRow>("Rep", r => r.Rep),
    new ExportColumn<RepProductivityRow>("Phone Calls", r => r.PhoneCallCount),
    new ExportColumn<RepProductivityRow>("Emails", r => r.EmailCount),
    new ExportColumn<RepProductivityRow>("Meetings", r => r.MeetingCount),
    new ExportColumn<RepProductivityRow>("Notes", r => r.NoteCount),
    new ExportColumn<RepProductivityRow>("Follow-ups", r => r.FollowUpCount),
    new ExportColumn<RepProductivityRow>("Tasks", r => r.TaskCount),
    new ExportColumn<RepProductivityRow>("Opportunity Updates", r => r.OpportunityCount),
    new ExportColumn<RepProductivityRow>("Customer Won", r => r.CustomerWonCount),
    new ExportColumn<RepProductivityRow>("Customer Lost", r => r.CustomerLostCount),
    new ExportColumn<RepProductivityRow>("Other", r => r.OtherCount),
    new ExportColumn<RepProductivityRow>("Total", r => r.TotalCount)
    };
}
