namespace GARNODOR.Services.Reporting;

/// <summary>
/// One row of the Pipeline Velocity report — a single opportunity plus the stage it is in and
/// how long it has been there.
/// </summary>
public sealed class PipelineVelocityRow
{
    /// <summary>The opportunity id.</summary>
    public int OpportunityId { get; set; }

    /// <summary>Display name of the deal's business.</summary>
    public string BusinessName { get; set; } = "";

    /// <summary>Opportunity name.</summary>
    public string OpportunityName { get; set; } = "";

    /// <summary>Canonical stage key from the RECORDED row.</summary>
    public string Stage { get; set; } = "";

    /// <summary>Win status.</summary>
    public string Status { get; set; } = "";

    /// <summary>The deal's dollar value.</summary>
    public decimal EstimatedValue { get; set; }

    /// <summary>Win odds, 0–100.</summary>
    public int Probability { get; set; }

    /// <summary>The assignee text.</summary>
    public string AssignedUser { get; set; } = "";

    /// <summary>When the deal was created.</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Optional expected-close date.</summary>
    public DateTime? ExpectedCloseDate { get; set; }

    /// <summary>
    /// When the deal left the pipeline (actual win/loss); null while open.
    /// </summary>
    public DateTime? ClosedAt { get; set; }

    /// <summary>Velocity total: from <see cref="CreatedAt" /> to when it closed (actual win/loss) or to now
    /// while still open. Raw int days.</summary>
    public int DaysInPipeline { get; set; }

    /// <summary>The bottleneck signal: days in the RECORDED <see cref="Stage" /> — from the stage history's
    /// latest ChangedAt where ToStage == Stage (else CreatedAt) to when it closed (actual win/loss) or to now
    /// while open. Raw int days.</summary>
    public int DaysInCurrentStage { get; set; }

    /// <summary>Count of stage-change history rows — a busy-deal signal.</summary>
    public int StageChangeCount { get; set; }
}
