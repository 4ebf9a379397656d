/*
 * Reads the file twice. The first pass reads it directly to find the first line with content for
 * delimiter detection; the second goes through the stream reader to collect the columns and rows.
 */
using GARNODOR.Core.Importing.Preview;

namespace GARNODOR.Services.Importing.Csv;

public interface ICsvPreviewProvider
{
    /// <summary>
    /// maxRows limits data rows only; the header is not counted against it.
    /// </summary>
    Task<ImportPreviewResult> GetPreviewAsync(string filePath, int maxRows = 100);
}

/// <summary>
/// CSV preview: detects the delimiter from the header line, then reads the header as the
/// columns and up to <c>maxRows</c> data rows through <see cref="ICsvStreamReader"/>.
/// </summary>
public class CsvPreviewService : ICsvPreviewProvider
{
    private readonly ICsvStreamReader csvStreamReader;

    public CsvPreviewService(ICsvStreamReader csvStreamReader)
    {
        this.csvStreamReader = csvStreamReader;
    }

    public async Task<ImportPreviewResult> GetPreviewAsync(string filePath, int maxRows = 100)
    {
        ImportPreviewResult result = new() { FilePath = filePath, FileType = "CSV" };

        // A missing file returns Success false with a message instead of throwing.
        if (!File.Exists(filePath))
        {
            result.Message = "File does not exist.";
            return result;
        }

        string? headerLine;
        using (StreamReader reader = new(filePath, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        {
            // Leading whitespace-only lines are skipped, as the stream reader also skips them, so
            // both steps treat the same line as the header.
            do { headerLine = await reader.ReadLineAsync(); } while (headerLine is not null && headerLine.Trim().Length == 0);
        }

        if (headerLine is null)
        {
            result.Message = "CSV file is empty.";
            return result;
        }

        result.Delimiter = FileInspectionService.DetectDelimiter(headerLine);

        await foreach (CsvStreamRecord row in csvStreamReader.ReadAsync(filePath, result.Delimiter))
        {
            if (result.Columns.Count == 0)
            {
                // The first record becomes the column list. A blank header cell is named by its
                // 1-based position, so a blank third cell becomes "Column 3".
                result.Columns = row.Values
                    .Select((name, index) => new PreviewColumn
                    {
                        Name = string.IsNullOrWhiteSpace(name) ? $"Column {index + 1}" : name.Trim(),
                        Index = index
                    })
                    .ToList();
                continue;
            }

            // This check comes after the header branch, so up to maxRows data rows are kept.
            // Reading stops when one more row arrives.
            if (result.Rows.Count >= maxRows)
            {
                break;
            }

            // RowNumber is the stream reader's record count, with the header as 1, so the first
            // data row is normally 2.
            result.Rows.Add(new PreviewRow { RowNumber = row.RowNumber, Cells = row.Values });
        }

        // A file with only a header row still succeeds, with zero rows.
        result.Success = true;
        result.Message = $"Previewing {result.Rows.Count} row(s) of {result.Columns.Count} column(s).";
        return result;
    }
}
