using GARNODOR.Core.Diagnostics;

namespace GARNODOR.Services.Settings;

/// <summary>
/// IDEA #12 — Full backup + restore service.
///
/// A "full" backup packages the user's data into a single ZIP archive
/// that can be re-imported on a new machine to restore to the
/// last-backed-up state.
/// </summary>
public interface IFullBackupService
{
    /// <summary>
    /// Create a ZIP backup at <paramref name="destinationZipPath"/>.
    /// Returns the path of the created backup.
    /// </summary>
    Task<string> CreateFullBackupAsync(string destinationZipPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate a backup ZIP in preparation for a restore.
    /// </summary>
    Task<FullBackupValidationResult> PrepareRestoreAsync(string zipFilePath, CancellationToken cancellationToken = default);
}
