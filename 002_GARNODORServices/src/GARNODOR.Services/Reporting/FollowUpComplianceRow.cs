namespace GARNODOR.Services.Reporting;

/// <summary>
/// One row of the Follow-Up Compliance report — a single owner's compliance summary over the
/// report range. Carries the raw bucket counts plus three computed RATE percentages
/// (0–100, NOT fractions).
/// </summary>
public sealed class FollowUpComplianceRow
{
    /// <summary>The assigned owner (the <c>AssignedTo</c> text), or "Unassigned" when none is set.</summary>
    public string Owner { get; set; } = "";

    /// <summary>Total follow-ups this owner had due in the range (the rate denominator).</summary>
    public int TotalDue { get; set; }

    /// <summary>Follow-ups completed on or before their due time.</summary>
    public int OnTimeCount { get; set; }

    /// <summary>Follow-ups completed after their due time.</summary>
    public int LateCount { get; set; }

    /// <summary>Still-open follow-ups whose due time has already passed.</summary>
    public int StillOpenOverdueCount { get; set; }

    /// <summary>Still-open follow-ups whose due time has not yet passed.</summary>
    public int StillOpenNotDueCount { get; set; }

    /// <summary>Total overdue = <see cref="LateCount" /> + <see cref="StillOpenOverdueCount" />.</summary>
    public int OverdueCount { get; set; }

    /// <summary>Percentage completed on time: <c>OnTimeCount / TotalDue * 100</c>, guarding divide-by-zero. Already a percentage.</summary>
    public double OnTimeRate { get; set; }

    /// <summary>Percentage overdue: <c>OverdueCount / TotalDue * 100</c>, guarding divide-by-zero. Already a percentage.</summary>
    public double OverdueRate { get; set; }

    /// <summary>Percentage that reached completion (on time or late): <c>(OnTimeCount + LateCount) / TotalDue * 100</c>, guarding divide-by-zero. Already a percentage.</summary>
    public double CompletionRate { get; set; }
}
