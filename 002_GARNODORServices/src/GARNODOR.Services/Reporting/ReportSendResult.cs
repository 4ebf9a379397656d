namespace GARNODOR.Services.Reporting;

/// <summary>
/// Result of trying to send a report.
/// </summary>
public sealed class ReportSendResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// This defaults to an empty array, so readers need no null check when it is left unset.
    /// </summary>
    public IReadOnlyList<string> Recipients { get; init; } = Array.Empty<string>();
}
