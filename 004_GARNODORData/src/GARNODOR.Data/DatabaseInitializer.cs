/*
 * Brings the SQLite database to the current schema at startup and then runs maintenance on it. An
 * existing file is first checked by DatabaseSchema. If it is too old, it is moved into a Backups
 * folder so a new database can be built. An existing database with applied migrations gets a
 * VACUUM INTO copy before any pending migrations run. If a migration fails, that copy is put back
 * and the error is rethrown. After that, the same context's connection is used in turn to create
 * the full-text index if it is missing, vacuum once, checkpoint the log and refresh planner
 * statistics. Each helper opens that connection only if it is closed, and closes only what it
 * opened.
 */
using GARNODOR.Core.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;

namespace GARNODOR.Data;

/// <summary>
/// Holds no state between calls; everything a run needs comes from the service provider and the
/// database file on disk.
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// The context and logger come from a scope created here, so both are disposed when the method
    /// returns. Callers get a result on success. A migration failure always propagates, whether or
    /// not the file could be restored.
    /// </summary>
    public static async Task<DatabaseInitializationResult> InitializeAsync(
        IServiceProvider serviceProvider,
        CancellationToken cancellationToken = default)
    {
        // Timing covers the whole run, including the maintenance steps after migration.
        var timer = Stopwatch.StartNew();
        using var scope = serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<AppDbContext>>();
        var databasePath = AppDbContext.GetDatabasePath();
        // At most one of these two paths ends up set. Once the old file is moved aside,
        // databasePath no longer exists, so no pre-migration backup is taken.
        string? setAsidePath = null;
        string? backupPath = null;

        logger.LogInformation("Initializing database at {DatabasePath}", databasePath);

        // Preparation is only attempted on an existing file; a missing file goes straight to
        // migration as a new database.
        if (File.Exists(databasePath))
        {
            var preparation = await DatabaseSchema.PrepareForMigrationsAsync(db, cancellationToken);

            // Any result other than Baselined or TooOld falls through with nothing logged or
            // moved.
            if (preparation == DatabaseSchema.PrepareResult.Baselined)
            {
                logger.LogInformation(
                    "Existing test database marked as already at the first migration (no data changed).");
            }
            else if (preparation == DatabaseSchema.PrepareResult.TooOld)
            {
                // Entity Framework's migration engine works by opening a database connection, and in the
                // Microsoft.Data.Sqlite provider that connection is held in a pool (it isn't physically closed when
                // the context is disposed, so the file is never really "released"). If we go straight to File.Move
                // from here it can hit an IOException complaining the file is still in use — even though our own
                // context has "finished" with it. CloseConnectionAsync closes our end properly; ClearAllPools then
                // shuts down any connections left open in the pool so there is nothing holding the old file when we
                // move it aside below.
                await db.Database.CloseConnectionAsync();
                // ClearAllPools empties every Microsoft.Data.Sqlite pool in the process, not only
                // the pool for this file.
                SqliteConnection.ClearAllPools();

                // From here on the path is empty, so the code below builds a fresh database in its
                // place.
                setAsidePath = SetAsideEarlierDatabase(databasePath);
                logger.LogWarning(
                    "The database was made by an earlier test version of GARNODOR-Pro. It was moved to {SetAsidePath} " +
                    "and a new, empty database is being created.", setAsidePath);
            }
        }

        // Applied migrations are read only when the file exists; a missing file is counted as
        // having none.
        var applied = File.Exists(databasePath) ? (await db.Database.GetAppliedMigrationsAsync(cancellationToken)).ToList() : [];
        var pending = (await db.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();

        // A backup is taken only when there is something to protect (at least one applied
        // migration) and something about to change (at least one pending). pending[0] is the first
        // migration to run, and it names the backup.
        if (pending.Count > 0 && applied.Count > 0 && File.Exists(databasePath))
        {
            backupPath = await BackupBeforeMigratingAsync(db, databasePath, pending[0], cancellationToken);
            logger.LogInformation("Saved a copy of the database before migrating: {BackupPath}", backupPath);
        }

        if (pending.Count > 0)
        {
            logger.LogInformation(
                "Applying {Count} migration(s): {Migrations}",
                pending.Count,
                string.Join(", ", pending));
            try
            {
                // MigrateAsync applies every pending migration in order; the list above is only
                // used for logging, the backup name and the result.
                await db.Database.MigrateAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "A database migration failed.");

                // Only an upgrade of an existing database has a backup, so a failed migration on a
                // new database is rethrown with nothing restored.
                if (backupPath is not null && File.Exists(backupPath))
                {
                    try
                    {
                        // Pooled connections are released first so the copy can overwrite the
                        // file. The -wal and -shm files from the failed attempt are removed so
                        // they are not left paired with the restored file.
                        await db.Database.CloseConnectionAsync();
                        SqliteConnection.ClearAllPools();
                        foreach (var suffix in new[] { "-wal", "-shm" })
                        {
                            if (File.Exists(databasePath + suffix))
                                File.Delete(databasePath + suffix);
                        }

                        File.Copy(backupPath, databasePath, overwrite: true);
                        logger.LogWarning("Put the database back from {BackupPath}.", backupPath);
                    }
                    catch (Exception copyEx)
                    {
                        // A failed restore is logged but swallowed, so the caller still sees the
                        // original migration exception.
                        logger.LogCritical(copyEx, "Couldn't put the database back from {BackupPath}.", backupPath);
                    }
                }

                // A bare throw keeps the original stack trace; none of the maintenance steps run
                // after a failure.
                throw;
            }
        }

        // This is read again after migrating, so the result reports the state actually on disk,
        // not the pre-migration list.
        var appliedAfter = (await db.Database.GetAppliedMigrationsAsync(cancellationToken)).ToList();

        // Order matters here: the index and VACUUM write first. In WAL mode, the checkpoint then
        // moves what they logged into the main file and truncates the log, and optimize runs last
        // on the finished schema.
        await EnsureBusinessSearchIndexAsync(db, logger, cancellationToken);
        await VacuumIfNotAlreadyDoneAsync(db, databasePath, logger, cancellationToken);
        await CheckpointWriteAheadLogAsync(db, logger, cancellationToken);
        await OptimizeQueryPlannerStatisticsAsync(db, logger, cancellationToken);

        timer.Stop();
        // Checks run in this order: set-aside, then new, then upgraded, then up to date. For
        // example, 3 applied and 2 pending gives "Database upgraded (2 migration(s)).", while 0
        // applied and 5 pending gives "New database created."
        var message = setAsidePath is not null
            ? "New database created; the earlier test database was set aside."
            : applied.Count == 0 && pending.Count > 0
                ? "New database created."
                : pending.Count > 0
                    ? $"Database upgraded ({pending.Count} migration(s))."
                    : "Database is up to date.";

        logger.LogInformation(
            "Database ready in {Elapsed}. {Message}",
            timer.Elapsed,
            message);

        // BackupPath reports whichever file this run produced. PendingMigrations is the list from
        // before migrating, and AppliedMigrations is the list from after.
        return new DatabaseInitializationResult
        {
            DatabasePath = databasePath,
            BackupPath = setAsidePath ?? backupPath,
            PendingMigrations = pending,
            AppliedMigrations = appliedAfter,
            IntegrityCheckPassed = true,
            IntegrityMessage = message,
            Duration = timer.Elapsed
        };
    }

    /// <summary>
    /// The copy goes in a Backups folder next to the database, or under the app base directory if
    /// the path has no folder. For a pending migration "001_AddIndex", the name uses "AddIndex",
    /// the text after the first underscore. The name also carries a local timestamp, and repeats
    /// get -2, -3 and so on.
    /// </summary>
    private static async Task<string> BackupBeforeMigratingAsync(
        AppDbContext db, string databasePath, string firstPending, CancellationToken cancellationToken)
    {
        var backupFolder = Path.Combine(Path.GetDirectoryName(databasePath) ?? AppContext.BaseDirectory, "Backups");
        Directory.CreateDirectory(backupFolder);

        var shortName = firstPending.Contains('_')
            ? firstPending[(firstPending.IndexOf('_') + 1)..]
            : firstPending;
        var datePart = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        var target = Path.Combine(backupFolder, $"GARNODOR-before-{shortName}-{datePart}.db");
        var suffix = 2;
        while (File.Exists(target))
        {
            target = Path.Combine(backupFolder, $"GARNODOR-before-{shortName}-{datePart}-{suffix}.db");
            suffix++;
        }

        // VACUUM INTO makes a perfectly clean, standalone copy of the database file without having to worry about
        // also copying the separate "-wal"/"-shm" files that WAL-mode databases keep alongside the .db.
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        // Opening only when closed, and closing only if opened here, leaves the connection EF Core
        // manages in the state it was found.
        var closeAfter = connection.State != System.Data.ConnectionState.Open;
        if (closeAfter) await connection.OpenAsync(cancellationToken);
        try
        {
            await using var command = connection.CreateCommand();
            // The path is bound as a parameter rather than spliced into the SQL. The loop above
            // picks an unused name because VACUUM INTO will not write over an existing database
            // file.
            command.CommandText = "VACUUM INTO $path;";
            command.Parameters.AddWithValue("$path", target);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            if (closeAfter) await connection.CloseAsync();
        }

        return target;
    }

    /// <summary>
    /// Moves rather than copies, so the caller must release every connection to the file first.
    /// Naming follows the same timestamp-plus-counter scheme as the pre-migration backup.
    /// </summary>
    private static string SetAsideEarlierDatabase(string databasePath)
    {
        var backupFolder = Path.Combine(Path.GetDirectoryName(databasePath) ?? AppContext.BaseDirectory, "Backups");
        Directory.CreateDirectory(backupFolder);

        var datePart = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var target = Path.Combine(backupFolder, $"GARNODOR-earlier-test-version-{datePart}.db");
        var suffix = 2;
        while (File.Exists(target))
        {
            target = Path.Combine(backupFolder, $"GARNODOR-earlier-test-version-{datePart}-{suffix}.db");
            suffix++;
        }

        // File.Move without overwrite throws if the target exists, which the naming loop avoids.
        File.Move(databasePath, target);

        // Move the leftover WAL/SHM side-files too (if there are any) so the new, empty database doesn't find
        // them and get confused.
        foreach (var suffixFile in new[] { "-wal", "-shm" })
        {
            // Each side file is renamed to match the moved database, so the pair stays together
            // and nothing is left beside the new file.
            var sidecar = databasePath + suffixFile;
            if (File.Exists(sidecar))
                File.Move(sidecar, target + suffixFile);
        }

        return target;
    }

    /// <summary>
    /// Checks sqlite_master for the index table and returns if it is there, so later starts do
    /// nothing. Otherwise it creates an FTS5 table over Businesses, three sync triggers and a
    /// backfill. All of this runs in one transaction, so a failure leaves nothing behind and the
    /// next start tries again.
    /// </summary>
    private static async Task EnsureBusinessSearchIndexAsync(AppDbContext db, ILogger logger, CancellationToken cancellationToken)
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        var closeAfter = connection.State != System.Data.ConnectionState.Open;
        if (closeAfter) await connection.OpenAsync(cancellationToken);
        try
        {
            await using (var checkCmd = connection.CreateCommand())
            {
                checkCmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'BusinessSearchIndex';";
                // COUNT(*) comes back as a long; the null fallback treats a missing value as "not
                // found".
                var exists = (long)(await checkCmd.ExecuteScalarAsync(cancellationToken) ?? 0L);
                // Returning here still runs the outer finally, so a connection opened above is
                // closed.
                if (exists > 0) return;
            }

            logger.LogInformation("Creating Business full-text search index (first run after upgrade)...");
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                // content='Businesses' makes this an external-content index: it stores only tokens
                // and reads column text from Businesses by Id. The column names listed must
                // therefore exist in Businesses.
                await ExecuteAsync(connection, (SqliteTransaction)transaction, cancellationToken, @"
                    CREATE VIRTUAL TABLE BusinessSearchIndex USING fts5(
                        BusinessName, BusinessNumber, CorporationNumber, BusinessType, Address, Street, City, Province, PostalCode, Phone, Email, Website, Category, Industry, NaicsCode, Status, CrmStatus, Source,
                        content='Businesses',
                        content_rowid='Id'
                    );");
                await ExecuteAsync(connection, (SqliteTransaction)transaction, cancellationToken, @"
                    CREATE TRIGGER Businesses_ai AFTER INSERT ON Businesses BEGIN
                        INSERT INTO BusinessSearchIndex(rowid, BusinessName, BusinessNumber, CorporationNumber, BusinessType, Address, Street, City, Province, PostalCode, Phone, Email, Website, Category, Industry, NaicsCode, Status, CrmStatus, Source)
                        VALUES (new.Id, new.BusinessName, new.BusinessNumber, new.CorporationNumber, new.BusinessType, new.Address, new.Street, new.City, new.Province, new.PostalCode, new.Phone, new.Email, new.Website, new.Category, new.Industry, new.NaicsCode, new.Status, new.CrmStatus, new.Source);
                    END;");
                // External-content FTS5 tables remove rows through the special 'delete' command,
                // which must be given the same old values that were indexed.
                await ExecuteAsync(connection, (SqliteTransaction)transaction, cancellationToken, @"
                    CREATE TRIGGER Businesses_ad AFTER DELETE ON Businesses BEGIN
                        INSERT INTO BusinessSearchIndex(BusinessSearchIndex, rowid, BusinessName, BusinessNumber, CorporationNumber, BusinessType, Address, Street, City, Province, PostalCode, Phone, Email, Website, Category, Industry, NaicsCode, Status, CrmStatus, Source)
                        VALUES('delete', old.Id, old.BusinessName, old.BusinessNumber, old.CorporationNumber, old.BusinessType, old.Address, old.Street, old.City, old.Province, old.PostalCode, old.Phone, old.Email, old.Website, old.Category, old.Industry, old.NaicsCode, old.Status, old.CrmStatus, old.Source);
                    END;");
                // An update is handled as removing the old tokens and then indexing the new values
                // for the same rowid.
                await ExecuteAsync(connection, (SqliteTransaction)transaction, cancellationToken, @"
                    CREATE TRIGGER Businesses_au AFTER UPDATE ON Businesses BEGIN
                        INSERT INTO BusinessSearchIndex(BusinessSearchIndex, rowid, BusinessName, BusinessNumber, CorporationNumber, BusinessType, Address, Street, City, Province, PostalCode, Phone, Email, Website, Category, Industry, NaicsCode, Status, CrmStatus, Source)
                        VALUES('delete', old.Id, old.BusinessName, old.BusinessNumber, old.CorporationNumber, old.BusinessType, old.Address, old.Street, old.City, old.Province, old.PostalCode, old.Phone, old.Email, old.Website, old.Category, old.Industry, old.NaicsCode, old.Status, old.CrmStatus, old.Source);
                        INSERT INTO BusinessSearchIndex(rowid, BusinessName, BusinessNumber, CorporationNumber, BusinessType, Address, Street, City, Province, PostalCode, Phone, Email, Website, Category, Industry, NaicsCode, Status, CrmStatus, Source)
                        VALUES (new.Id, new.BusinessName, new.BusinessNumber, new.CorporationNumber, new.BusinessType, new.Address, new.Street, new.City, new.Province, new.PostalCode, new.Phone, new.Email, new.Website, new.Category, new.Industry, new.NaicsCode, new.Status, new.CrmStatus, new.Source);
                    END;");
                // Rows that already exist are indexed in one pass; later changes reach the index
                // through the triggers above.
                await ExecuteAsync(connection, (SqliteTransaction)transaction, cancellationToken, @"
                    INSERT INTO BusinessSearchIndex(rowid, BusinessName, BusinessNumber, CorporationNumber, BusinessType, Address, Street, City, Province, PostalCode, Phone, Email, Website, Category, Industry, NaicsCode, Status, CrmStatus, Source)
                    SELECT Id, BusinessName, BusinessNumber, CorporationNumber, BusinessType, Address, Street, City, Province, PostalCode, Phone, Email, Website, Category, Industry, NaicsCode, Status, CrmStatus, Source FROM Businesses;");

                await transaction.CommitAsync(cancellationToken);
                logger.LogInformation("Business full-text search index created and backfilled successfully.");
            }
            catch
            {
                // Rollback undoes the table, triggers and backfill together before the error is
                // rethrown.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
        finally
        {
            if (closeAfter) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless the
    /// command's Transaction is set, so every statement in the index build is passed the
    /// transaction.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken cancellationToken, string sql)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Runs a full VACUUM once, using a marker file in the database folder as the record. The
    /// marker is written only after VACUUM succeeds, so a failure or cancellation means it runs
    /// again on the next start. A path with no folder skips this step entirely.
    /// </summary>
    private static async Task VacuumIfNotAlreadyDoneAsync(AppDbContext db, string databasePath, ILogger logger, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(databasePath);
        if (string.IsNullOrEmpty(folder)) return;

        var markerPath = Path.Combine(folder, ".vacuum-completed-v1");
        if (File.Exists(markerPath)) return;

        var connection = (SqliteConnection)db.Database.GetDbConnection();
        var closeAfter = connection.State != System.Data.ConnectionState.Open;
        if (closeAfter) await connection.OpenAsync(cancellationToken);
        try
        {
            logger.LogInformation("Running one-time database VACUUM (first run after upgrade)...");
            var stopwatch = Stopwatch.StartNew();

            await using var command = connection.CreateCommand();
            command.CommandText = "VACUUM;";
            await command.ExecuteNonQueryAsync(cancellationToken);

            logger.LogInformation("VACUUM completed in {ElapsedMs}ms.", stopwatch.ElapsedMilliseconds);
            // Only the marker's existence is checked later; its text is informational.
            await File.WriteAllTextAsync(markerPath, $"Completed {DateTime.UtcNow:O} in {stopwatch.ElapsedMilliseconds}ms.", cancellationToken);
        }
        finally
        {
            if (closeAfter) await connection.CloseAsync();
        }
    }

    private static async Task CheckpointWriteAheadLogAsync(AppDbContext db, ILogger logger, CancellationToken cancellationToken)
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        var closeAfter = connection.State != System.Data.ConnectionState.Open;
        if (closeAfter) await connection.OpenAsync(cancellationToken);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                var busy = reader.GetInt64(0);
                var walFrames = reader.GetInt64(1);
                var checkpointed = reader.GetInt64(2);
                logger.LogInformation("WAL checkpoint completed in {ElapsedMs}ms. Busy: {Busy}, WAL frames: {WalFrames}, checkpointed: {CheckpointedFrames}.",
                    stopwatch.ElapsedMilliseconds, busy, walFrames, checkpointed);
            }
        }
        finally
        {
            if (closeAfter) await connection.CloseAsync();
        }
    }

    private static async Task OptimizeQueryPlannerStatisticsAsync(AppDbContext db, ILogger logger, CancellationToken cancellationToken)
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        var closeAfter = connection.State != System.Data.ConnectionState.Open;
        if (closeAfter) await connection.OpenAsync(cancellationToken);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA optimize;";
            await command.ExecuteNonQueryAsync(cancellationToken);
            logger.LogInformation("PRAGMA optimize completed in {ElapsedMs}ms.", stopwatch.ElapsedMilliseconds);
        }
        finally
        {
            if (closeAfter) await connection.CloseAsync();
        }
    }
}
