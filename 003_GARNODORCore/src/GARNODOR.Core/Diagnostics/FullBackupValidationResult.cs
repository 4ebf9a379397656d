/*
 * Outcome of validating a full backup: success carries the staging folder path with an empty
 * message, and failure carries a message with StagingFolder left null.
 */
namespace GARNODOR.Core.Diagnostics;

public sealed class FullBackupValidationResult
{
    public bool IsValid { get; init; }
    public string Message { get; init; } = "";
    public string? StagingFolder { get; init; }

    public static FullBackupValidationResult Valid(string stagingFolder) => new()
    {
        IsValid = true,
        StagingFolder = stagingFolder
    };

    public static FullBackupValidationResult Invalid(string message) => new()
    {
        IsValid = false,
        Message = message
    };
}
