/*
 * Builds a month-by-month won/lost trend in memory from every opportunity. It keeps those with
 * status Won or Lost that have a close timestamp, applies the optional UTC range, and groups them
 * by local calendar month. Each group becomes one row with counts, summed estimated values and a
 * win rate, sorted oldest month first.
 */
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Opportunities;

namespace GARNODOR.Services.Reporting;

public sealed class WonLostMonthlyTrendReportService(IOpportunityService opportunityService) : IWonLostMonthlyTrendReportService
{
    public async Task<IReadOnlyList<WonLostMonthlyTrendRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default)
    {
        // The cancellation token is not passed here and is only checked after filtering.
        var opportunities = await opportunityService.GetAllAsync();
        var closed = new List<ClosedOpportunity>();

        foreach (var opportunity in opportunities)
        {
            var isWon = string.Equals(opportunity.Status, "Won", StringComparison.OrdinalIgnoreCase);
            var isLost = string.Equals(opportunity.Status, "Lost", StringComparison.OrdinalIgnoreCase);
            // WonAt is taken first with LostAt as fallback, and entries with neither are skipped
            // below.
            var closedAt = opportunity.WonAt ?? opportunity.LostAt;
            if ((!isWon && !isLost) || !closedAt.HasValue)
                continue;

            closed.Add(new ClosedOpportunity(opportunity, closedAt.Value, isWon));
        }

        IEnumerable<ClosedOpportunity> filtered = closed;
        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);
        if (fromUtc.HasValue)
        {
            var from = fromUtc.Value;
            filtered = filtered.Where(x => x.ClosedAt >= from);
        }

        if (toUtc.HasValue)
        {
            var to = toUtc.Value;
            filtered = filtered.Where(x => x.ClosedAt < to);
        }

        cancellationToken.ThrowIfCancellationRequested();

        return filtered
            .GroupBy(x => new DateTime(x.ClosedAt.ToLocalTime().Year, x.ClosedAt.ToLocalTime().Month, 1))
            .Select(BuildRow)
            .OrderBy(r => r.MonthStart)
            .ToList();
    }

    private static WonLostMonthlyTrendRow BuildRow(IGrouping<DateTime, ClosedOpportunity> group)
    {
        var wonCount = 0;
        decimal wonValue = 0;
        var lostCount = 0;
        decimal lostValue = 0;

        foreach (var row in group)
        {
            if (row.IsWon)
            {
                wonCount++;
                wonValue += row.Opportunity.EstimatedValue;
            }
            else
            {
                lostCount++;
                lostValue += row.Opportunity.EstimatedValue;
            }
        }

        // For 3 won and 1 lost the rate is 3/4*100 = 75.0, and a zero total yields 0.
        var closedTotal = wonCount + lostCount;
        return new WonLostMonthlyTrendRow
        {
            MonthStart = group.Key,
            MonthLabel = group.Key.ToString("MMM yyyy"),
            WonCount = wonCount,
            WonValue = wonValue,
            LostCount = lostCount,
            LostValue = lostValue,
            WinRatePercent = closedTotal == 0 ? 0 : Math.Round(wonCount / (double)closedTotal * 100, 1)
        };
    }

    /// <summary>
    /// Carries the resolved close time and outcome so grouping and totals don't re-read status.
    /// </summary>
    private readonly record struct ClosedOpportunity(
        global::GARNODOR.Core.Entities.Opportunity Opportunity,
        DateTime ClosedAt,
        bool IsWon);
}
