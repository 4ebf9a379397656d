using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using GARNODOR.Core.Diagnostics;
using GARNODOR.Core.Licensing;

namespace GARNODOR.Data;

/// <summary>
/// Produces and validates database backups using SQLite's own online backup API (<see cref="SqliteConnection.BackupDatabase"/>),
/// not a raw file copy — that gives a point-in-time-consistent snapshot that's safe to take while the app is running, and avoids
/// the partial-file copies a naive <c>File.Copy</c> would risk.
/// </summary>
public sealed class DatabaseBackupService : IDatabaseBackupService
{
    // The standard SQLite header magic: "SQLite format 3\0" (16 bytes). Anything that doesn't start with this is definitively
    // not a SQLite database file, regardless of whether the file even opens.
    private static readonly byte[] SqliteHeaderMagic = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>
    /// Serializes CreateBackupAsync only. ValidateBackupFileAsync never takes it, so a validation
    /// can run during a backup.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<string> CreateBackupAsync(string destinationFolder, string label, CancellationToken cancellationToken = default)
    {
        // Only one snapshot runs at a time, so two backups never race.
        await gate.WaitAsync(cancellationToken);
        // The try starts after the wait succeeds, so a wait cancelled before entry never releases
        // a slot it didn't hold.
        try
        {
            Directory.CreateDirectory(destinationFolder);

            var sourcePath = AppDbContext.GetDatabasePath();
            if (!File.Exists(sourcePath))
            {
                throw new InvalidOperationException($"No database found at {sourcePath} to back up.");
            }

            // Local time to the second. The same label twice within one second gives the same file
            // name, and the later backup is written into that file.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var destinationPath = Path.Combine(destinationFolder, $"GARNODOR-Backup-{label}-{timestamp}.db");

            await using var source = new SqliteConnection($"Data Source={sourcePath};Mode=ReadOnly");
            await source.OpenAsync(cancellationToken);

            // Give a concurrent writer a bounded window to finish rather than failing immediately.
            await using (var setBusyTimeout = source.CreateCommand())
            {
                // 30000 ms is a 30-second wait on a locked database before SQLite reports busy.
                setBusyTimeout.CommandText = "PRAGMA busy_timeout=30000;";
                await setBusyTimeout.ExecuteNonQueryAsync(cancellationToken);
            }

            // No Mode is given, so SQLite's default read-write-create mode creates the file if it
            // is missing.
            await using var destination = new SqliteConnection($"Data Source={destinationPath}");
            await destination.OpenAsync(cancellationToken);

            // BackupDatabase is synchronous-only, so it's the one step here that can't honor cancellation at a finer grain
            // than "start vs. already done" — a cancel that arrives mid-copy simply can't interrupt it.
            await Task.Run(() => source.BackupDatabase(destination), cancellationToken);

            return destinationPath;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<DatabaseBackupValidationResult> ValidateBackupFileAsync(string backupFilePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(backupFilePath) || !File.Exists(backupFilePath))
        {
            return DatabaseBackupValidationResult.Invalid("File not found.");
        }

        if (!string.Equals(Path.GetExtension(backupFilePath), ".db", StringComparison.OrdinalIgnoreCase))
        {
            return DatabaseBackupValidationResult.Invalid($"This doesn't look like an {AppEditionInfo.ProductName} backup file (expected a .db file).");
        }

        // Read the raw header rather than just attempting to open it: a file opening as "a SQLite database" says nothing about
        // whether it's the right KIND of SQLite database (a quick_check below only catches corruption, not a wrong/empty file
        // that does happen to open cleanly).
        try
        {
            var header = new byte[SqliteHeaderMagic.Length];
            await using (var stream = new FileStream(backupFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var bytesRead = await stream.ReadAsync(header.AsMemory(0, header.Length), cancellationToken);
                // A file shorter than the 16-byte magic counts as not a database. A short read is
                // not retried.
                if (bytesRead < header.Length || !header.AsSpan().SequenceEqual(SqliteHeaderMagic))
                {
                    return DatabaseBackupValidationResult.Invalid("This file doesn't look like a SQLite database (unrecognized file header).");
                }
            }

            await using var connection = new SqliteConnection($"Data Source={backupFilePath};Mode=ReadOnly");
            await connection.OpenAsync(cancellationToken);

            await using (var quickCheck = connection.CreateCommand())
            {
                quickCheck.CommandText = "PRAGMA quick_check;";
                // quick_check returns "ok" alone when clean. Otherwise its first row is the first
                // problem found, and null means it returned no row.
                var result = (await quickCheck.ExecuteScalarAsync(cancellationToken))?.ToString();
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return DatabaseBackupValidationResult.Invalid($"This database file failed its integrity check: {result ?? "no result"}.");
                }
            }

            // This runs after the integrity check, so a corrupt file is reported as corrupt, not
            // as the wrong version.
            if (!await DatabaseSchema.IsCurrentAsync(connection, cancellationToken))
            {
                return DatabaseBackupValidationResult.Invalid($"This backup was made by an earlier test version of {AppEditionInfo.ProductName} and can't be restored into this version.");
            }

            return DatabaseBackupValidationResult.Valid();
        }
        catch (Exception ex)
        {
            return DatabaseBackupValidationResult.Invalid($"Could not read this file as a database: {ex.Message}");
        }
    }
}
