using GARNODOR.Core.Licensing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GARNODOR.Data;

/// <summary>
/// Startup half of the two-phase full backup restore. A complete backup set is extracted into a staging folder and this
/// marker records that folder; the next startup consumes it, moving the staged database, documents, attachments,
/// configuration files and logo into the data folder before the database is opened.
/// </summary>
public static class PendingFullRestoreMarker
{
    private const string MarkerFileName = ".pending-full-restore";

    /// <summary>
    /// The marker lives beside the database file, not under the data folder, so it is found before
    /// the database is opened.
    /// </summary>
    private static string MarkerPath =>
        Path.Combine(Path.GetDirectoryName(AppDbContext.GetDatabasePath())!, MarkerFileName);

    /// <summary>Stages a full restore from the given staging folder.</summary>
    public static void Stage(string stagingFolderPath) => File.WriteAllText(MarkerPath, stagingFolderPath);

    /// <returns><see langword="true"/> when a staged full restore was applied before the database opened.</returns>
    public static bool TryConsume(ILogger logger, out string? appliedFrom)
    {
        appliedFrom = null;
        string markerPath = MarkerPath;
        if (!File.Exists(markerPath)) return false;

        // Trim drops a trailing newline or spaces around the path. Any read failure here
        // propagates and leaves the marker in place.
        string stagingFolder = File.ReadAllText(markerPath).Trim();
        try
        {
            // Even on this early return, the finally still removes the marker, so a vanished
            // staging folder is reported once and not retried.
            if (string.IsNullOrWhiteSpace(stagingFolder) || !Directory.Exists(stagingFolder))
            {
                logger.LogWarning("A full restore was staged, but the staging folder {StagingFolder} no longer exists. Restore was skipped; nothing was changed.", stagingFolder);
                return false;
            }

            string dataRoot = AppEditionInfo.DataDirectory;

            // 1. The SQLite database. The staged file is copied over the live path; WAL/SHM companions next to it
            //    belong to the old database and have to go.
            string stagedDatabase = Path.Combine(stagingFolder, "database.db");
            if (File.Exists(stagedDatabase))
            {
                string databasePath = AppDbContext.GetDatabasePath();
                // Pooled connections may still hold the database file open; clearing them lets the
                // overwrite go through.
                SqliteConnection.ClearAllPools();
                File.Copy(stagedDatabase, databasePath, overwrite: true);
                foreach (string sidecarSuffix in new[] { "-wal", "-shm" })
                {
                    string sidecar = databasePath + sidecarSuffix;
                    if (File.Exists(sidecar)) File.Delete(sidecar);
                }
            }

            // 2. Document folder and email attachment folders. The live folders are replaced in full by the staged ones.
            string liveDocuments = Path.Combine(dataRoot, "Documents");
            string stagedDocuments = Path.Combine(stagingFolder, "Documents");
            // The live folder is deleted first because Directory.Move fails when the target
            // exists. If the backup has no staged folder, the live one is still removed.
            if (Directory.Exists(liveDocuments)) Directory.Delete(liveDocuments, recursive: true);
            if (Directory.Exists(stagedDocuments)) Directory.Move(stagedDocuments, liveDocuments);

            // Same delete-then-move rule as Documents, applied to each attachment folder.
            foreach (string attachmentFolder in new[] { "EmailPictures", "EmailAttachments" })
            {
                string liveFolder = Path.Combine(dataRoot, attachmentFolder);
                string stagedFolder = Path.Combine(stagingFolder, attachmentFolder);
                if (Directory.Exists(liveFolder)) Directory.Delete(liveFolder, recursive: true);
                if (Directory.Exists(stagedFolder)) Directory.Move(stagedFolder, liveFolder);
            }

            // 3. The non-database JSON configuration files and the company logo.
            foreach (string configFile in new[]
            {
                "preferences.json",
                "smtp-settings.json",
                "tracking-settings.json",
                "report-schedules.json",
                "users.json"
            })
            {
                string stagedFile = Path.Combine(stagingFolder, configFile);
                // Unlike the folders, a config file missing from the staging set leaves the live
                // file untouched.
                if (File.Exists(stagedFile)) File.Copy(stagedFile, Path.Combine(dataRoot, configFile), overwrite: true);
            }

            // Matches a staged logo with any extension. Files are only copied here; no live logo
            // is deleted.
            foreach (string stagedLogo in Directory.GetFiles(stagingFolder, "CompanyLogo.*"))
            {
                File.Copy(stagedLogo, Path.Combine(dataRoot, Path.GetFileName(stagedLogo)), overwrite: true);
            }

            // Set only after every step succeeded. The finally reads it to decide whether the
            // staging folder may be deleted, so a failed restore keeps its staged files.
            appliedFrom = stagingFolder;
            logger.LogWarning("Restored a full backup from staged folder {StagingFolder}.", stagingFolder);
            return true;
        }
        catch (Exception ex)
        {
            // The marker is removed in the finally below either way, so a failed restore cannot wedge the app in a
            // retry loop.
            logger.LogCritical(ex, "Staged full restore from {StagingFolder} failed.", stagingFolder);
            return false;
        }
        finally
        {
            // The marker is removed on success and on failure alike; the staging folder only after a successful restore.
            if (appliedFrom != null) TryDeleteFolder(stagingFolder);
            TryDeleteMarker(markerPath);
        }
    }

    private static void TryDeleteFolder(string folderPath)
    {
        try
        {
            if (Directory.Exists(folderPath)) Directory.Delete(folderPath, recursive: true);
        }
        catch
        {
            // Best-effort: a failed cleanup only leaves a stale folder.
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
