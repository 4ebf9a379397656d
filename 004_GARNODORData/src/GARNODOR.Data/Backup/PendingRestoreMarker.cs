using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GARNODOR.Data;

/// <summary>
/// Database-only staging marker: when a backup is restored from the running app, connections to the SQLite file must be
/// released before that file can be overwritten. The actual copy happens on the next startup, before the database is opened.
/// </summary>
public static class PendingRestoreMarker
{
    private const string MarkerFileName = ".pending-restore";

    /// <summary>
    /// The marker sits beside the database file, so it can be checked before the database is
    /// opened.
    /// </summary>
    private static string MarkerPath => Path.Combine(Path.GetDirectoryName(AppDbContext.GetDatabasePath())!, MarkerFileName);

    /// <summary>Stages a restore from the given backup file.</summary>
    public static void Stage(string backupFilePath) => File.WriteAllText(MarkerPath, backupFilePath);

    /// <returns><see langword="true"/> when a backup was copied over the database before it was opened.</returns>
    public static bool TryConsume(ILogger logger, out string? appliedFrom)
    {
        appliedFrom = null;
        string markerPath = MarkerPath;
        if (!File.Exists(markerPath)) return false;

        // Trim drops a trailing newline or spaces around the stored path.
        string backupFile = File.ReadAllText(markerPath).Trim();
        try
        {
            // The finally still deletes the marker, so a missing backup is logged once and not
            // retried.
            if (string.IsNullOrWhiteSpace(backupFile) || !File.Exists(backupFile))
            {
                logger.LogWarning("A database restore was staged, but the backup file {BackupPath} no longer exists. Restore was skipped; the current database was left unchanged.", backupFile);
                return false;
            }

            string databasePath = AppDbContext.GetDatabasePath();
            // Pooled connections can keep the database file open; clearing them frees it for the
            // overwrite.
            SqliteConnection.ClearAllPools();
            File.Copy(backupFile, databasePath, overwrite: true);

            foreach (string sidecarSuffix in new[] { "-wal", "-shm" })
            {
                string sidecar = databasePath + sidecarSuffix;
                if (File.Exists(sidecar)) File.Delete(sidecar);
            }

            // Set only after the copy and sidecar cleanup finished.
            appliedFrom = backupFile;
            logger.LogWarning("Restored the database from staged backup {BackupPath}.", backupFile);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Staged database restore from {BackupPath} failed.", backupFile);
            return false;
        }
        finally
        {
            // Runs on success, skip and failure alike, so a staged restore is attempted at most
            // once. The backup file itself is never deleted.
            TryDeleteMarker(markerPath);
        }
    }

    private static void TryDeleteMarker(string markerPath)
    {
        try
        {
            if (File.Exists(markerPath)) File.Delete(markerPath);
        }
        catch
        {
            // Best-effort: a failed cleanup only re-triggers a restore.
        }
    }
}
