/*
 * Outcome of validating a database backup: Valid leaves Message empty, while Invalid carries the
 * reason.
 */
namespace GARNODOR.Core.Diagnostics;

public sealed class DatabaseBackupValidationResult
{
    public bool IsValid { get; init; }
    public string Message { get; init; } = "";

    public static DatabaseBackupValidationResult Valid() => new() { IsValid = true };
    public static DatabaseBackupValidationResult Invalid(string message) => new() { IsValid = false, Message = message };
}
