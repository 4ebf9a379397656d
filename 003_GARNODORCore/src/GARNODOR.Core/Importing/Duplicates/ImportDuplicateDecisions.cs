namespace GARNODOR.Core.Importing.Duplicates;

/// <summary>The user's decision for one matched incoming record (PRD §10.6).</summary>
public enum DuplicateMatchDecision
{
    /// <summary>Not decided yet — the review table shows "Needs decision".</summary>
    Undecided,
    /// <summary>
    /// Undecided is the zero value, so an unset decision reads as Undecided.
    /// </summary>
    CreateNew,
    Merge,
    UpdateExisting,
    Ignore,
}
