/*
 * Converts the first worksheet of an Excel workbook into a CSV file in the temp folder and returns
 * its path, reading the used range row by row on a thread-pool task, turning each cell into text
 * and quoting it as needed.
 */
using ClosedXML.Excel;

namespace GARNODOR.Services.Importing.Excel;

public class ExcelToCsvConverter : IExcelToCsvConverter
{
    public Task<string> ConvertToTempCsvAsync(
        string excelFilePath,
        CancellationToken cancellationToken = default)
    {
        // The token is checked before the task starts and at each row, so a cancelled run throws
        // before any file is written.
        return Task.Run(() =>
        {
            using var workbook = new XLWorkbook(excelFilePath);
            if (workbook.Worksheets.Count == 0)
                throw new InvalidOperationException("This Excel file doesn't contain any worksheets.");

            var worksheet = workbook.Worksheets.First();
            var usedRange = worksheet.RangeUsed();

            var sb = new System.Text.StringBuilder();

            // A sheet with no used cells still produces an empty CSV file.
            if (usedRange is not null)
            {
                // Cells are addressed relative to the used range, so every row gets the same field
                // count, starting at the first used column rather than column A.
                var columnCount = usedRange.ColumnCount();
                foreach (var row in usedRange.Rows())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var fields = Enumerable.Range(1, columnCount)
                        .Select(col => EscapeCsvField(GetCellText(row.Cell(col))));

                    sb.AppendLine(string.Join(",", fields));
                }
            }

            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"GARNODOR-Import-{Guid.NewGuid():N}.csv");

            File.WriteAllText(tempPath, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return tempPath;
        }, cancellationToken);
    }

    private static string GetCellText(IXLCell cell)
    {
        if (cell.IsEmpty()) return "";
        return cell.DataType switch
        {
            XLDataType.Boolean => cell.GetBoolean().ToString(),
            XLDataType.DateTime => cell.GetDateTime().ToString("yyyy-MM-dd"),
            _ => cell.GetFormattedString(),
        };
    }

    /// <summary>
    /// Quotes are doubled inside the wrapping quotes, so a"b,c becomes "a""b,c".
    /// </summary>
    private static string EscapeCsvField(string field) =>
        field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r')
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field;
}
