/*
 * Validation output for an import: the checked records and the issues found, with every count
 * computed afresh on each read.
 */
using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Core.Importing.Validation;

public class ImportValidationResult
{
    public List<BusinessRecord> Records { get; set; } = new();

    public List<ValidationIssue> Issues { get; set; } = new();

    public int TotalRecords => Records.Count;

    public int ValidRecords => Records.Count(x => !x.HasErrors);

    public int ErrorRecords => Records.Count(x => x.HasErrors);

    /// <summary>
    /// Counts only records with warnings and no errors, so no record is counted in both
    /// ErrorRecords and WarningRecords.
    /// </summary>
    public int WarningRecords => Records.Count(x => x.HasWarnings && !x.HasErrors);

    public int ErrorCount => Issues.Count(x => x.Severity == ValidationSeverity.Error);

    public int WarningCount => Issues.Count(x => x.Severity == ValidationSeverity.Warning);
}
