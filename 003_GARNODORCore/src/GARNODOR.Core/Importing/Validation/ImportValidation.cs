namespace GARNODOR.Core.Importing.Validation;

/// <summary>Severity of one validation finding (PRD §10.4).</summary>
public enum ValidationSeverity
{
    /// <summary>
    /// Ordered by rising severity, so Error compares greatest.
    /// </summary>
    Information,
    Warning,
    Error,
}
