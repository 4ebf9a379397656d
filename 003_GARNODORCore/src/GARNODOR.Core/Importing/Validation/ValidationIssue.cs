/*
 * One validation finding, tied to a source row and field, with its severity.
 */
namespace GARNODOR.Core.Importing.Validation;

public class ValidationIssue
{
    public int RowNumber { get; set; }

    public string FieldName { get; set; } = "";

    public string Message { get; set; } = "";

    public ValidationSeverity Severity { get; set; }
}
