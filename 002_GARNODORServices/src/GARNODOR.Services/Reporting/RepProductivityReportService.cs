/*
 * Builds the rep productivity report by counting CRM activities per rep within a date range.
 * GetRowsAsync fetches every activity in the UTC bounds and drops profile, import and system
 * entries. It groups the rest by a normalized rep name and tallies each activity into one per-type
 * counter plus the total. The rep with the most activities comes first.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Crm;

namespace GARNODOR.Services.Reporting;

public sealed class RepProductivityReportService : IRepProductivityReportService
{
    /// <summary>
    /// Activities of these types are skipped entirely and count toward no column, including Total;
    /// the match ignores case.
    /// </summary>
    private static readonly HashSet<string> ExcludedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Profile",
        "Import",
        "System"
    };

    private readonly IBusinessCrmService crmService;

    public RepProductivityReportService(IBusinessCrmService crmService)
    {
        this.crmService = crmService;
    }

    public async Task<IReadOnlyList<RepProductivityRow>> GetRowsAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default)
    {
        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);

        // Take is int.MaxValue so the search returns every activity in range rather than one page.
        List<Core.Entities.BusinessActivity> activities = await crmService.SearchActivitiesAsync(
            new ActivityQuery
            {
                FromUtc = fromUtc,
                ToUtc = toUtc,
                Take = int.MaxValue
            },
            cancellationToken);

        // Rep keys ignore case, so "Alice" and "alice" share one row, labelled with whichever
        // spelling appeared first.
        Dictionary<string, RepProductivityRow> byRep = new Dictionary<string, RepProductivityRow>(StringComparer.OrdinalIgnoreCase);

        foreach (Core.Entities.BusinessActivity activity in activities)
        {
            if (ExcludedTypes.Contains(activity.Type))
            {
                continue;
            }

            string rep = ResolveRep(activity.CreatedBy);
            // A row is created the first time a rep is seen.
            if (!byRep.TryGetValue(rep, out RepProductivityRow? row))
            {
                row = new RepProductivityRow { Rep = rep };
                byRep[rep] = row;
            }

            IncrementTypeCount(row, activity.Type);
            // Each counted activity raises exactly one type counter and the total, so TotalCount
            // always equals the sum of the type columns.
            row.TotalCount++;
        }

        // Busiest reps first, by total activity count.
        return byRep.Values.OrderByDescending(r => r.TotalCount).ToList();
    }

    /// <summary>
    /// Trims the creator name; a null, blank or "System" creator (any case) maps to one shared
    /// "System / Unattributed" row. For example, " bob " becomes "bob".
    /// </summary>
    private static string ResolveRep(string? createdBy)
    {
        string normalized = (createdBy ?? "").Trim();
        if (string.IsNullOrEmpty(normalized) || string.Equals(normalized, "System", StringComparison.OrdinalIgnoreCase))
        {
            return "System / Unattributed";
        }

        return normalized;
    }

    /// <summary>
    /// Matches the type text case-insensitively, so "EMAIL" counts as an email. A type not listed
    /// here, such as "Call", lands in OtherCount.
    /// </summary>
    private static void IncrementTypeCount(RepProductivityRow row, string type)
    {
        if (string.Equals(type, "Phone Call", StringComparison.OrdinalIgnoreCase))
        {
            row.PhoneCallCount++;
        }
        else if (string.Equals(type, "Email", StringComparison.OrdinalIgnoreCase))
        {
            row.EmailCount++;
        }
        else if (string.Equals(type, "Meeting", StringComparison.OrdinalIgnoreCase))
        {
            row.MeetingCount++;
        }
        else if (string.Equals(type, "Note", StringComparison.OrdinalIgnoreCase))
        {
            row.NoteCount++;
        }
        else if (string.Equals(type, "Follow-up", StringComparison.OrdinalIgnoreCase))
        {
            row.FollowUpCount++;
        }
        else if (string.Equals(type, "Task", StringComparison.OrdinalIgnoreCase))
        {
            row.TaskCount++;
        }
        else if (string.Equals(type, "Opportunity", StringComparison.OrdinalIgnoreCase))
        {
            row.OpportunityCount++;
        }
        else if (string.Equals(type, "Customer Won", StringComparison.OrdinalIgnoreCase))
        {
            row.CustomerWonCount++;
        }
        else if (string.Equals(type, "Customer Lost", StringComparison.OrdinalIgnoreCase))
        {
            row.CustomerLostCount++;
        }
        else
        {
            row.OtherCount++;
        }
    }
}
