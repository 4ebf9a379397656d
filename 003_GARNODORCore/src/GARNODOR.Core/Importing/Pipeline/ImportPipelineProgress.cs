namespace GARNODOR.Core.Importing.Pipeline;

/// <summary>Progress of the import pipeline, reported every few hundred rows.</summary>
public class ImportPipelineProgress
{
    public int ProcessedRows { get; set; }

    public double RowsPerSecond { get; set; }

    public string StatusMessage { get; set; } = "";
}
