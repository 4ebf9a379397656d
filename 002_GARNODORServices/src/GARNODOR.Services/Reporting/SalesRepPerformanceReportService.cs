/*
 * Builds the sales rep performance report from opportunities. GetRowsAsync loads every opportunity
 * and filters by creation time in memory. It groups by assigned user and turns each group into
 * counts, value sums and a win rate. Reps are ordered by won value, highest first.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Opportunities;

namespace GARNODOR.Services.Reporting;

public sealed class SalesRepPerformanceReportService : ISalesRepPerformanceReportService
{
    private readonly IOpportunityService opportunityService;

    public SalesRepPerformanceReportService(IOpportunityService opportunityService)
    {
        this.opportunityService = opportunityService;
    }

    public async Task<IReadOnlyList<SalesRepPerformanceRow>> GetRowsAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default)
    {
        // All opportunities are fetched and filtered here in memory. The cancellation token is not
        // passed to this call.
        IEnumerable<Opportunity> opportunities = await opportunityService.GetAllAsync();
        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);
        if (fromUtc.HasValue)
        {
            DateTime from = fromUtc.Value;
            // The start bound is inclusive.
            opportunities = opportunities.Where(o => o.CreatedAt >= from);
        }

        if (toUtc.HasValue)
        {
            DateTime to = toUtc.Value;
            // The end bound is exclusive, so an opportunity created exactly at toUtc is left out.
            opportunities = opportunities.Where(o => o.CreatedAt < to);
        }

        // Cancellation is checked only once, after filtering and before grouping.
        cancellationToken.ThrowIfCancellationRequested();

        // A blank user becomes "Unassigned", and names are trimmed. Grouping uses the default
        // string comparer, so it is case-sensitive: "Ann" and "ann" form separate rows.
        return opportunities
            .GroupBy(o => string.IsNullOrWhiteSpace(o.AssignedUser) ? "Unassigned" : o.AssignedUser.Trim())
            .Select(BuildRow)
            .OrderByDescending(r => r.WonValue)
            .ToList();
    }

    /// <summary>
    /// Status "Won" or "Lost", in any case, counts as closed; every other status, including null,
    /// counts as open.
    /// </summary>
    private static SalesRepPerformanceRow BuildRow(IGrouping<string, Opportunity> group)
    {
        List<Opportunity> open = new List<Opportunity>();
        List<Opportunity> won = new List<Opportunity>();
        List<Opportunity> lost = new List<Opportunity>();

        foreach (Opportunity opportunity in group)
        {
            if (string.Equals(opportunity.Status, "Won", StringComparison.OrdinalIgnoreCase))
            {
                won.Add(opportunity);
            }
            else if (string.Equals(opportunity.Status, "Lost", StringComparison.OrdinalIgnoreCase))
            {
                lost.Add(opportunity);
            }
            else
            {
                open.Add(opportunity);
            }
        }

        // Win rate ignores open deals. Three won and one lost gives 75.0; two won and one lost
        // gives 66.7. With no closed deals the rate is 0.
        int closedCount = won.Count + lost.Count;

        return new SalesRepPerformanceRow
        {
            AssignedUser = group.Key,
            OpenCount = open.Count,
            OpenValue = open.Sum(o => o.EstimatedValue),
            WonCount = won.Count,
            WonValue = won.Sum(o => o.EstimatedValue),
            LostCount = lost.Count,
            LostValue = lost.Sum(o => o.EstimatedValue),
            WinRatePercent = closedCount == 0 ? 0 : Math.Round((double)won.Count / closedCount * 100.0, 1)
        };
    }
}
