/*
 * Outcome of an import run: row counts by category, a message, and the runtime session whose
 * timestamps give the duration.
 */
namespace GARNODOR.Core.Importing.Pipeline;

public class ImportPipelineResult
{
    public bool Success { get; set; }

    public bool Cancelled { get; set; }

    public ImportRuntimeSession Session { get; set; } = new();

    public int ProcessedRows { get; set; }

    public int ImportedRows { get; set; }

    public int SkippedRows { get; set; }

    public int ErrorRows { get; set; }

    public int WarningRows { get; set; }

    public int DuplicateRows { get; set; }

    public string Message { get; set; } = "";

    /// <summary>
    /// Zero until the session has a completion time, so an unfinished run reports no elapsed time.
    /// </summary>
    public TimeSpan Duration =>
        Session.CompletedAt.HasValue
            ? Session.CompletedAt.Value - Session.StartedAt
            : TimeSpan.Zero;
}
