/*
 * Keeps a capped, file-backed log of report sends as JSON. Appends load the whole file, add the
 * record, trim the oldest entries and rewrite the file. Each load-modify-save happens under a
 * single-slot semaphore so calls on one instance do not interleave. Reads return newest first,
 * optionally filtered by report type.
 */
using System.Text.Json;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Reporting;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// File-backed implementation of <see cref="IReportSendHistoryService"/>. Stored in the app's
/// data directory. History is capped at <see cref="MaxRecords"/> entries so a
/// long-running install doesn't grow this file without bound.
/// </summary>
public class ReportSendHistoryService : IReportSendHistoryService
{
    private const int MaxRecords = 500;

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string filePath;
    /// <summary>
    /// Allows one holder at a time, so a concurrent append cannot read a file that another append
    /// is about to replace.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    public ReportSendHistoryService()
    {
        filePath = GetHistoryPath();
        // Creates the data directory up front so the first save does not fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public static string GetHistoryPath()
    {
        return Path.Combine(AppEditionInfo.DataDirectory, "report-send-history.json");
    }

    public async Task AppendAsync(ReportSendRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);

        await gate.WaitAsync(cancellationToken);
        try
        {
            ReportSendHistory history = await LoadInternalAsync(cancellationToken);
            history.Records.Add(record);

            if (history.Records.Count > MaxRecords)
            {
                // This drops the oldest records from the front. With 501 records, one is removed,
                // leaving the newest 500.
                history.Records.RemoveRange(0, history.Records.Count - MaxRecords);
            }

            await SaveInternalAsync(history, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<ReportSendRecord>> GetHistoryAsync(string? reportType = null, int take = 25, CancellationToken cancellationToken = default)
    {
        // The gate covers only the load; filtering and ordering then work on this call's own copy
        // of the history.
        await gate.WaitAsync(cancellationToken);
        ReportSendHistory history;
        try
        {
            history = await LoadInternalAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }

        IEnumerable<ReportSendRecord> filtered = history.Records;
        if (!string.IsNullOrWhiteSpace(reportType))
        {
            filtered = filtered.Where(r => string.Equals(r.ReportType, reportType, StringComparison.OrdinalIgnoreCase));
        }

        // Records are stored oldest first, so reversing before Take yields the newest matches. For
        // example, take 25 of 40 gives the last 25 appended.
        return filtered.Reverse().Take(take).ToList();
    }

    private async Task<ReportSendHistory> LoadInternalAsync(CancellationToken cancellationToken)
    {
        // A missing file means no history yet.
        if (!File.Exists(filePath))
        {
            return new ReportSendHistory();
        }

        try
        {
            await using FileStream stream = File.OpenRead(filePath);
            ReportSendHistory? loaded = await JsonSerializer.DeserializeAsync<ReportSendHistory>(stream, JsonOptions, cancellationToken);
            return loaded ?? new ReportSendHistory();
        }
        catch (JsonException)
        {
            return new ReportSendHistory();
        }
        catch (IOException)
        {
            return new ReportSendHistory();
        }
    }

    private async Task SaveInternalAsync(ReportSendHistory history, CancellationToken cancellationToken)
    {
        // The JSON is written to a sibling .tmp file, then moved over the real file in one step.
        // An interrupted write leaves the previous history file intact.
        string temporaryFile = filePath + ".tmp";
        await using (FileStream stream = new FileStream(temporaryFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, history, JsonOptions, cancellationToken);
        }

        File.Move(temporaryFile, filePath, overwrite: true);
    }
}
