using System;
using Microsoft.Extensions.Logging;

namespace GARNODOR.Data;

/// <summary>
/// One-time, startup-only migration that moves the application's single SQLite
/// database file from its old location (next to the executable) to its new
/// location (<see cref="AppDbContext.GetDatabasePath"/>), so users don't lose
/// their data on the update that changes the storage location.
/// </summary>
/// <remarks>
/// Why this lives in the data layer: this is NOT a normal EF Core migration --
/// it's a file-system move that runs BEFORE EF opens or migrates the database,
/// exactly once, the very first time a user upgrades. A real EF migration
/// handles schema changes to an already-open database; this runs earlier than
/// that and only concerns the file's address. Keeping it out of AppDbContext,
/// migration files, and program startup is intentional: the data layer owns
/// "where does the database live and how do we get there," per the project's
/// architecture; the app project just calls one method at startup.
///
/// Why the pattern below (copy to a temp file + WAL/SHM sidecars, then move
/// into place) is exactly this and nothing more: partially-copied databases or
/// a skipped WAL look like data loss to users, so each of those is handled
/// explicitly rather than trusting a single File.Move.
/// </remarks>
public static class DatabaseLocationMigrator
{
    /// <summary>
    /// If there's a database at the old location but none at the new one, copies
    /// it to the new location preserving every row and table, leaving the
    /// original untouched. If no database exists at the old location, nothing
    /// happens (fresh install). If one ALREADY exists at the new location --
    /// meaning this has run successfully before, or the user deliberately
    /// overrode the startup location -- nothing happens either, so existing
    /// data at the new location is never touched or overwritten.
    /// </summary>
    /// <exception cref="Exception">
    /// Rethrown, after best-effort cleanup of the incomplete new copy, if any
    /// step fails. Throwing (rather than continuing with a half-migrated
    /// database) stops the app from starting against broken state; the untouched
    /// copy at the old location still exists for manual recovery.
    /// </exception>
    public static void MigrateIfNeeded(ILogger logger)
    {
        var newPath = AppDbContext.GetDatabasePath();
        if (File.Exists(newPath))
        {
            return; // Already migrated (or user override / a normal prior-version
            // startup); never touch or overwrite existing data at the new location.
        }

        var oldPath = AppDbContext.GetLegacyDatabasePath();
        if (!File.Exists(oldPath))
        {
            return; // Fresh install -- EF will create clean at the new location.
        }

        logger.LogWarning(
            "Found an existing database at the legacy location {LegacyPath}. Migrating it to the new location {NewPath}.",
            oldPath, newPath);

        var tempPath = newPath + ".migrating";
        try
        {
            // 1. Copy to a temp file first, NOT a bare move, so the main new
            //    location is never left with a partial file if anything fails.
            File.Copy(oldPath, tempPath, overwrite: false);

            // 2. Bring along the SQLite sidecars so any RECENTLY COMMITTED
            //    changes still sitting in the old database's write-ahead log
            //    (.db-wal, .db-shm) aren't silently lost -- these hold committed
            //    work that may not yet be checkpointed into the main .db file.
            foreach (var sidecarSuffix in new[] { "-wal", "-shm" })
            {
                var oldSidecar = oldPath + sidecarSuffix;
                if (File.Exists(oldSidecar))
                {
                    File.Copy(oldSidecar, newPath + sidecarSuffix, overwrite: false);
                }
            }

            // 3. Swap into place.
            File.Move(tempPath, newPath);

            logger.LogWarning(
                "Database migration complete. The database now opens from {NewPath}. The original copy remains at {LegacyPath} as a safety net and was not modified.",
                newPath, oldPath);
        }
        catch (Exception ex)
        {
            // Critical, not Error: an unattended startup with nobody watching
            // must still be able to surface this. Best-effort cleanup of the
            // incomplete new copy before rethrowing -- never attempt to undo or
            // repair the original, which was never deleted or modified.
            logger.LogCritical(ex,
                "Database migration from {LegacyPath} to {NewPath} failed. Startup is being aborted to avoid risking data loss -- the original database at the legacy location was not touched.",
                oldPath, newPath);
            TryDelete(tempPath);
            TryDelete(newPath + "-wal");
            TryDelete(newPath + "-shm");
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Deliberately swallowed: this is purely opportunistic cleanup
            // running after the real failure has already been logged and is
            // about to be rethrown, and a cleanup failure here must not replace
            // or mask that original, more meaningful exception.
        }
    }
}
