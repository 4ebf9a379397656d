namespace GARNODOR.Core.Importing.Execution;

/// <summary>The counts of an import commit, and the errors of the rows that failed.</summary>
public class ImportExecutionResult
{
    public int CreatedCount { get; set; }

    public int UpdatedCount { get; set; }

    public int SkippedCount { get; set; }

    public int FailedCount { get; set; }

    public List<string> Errors { get; set; } = new();
}
