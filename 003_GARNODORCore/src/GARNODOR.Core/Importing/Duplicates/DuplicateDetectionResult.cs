using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Core.Importing.Duplicates;

/// <summary>The incoming records of an import and the existing businesses they matched.</summary>
public class DuplicateDetectionResult
{
    public List<BusinessRecord> IncomingRecords { get; set; } = new();

    public List<DuplicateMatchResult> Matches { get; set; } = new();
}
