using GARNODOR.Core.Crm;
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Column definitions for the Pipeline Velocity report — the deal-level opportunity identity, the recorded
/// stage, and the velocity measures (including the days-in-current-stage bottleneck signal).
/// </summary>
public static class PipelineVelocityExportColumns
{
    /// <summary>
    /// Every column the Pipeline Velocity report can produce, in display order: deal identity, the recorded
    /// stage, deal value + win odds, assignment, then the velocity measures.
    /// </summary>
    public static readonly IReadOnlyList<ExportColumn<PipelineVelocityRow>> All = new List<ExportColumn<PipelineVelocityRow>>
    {
        new("Business Name", r => r.BusinessName),
        new("Opportunity Name", r => r.OpportunityName),
        new("Stage", r => OpportunityStageLabels.Current.Label(r.Stage)),
        new("Status", r => r.Status),
        new("Estimated Value", r => r.EstimatedValue),
        new("Probability (%)", r => r.Probability),
        new("Assigned User", r => r.AssignedUser),
        new("Days in Current Stage", r => r.DaysInCurrentStage),
        new("Days in Pipeline", r => r.DaysInPipeline),
        new("Stage Changes", r => r.StageChangeCount),
        new("Created", r => r.CreatedAt),
        new("Expected Close Date", r => r.ExpectedCloseDate),
        new("Closed", r => r.ClosedAt)
    };
}
