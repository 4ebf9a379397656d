/*
 * Streams a CSV file once to count its rows, take the header as columns and keep the first rows
 * for preview, reporting progress and rows per second along the way. A missing file or a non-CSV
 * extension returns an unsuccessful result at once. Cancellation becomes a cancelled result rather
 * than an exception. The file is read with a comma delimiter.
 */
using System.Diagnostics;
using GARNODOR.Core.Importing.Pipeline;
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Services.Importing.Csv;

namespace GARNODOR.Services.Importing.Pipeline;

public class ImportPipelineService : IImportPipelineService
{
    private readonly ICsvStreamReader csvStreamReader;

    public ImportPipelineService(ICsvStreamReader csvStreamReader)
    {
        this.csvStreamReader = csvStreamReader;
    }

    public async Task<ImportPipelineResult> AnalyzeAsync(
        string filePath,
        ImportPipelineOptions options,
        IProgress<ImportPipelineProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ImportPipelineResult result = new();
        // StartedAt and CompletedAt use local time.
        ImportRuntimeSession session = new()
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            FileType = Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant(),
            StartedAt = DateTime.Now
        };
        result.Session = session;

        if (!File.Exists(filePath))
        {
            result.Success = false;
            result.Message = "File does not exist.";
            return result;
        }

        // Judged by the extension alone, compared ignoring case.
        if (!string.Equals(session.FileType, "CSV", StringComparison.OrdinalIgnoreCase))
        {
            result.Success = false;
            result.Message = "Import Engine 2.0 streaming pipeline currently supports CSV files only.";
            return result;
        }

        Stopwatch stopwatch = Stopwatch.StartNew();

        try
        {
            int processed = 0;
            string delimiter = ",";

            await foreach (CsvStreamRecord row in csvStreamReader.ReadAsync(filePath, delimiter, cancellationToken))
            {
                processed++;

                // processed counts the header too, so the first record is taken as the header row.
                if (processed == 1)
                {
                    session.TotalColumns = row.Values.Count;
                    session.Columns = row.Values
                        .Select((name, index) => new PreviewColumn
                        {
                            Name = string.IsNullOrWhiteSpace(name) ? $"Column {index + 1}" : name.Trim(),
                            Index = index
                        })
                        .ToList();
                    continue;
                }

                // options.PreviewRows limits how many rows are kept; every later row is still read
                // and counted.
                if (session.PreviewRows.Count < options.PreviewRows)
                {
                    session.PreviewRows.Add(new PreviewRow
                    {
                        RowNumber = row.RowNumber,
                        Cells = row.Values
                    });
                }

                // Progress is reported every 250 records counting the header, so the first report
                // comes at the 249th data row.
                if (processed % 250 == 0)
                {
                    ReportProgress(progress, processed, stopwatch, "Analyzing CSV file...");
                }
            }

            // The total excludes the header; an empty file gives 0 rather than -1.
            session.TotalRows = Math.Max(0, processed - 1);
            session.CompletedAt = DateTime.Now;

            result.Success = true;
            result.Message = "CSV file analyzed successfully.";
            result.ProcessedRows = session.TotalRows;
            // The final report is sent even when fewer than 250 records were read, and its count
            // includes the header.
            ReportProgress(progress, processed, stopwatch, "Analysis complete.");
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught; other failures, such as I/O errors, propagate to the
            // caller.
            session.CompletedAt = DateTime.Now;
            result.Cancelled = true;
            result.Success = false;
            result.Message = "Import analysis was cancelled.";
        }

        return result;
    }

    private static void ReportProgress(
        IProgress<ImportPipelineProgress>? progress,
        int processedRows,
        Stopwatch stopwatch,
        string message)
    {
        if (progress is null)
        {
            return;
        }

        // The 0.1-second floor avoids dividing by zero early on. For example, 250 rows after 0.02
        // s report 2,500 rows/s rather than 12,500.
        double seconds = Math.Max(0.1, stopwatch.Elapsed.TotalSeconds);
        progress.Report(new ImportPipelineProgress
        {
            ProcessedRows = processedRows,
            RowsPerSecond = processedRows / seconds,
            StatusMessage = message
        });
    }
}
