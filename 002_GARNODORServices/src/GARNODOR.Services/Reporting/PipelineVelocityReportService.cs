using GARNODOR.Core.Entities;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Opportunities;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Builds the Pipeline Velocity / bottleneck report: one <see cref="PipelineVelocityRow" /> per opportunity
/// in the requested created-date range, with deal value, win odds, assignment, and the days spent since the
/// deal last entered its RECORDED stage.
/// </summary>
public sealed class PipelineVelocityReportService : IPipelineVelocityReportService
{
    private readonly IOpportunityService opportunityService;
    private readonly IBusinessService businessService;

    /// <summary>Creates the report service.</summary>
    public PipelineVelocityReportService(IOpportunityService opportunityService, IBusinessService businessService)
    {
        this.opportunityService = opportunityService;
        this.businessService = businessService;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PipelineVelocityRow>> GetRowsAsync(
        DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default)
    {
        // ALL opportunities, then CreatedAt within the half-open range.
        IEnumerable<Opportunity> opportunities = await this.opportunityService.GetAllAsync();
        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);

        if (fromUtc.HasValue)
        {
            DateTime from = fromUtc.Value;
            opportunities = opportunities.Where(o => o.CreatedAt >= from);
        }
        if (toUtc.HasValue)
        {
            DateTime to = toUtc.Value;
            opportunities = opportunities.Where(o => o.CreatedAt < to);
        }

        // The list is materialized once. An empty range returns early and skips the business-name
        // and stage-history queries.
        List<Opportunity> scopedOpportunities = opportunities.ToList();
        if (scopedOpportunities.Count == 0)
        {
            return Array.Empty<PipelineVelocityRow>();
        }

        // Per-business display names and every scoped opportunity's stage-change history in ONE query — no N+1
        Dictionary<int, string> businessNames = await this.businessService.GetBusinessNamesAsync();
        // History is fetched only for the scoped ids and grouped by opportunity. Indexing the
        // lookup with an id that has no history yields an empty sequence, not an error.
        ILookup<int, OpportunityStageHistory> historyByOpportunity = (await this.opportunityService
            .GetStageHistoryForOpportunitiesAsync(scopedOpportunities.Select(o => o.Id).ToList()))
            .ToLookup(h => h.OpportunityId);

        var rows = new List<PipelineVelocityRow>(scopedOpportunities.Count);
        // One now is shared by every open deal, so all rows measure to the same instant.
        DateTime now = DateTime.UtcNow;

        foreach (Opportunity opportunity in scopedOpportunities)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The history is listed once because it is read twice: once to find the stage entry,
            // once for StageChangeCount.
            IReadOnlyList<OpportunityStageHistory> history = historyByOpportunity[opportunity.Id].ToList();

            // Latest entry INTO the recorded stage (case-insensitive); CreatedAt when there is no such
            // history entry.
            DateTime inCurrentStage = history
                .Where(h => string.Equals(h.ToStage, opportunity.Stage, StringComparison.OrdinalIgnoreCase))
                .Select(h => (DateTime?)h.ChangedAt)
                .OrderByDescending(t => t)
                .FirstOrDefault() ?? opportunity.CreatedAt;

            // Lifecycle endpoint: WonAt/LostAt when the deal closed, the report's wall-clock now when it is
            // still open (pipeline age)
            DateTime terminalInstant = opportunity.WonAt ?? opportunity.LostAt ?? now;

            // Days are truncated, so 2.9 days shows as 2. Math.Max clamps negatives, for example a
            // stage entry dated after WonAt, to 0. WonAt wins over LostAt when both are set. A
            // business with no name shows as "Business #42" for id 42.
            rows.Add(new PipelineVelocityRow
            {
                OpportunityId = opportunity.Id,
                BusinessName = businessNames.GetValueOrDefault(opportunity.BusinessId, $"Business #{opportunity.BusinessId}"),
                OpportunityName = opportunity.Name,
                Stage = opportunity.Stage,
                Status = opportunity.Status,
                EstimatedValue = opportunity.EstimatedValue,
                Probability = opportunity.Probability,
                AssignedUser = opportunity.AssignedUser,
                CreatedAt = opportunity.CreatedAt,
                ExpectedCloseDate = opportunity.ExpectedCloseDate,
                ClosedAt = opportunity.WonAt ?? opportunity.LostAt, // open deal -> null
                DaysInPipeline = Math.Max(0, (int)(terminalInstant - opportunity.CreatedAt).TotalDays),
                DaysInCurrentStage = Math.Max(0, (int)(terminalInstant - inCurrentStage).TotalDays),
                StageChangeCount = history.Count
            });
        }

        // Longest in the current stage first
        return rows.OrderByDescending(r => r.DaysInCurrentStage).ToList();
    }
}
