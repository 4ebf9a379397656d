/*
 * Writes a JSON snapshot of runtime, path and database-initialisation facts into a Diagnostics
 * folder under the application data directory. GenerateAsync builds the report and writes it
 * twice: once to a fixed startup-latest.json and once to a file named with a timestamp. Each write
 * serialises to a .tmp file that is then moved over the target. After both writes it checks that
 * the latest file exists, then prunes the timestamped files so that only the 20 newest remain.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using GARNODOR.Core.Diagnostics;
using GARNODOR.Core.Licensing;
using GARNODOR.Data;
using GARNODOR.Services.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.Services.Diagnostics;

public sealed class StartupDiagnosticsService : IStartupDiagnosticsService
{
    /// <summary>
    /// Shared by every write. Indented output keeps the report readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string DiagnosticsDirectory { get; }

    public StartupDiagnosticsService()
    {
        DiagnosticsDirectory = Path.Combine(
            AppEditionInfo.DataDirectory,
            "Diagnostics");
        Directory.CreateDirectory(DiagnosticsDirectory);
    }


    public async Task<StartupDiagnosticReport> GenerateAsync(
        DatabaseInitializationResult databaseResult,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(databaseResult);
        // Creates the folder again here in case it was removed after the constructor ran.
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(DiagnosticsDirectory);

        // GetEntryAssembly can return null, so this falls back to the service's own assembly. A
        // missing version then becomes "Unknown".
        var assembly = Assembly.GetEntryAssembly()
            ?? typeof(StartupDiagnosticsService).Assembly;

        var version = assembly.GetName().Version?.ToString() ?? "Unknown";
        var logDirectory = Path.Combine(AppEditionInfo.DataDirectory, "Logs");

        // Values holds plain strings. A null BackupPath becomes "Not required", and the duration
        // uses the N0 format in the current culture, so 1234.6 ms becomes "1,235" under en-US.
        StartupDiagnosticReport report = new()
        {
            ApplicationVersion = version,
            OperatingSystem = RuntimeInformation.OSDescription,
            RuntimeVersion = RuntimeInformation.FrameworkDescription,
            BaseDirectory = AppContext.BaseDirectory,
            DatabasePath = databaseResult.DatabasePath,
            PreferencesPath = JsonUserPreferencesService.GetPreferencesPath(),
            LogDirectory = logDirectory,
            Values = new Dictionary<string, string>
            {
                ["DatabaseIntegrity"] = databaseResult.IntegrityMessage,
                ["DatabaseBackup"] = databaseResult.BackupPath ?? "Not required",
                ["PendingMigrationsAtStartup"] = databaseResult.PendingMigrations.Count.ToString(),
                ["AppliedMigrations"] = databaseResult.AppliedMigrations.Count.ToString(),
                ["DatabaseInitializationMilliseconds"] = databaseResult.Duration.TotalMilliseconds.ToString("N0"),
                ["ProcessArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["OSArchitecture"] = RuntimeInformation.OSArchitecture.ToString(),
                ["MachineName"] = Environment.MachineName,
                ["UserInteractive"] = Environment.UserInteractive.ToString()
            }
        };

        var latestPath = Path.Combine(
            DiagnosticsDirectory,
            "startup-latest.json");

        // The timestamp is local time to the second. Two reports generated in the same second get
        // the same name, and the second move overwrites the first.
        var historicalPath = Path.Combine(
            DiagnosticsDirectory,
            $"startup-{DateTime.Now:yyyyMMdd-HHmmss}.json");

        await WriteReportAsync(latestPath, report, cancellationToken);
        await WriteReportAsync(historicalPath, report, cancellationToken);

        // Confirms the file callers look for is really in place. Without it, a missing file would
        // only surface later when someone tries to read it.
        if (!File.Exists(latestPath))
        {
            throw new IOException(
                $"Startup diagnostics could not be written to '{latestPath}'.");
        }

        // Runs after both writes, so the new timestamped file counts toward the 20 that are kept.
        DeleteOldReports(maximumFiles: 20);

        return report;
    }

    private static async Task WriteReportAsync(
        string path,
        StartupDiagnosticReport report,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("Diagnostics path has no directory."));

        // The target path is replaced only after serialisation finishes. If serialisation throws,
        // the previous report stays untouched and only the .tmp file is left behind.
        var temporaryPath = path + ".tmp";

        await using (var stream = new FileStream(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 16384,
            useAsync: true))
        {
            await JsonSerializer.SerializeAsync(
                stream,
                report,
                JsonOptions,
                cancellationToken);

            // Flushes the buffered bytes, honouring the token, before the stream is disposed and
            // the file is moved.
            await stream.FlushAsync(cancellationToken);
        }

        File.Move(temporaryPath, path, overwrite: true);
    }

    private void DeleteOldReports(int maximumFiles)
    {
        // The pattern also matches startup-latest.json, so that file is filtered out by name. The
        // rest are sorted newest first by creation time, and Skip keeps the first 20. With 23
        // timestamped files, the 3 oldest are deleted.
        var candidates = new DirectoryInfo(DiagnosticsDirectory)
            .GetFiles("startup-*.json")
            .Where(x => !x.Name.Equals(
                "startup-latest.json",
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.CreationTimeUtc)
            .ToArray();

        foreach (var file in candidates.Skip(maximumFiles))
        {
            try
            {
                file.Delete();
            }
            catch
            {
                // Cleanup failure must not prevent a usable startup diagnostics report.
            }
        }
    }
}
