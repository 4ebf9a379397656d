/*
 * Settings for an import run; by default duplicate rows are skipped, rows with warnings are
 * allowed and errors do not stop the run.
 */
namespace GARNODOR.Core.Importing.Pipeline;

public class ImportPipelineOptions
{
    public bool SkipDuplicateRows { get; set; } = true;

    public bool AllowRowsWithWarnings { get; set; } = true;

    public bool StopOnErrors { get; set; } = false;

    public int BatchSize { get; set; } = 500;

    public int PreviewRows { get; set; } = 100;
}
