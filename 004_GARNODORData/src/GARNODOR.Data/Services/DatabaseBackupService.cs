using GARNODOR.Core.Diagnostics;

namespace GARNODOR.Data;

/// <summary>
/// Produces full backups of the database and validates backup files.
/// </summary>
public interface IDatabaseBackupService
{
    /// <summary>
    /// Creates a full backup of the open database and returns the
    /// path of the finished backup file.
    /// </summary>
    Task<string> CreateBackupAsync(string destinationFolder, string label,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates a backup file and reports whether it is a readable database backup.
    /// </summary>
    Task<DatabaseBackupValidationResult> ValidateBackupFileAsync(string backupFilePath,
        CancellationToken cancellationToken = default);
}
