using GARNODOR.Core.Entities;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Crm;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Builds the Follow-Up Compliance report: a per-owner summary of how well an owner hit their due
/// follow-ups over a date range, with on-time / overdue / completion RATES and NO record-level rows.
/// </summary>
public sealed class FollowUpComplianceReportService : IFollowUpComplianceReportService
{
    // Grouping key for follow-ups that have no assigned owner — kept as one readable, consistent bucket.
    private const string UnassignedOwner = "Unassigned";

    private readonly IBusinessCrmService crmService;

    /// <summary>Creates the Follow-Up Compliance report service.</summary>
    public FollowUpComplianceReportService(IBusinessCrmService crmService)
    {
        this.crmService = crmService;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FollowUpComplianceRow>> GetRowsAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default)
    {
        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);

        List<BusinessFollowUp> followUps = await this.crmService.GetFollowUpsInRangeAsync(fromUtc, toUtc, cancellationToken);

        // Single capture of "now" used consistently for the still-open overdue test this run.
        DateTime now = DateTime.UtcNow;

        // Accumulate counts per owner.
        Dictionary<string, FollowUpComplianceRow> buckets = new(StringComparer.OrdinalIgnoreCase);

        foreach (BusinessFollowUp followUp in followUps)
        {
            // The owner is trimmed and the dictionary ignores case, so "alice" and " Alice " share
            // one bucket. That bucket keeps the casing of the first follow-up seen.
            string owner = ResolveOwner(followUp.AssignedTo);

            if (!buckets.TryGetValue(owner, out FollowUpComplianceRow row))
            {
                row = new FollowUpComplianceRow { Owner = owner };
                buckets[owner] = row;
            }

            // Each follow-up lands in exactly one of the four buckets below, so TotalDue equals
            // their sum.
            row.TotalDue++;

            // A completed follow-up is judged only against DueAt. Now plays no part.
            if (followUp.CompletedAt.HasValue)
            {
                // Completed on or before the due time is on time; inclusive equality counts as on time
                if (followUp.CompletedAt.Value <= followUp.DueAt)
                {
                    row.OnTimeCount++;
                }
                else
                {
                    row.LateCount++;
                }
            }
            else if (followUp.DueAt < now)
            {
                // The comparison is strict, so a follow-up due exactly at now counts as not yet
                // due.
                row.StillOpenOverdueCount++;
            }
            else
            {
                row.StillOpenNotDueCount++;
            }
        }

        // Second pass: overdue rollup AND the three rates.
        foreach (FollowUpComplianceRow row in buckets.Values)
        {
            // Overdue combines finished-late and open-past-due. On-time rate plus overdue rate
            // plus the open-not-due share is 100 before rounding.
            row.OverdueCount = row.LateCount + row.StillOpenOverdueCount;
            row.OnTimeRate = Rate(row.OnTimeCount, row.TotalDue);
            row.OverdueRate = Rate(row.OverdueCount, row.TotalDue);
            row.CompletionRate = Rate(row.OnTimeCount + row.LateCount, row.TotalDue);
        }

        // Worst compliance hotspots first: the highest overdue rate, with the biggest workload breaking ties.
        return buckets.Values
            .OrderByDescending(r => r.OverdueRate)
            .ThenByDescending(r => r.TotalDue)
            .ToList();
    }

    /// <summary>
    /// Percentage calculation guarding divide-by-zero, rounded to one decimal. A group with NO follow-ups
    /// has no rate to report, so it is 0 — which means "no data", NOT "worst compliance".
    /// </summary>
    private static double Rate(int count, int total)
    {
        // Example: 2 of 3 gives 66.7. Every bucket holds at least one follow-up, so the zero
        // branch never triggers here. Rates are rounded separately and may not sum to exactly 100.
        return total == 0 ? 0 : Math.Round(count / (double)total * 100.0, 1);
    }

    /// <summary>
    /// Resolves the owner label for a follow-up: the trimmed assignee, or <see cref="UnassignedOwner" />
    /// when it is null, empty, or whitespace.
    /// </summary>
    private static string ResolveOwner(string assignedTo)
    {
        string trimmed = (assignedTo ?? "").Trim();
        return trimmed.Length == 0 ? UnassignedOwner : trimmed;
    }
}
