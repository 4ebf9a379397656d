namespace GARNODOR.Core.Importing.Execution;

/// <summary>What the commit does with each incoming row, per its decision.</summary>
public enum ImportBusinessAction
{
    /// <summary>
    /// Numbering starts at 1, so a default 0 matches no action. The same holds for
    /// ImportUpdateMode.
    /// </summary>
    CreateNew = 1,
    UpdateExisting = 2,
    Skip = 3,
}

/// <summary>How an Update merges incoming values onto the existing business (PRD §10.7).</summary>
public enum ImportUpdateMode
{
    ReplaceWithIncomingValues = 1,
    FillBlankExistingFieldsOnly = 2,
}
