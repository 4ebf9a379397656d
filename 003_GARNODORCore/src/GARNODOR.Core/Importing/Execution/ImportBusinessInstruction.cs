using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Core.Importing.Execution;

/// <summary>What the commit does with one incoming record.</summary>
public class ImportBusinessInstruction
{
    public BusinessRecord Record { get; set; } = new();

    public ImportBusinessAction Action { get; set; } = ImportBusinessAction.CreateNew;

    /// <summary>The business an <see cref="ImportBusinessAction.UpdateExisting"/> writes to.</summary>
    public int? ExistingBusinessId { get; set; }

    public ImportUpdateMode UpdateMode { get; set; } = ImportUpdateMode.ReplaceWithIncomingValues;

    public double MatchScore { get; set; }
}
