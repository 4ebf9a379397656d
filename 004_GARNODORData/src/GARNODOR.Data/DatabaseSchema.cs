using System;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data;

/// <summary>
/// Inspects the state of the database file before Migrate() runs, so the
/// startup path can tell what kind of database (if any) it's pointed at.
///
/// Older versions of this app created their database with EnsureCreated(),
/// which builds the model's shape but never records anything in
/// __EFMigrationsHistory. Handing such a database straight to Migrate() would
/// try to CREATE tables that already exist and throw, so a current one is
/// stamped as already migrated once, and one that is too old is reported
/// instead of guessed at.
/// </summary>
public static class DatabaseSchema
{
    /// <summary>
    /// EF Core's own fixed, well-known name for its migration history table.
    /// </summary>
    public const string MigrationsHistoryTable = "__EFMigrationsHistory";

    /// <summary>
    /// Columns that every current database contains. A database lacking any
    /// one of them is not treated as current.
    /// </summary>
    public static readonly IReadOnlyList<(string Table, string Column)> Markers =
    [
        new("Businesses", "RecordType"),
        new("Businesses", "FirstName"),
        new("Businesses", "LastName"),
        new("BusinessKeyDates", "Label"),
        new("BusinessFollowUps", "KeyDateId"),
        new("EmailCampaigns", "StatusRuleEnabled"),
    ];

    /// <summary>
    /// True if the database has no tables yet, or if it carries every column
    /// listed in <see cref="Markers"/>.
    /// </summary>
    public static async Task<bool> IsCurrentAsync(SqliteConnection connection,
        CancellationToken cancellationToken = default)
    {
        // Remember whether the connection was already open, so the finally block closes it only
        // when this method opened it. A caller's open connection stays open.
        bool wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            await connection.OpenAsync(cancellationToken);

        try
        {
            await using (var command = connection.CreateCommand())
            {
                // Tables named sqlite_ are SQLite's own bookkeeping, so a file holding only those
                // still counts as empty.
                command.CommandText = """
                    SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';
                    """;
                // An empty database counts as current, so a fresh install is never reported as too
                // old.
                if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) == 0)
                {
                    return true;
                }
            }

            foreach (var (table, column) in Markers)
            {
                if (!await ColumnExistsAsync(connection, table, column, cancellationToken))
                {
                    return false;
                }
            }

            return true;
        }
        finally
        {
            if (!wasOpen)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// The state of the database file as decided by
    /// <see cref="PrepareForMigrationsAsync"/>:
    ///
    ///   - <see cref="PrepareResult.Ready"/>: no tables at all yet, or a current
    ///     database that already has a migration history. Migrate() is safe to
    ///     proceed.
    ///
    ///   - <see cref="PrepareResult.Baselined"/>: a current database without a
    ///     migration history; the first migration has been recorded as applied.
    ///
    ///   - <see cref="PrepareResult.TooOld"/>: a database that lacks at least one
    ///     of <see cref="Markers"/>. This surfaces for a human decision instead of
    ///     being guessed at.
    /// </summary>
    public enum PrepareResult
    {
        Ready,
        Baselined,
        TooOld,
    }

    /// <summary>
    /// Decides what state the database behind <paramref name="db"/> is in and
    /// stamps its history when that is safe. Call this once at startup BEFORE
    /// Migrate().
    /// </summary>
    public static async Task<PrepareResult> PrepareForMigrationsAsync(AppDbContext db,
        CancellationToken cancellationToken = default)
    {
        // This assumes the SQLite provider. Any other connection type throws InvalidCastException
        // here.
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        bool wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            await connection.OpenAsync(cancellationToken);

        try
        {
            long tableCount;
            bool hasHistoryTable;
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';
                    """;
                tableCount = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken));

                command.CommandText = """
                    SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsHistory';
                    """;
                hasHistoryTable = Convert.ToInt64(
                    await command.ExecuteScalarAsync(cancellationToken)) > 0;
            }

            if (tableCount == 0)
            {
                return PrepareResult.Ready; // genuine fresh install, nothing to decide
            }

            // Currentness is checked before the history table, so a database with a history but
            // missing markers is still TooOld.
            if (!await IsCurrentAsync(connection, cancellationToken))
            {
                return PrepareResult.TooOld; // genuinely not current -- don't guess
            }

            // With an existing history, Migrate() applies only the migrations not yet recorded.
            if (hasHistoryTable)
            {
                return PrepareResult.Ready;
            }

            // First() throws if the assembly has no migrations. Only the first migration is
            // stamped; any later ones stay pending for Migrate().
            var baselineId = db.Database.GetMigrations().First();
            // Uses EF Core's own informational version with any build metadata after '+' removed,
            // e.g. "1.2.3+abc" becomes "1.2.3". Falls back to "8.0.0" if the attribute is absent.
            var productVersion = (typeof(DbContext).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion ?? "8.0.0").Split('+')[0];

            await using var insert = connection.CreateCommand();
            // The table shape matches what EF creates. IF NOT EXISTS and OR IGNORE make a repeated
            // run leave the existing row untouched.
            insert.CommandText = """
                CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" ("MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY, "ProductVersion" TEXT NOT NULL);INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion") VALUES ($id, $version);
                """;
            insert.Parameters.AddWithValue("$id", baselineId);
            insert.Parameters.AddWithValue("$version", productVersion);
            await insert.ExecuteNonQueryAsync(cancellationToken);

            return PrepareResult.Baselined;
        }
        finally
        {
            if (!wasOpen)
                await connection.CloseAsync();
        }
    }

    private static async Task<bool> ColumnExistsAsync(SqliteConnection connection, string table, string column,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(\"" + table?.Replace("\"", "\"\"") + "\");";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        int nameOrdinal = -1;
        while (await reader.ReadAsync(cancellationToken))
        {
            // The ordinal is looked up once, on the first row, because it is only available when a
            // row exists.
            if (nameOrdinal < 0)
                nameOrdinal = reader.GetOrdinal("name");

            // Case is ignored because SQLite treats column names case-insensitively.
            if (string.Equals(reader.GetString(nameOrdinal), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
