/*
 * Exports any sequence of items using caller-supplied columns, each made of a header and a value
 * selector. It also works out the folder that exports go to. For CSV, each value is formatted as
 * invariant text, escaped, and added to a single string that is written once. For Excel,
 * BuildWorkbook puts the headers in row 1 and typed values from row 2, and the workbook is then
 * saved to a path or to a byte array. Both paths check cancellation once per item.
 */
using System.Text;
using ClosedXML.Excel;
using GARNODOR.Services.Settings;

namespace GARNODOR.Services.Export;

/// <summary>
/// Production export engine. CSV is plain UTF-8 (with BOM, so Excel opens it in the right
/// encoding without prompting), built in memory before writing. Excel goes through
/// ClosedXML, run off the calling thread via <c>Task.Run</c>.
/// </summary>
public class DataExportService : IDataExportService
{
    private readonly IUserPreferencesService preferencesService;

    public DataExportService(IUserPreferencesService preferencesService)
    {
        this.preferencesService = preferencesService;
    }

    public async Task<string> ResolveExportFolderAsync()
    {
        var preferences = await preferencesService.LoadAsync();
        // A null or whitespace ExportFolderPath falls back to GARNODOR-Exports on the Desktop.
        // Either way the folder is created before it is returned.
        var folder = string.IsNullOrWhiteSpace(preferences.ExportFolderPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GARNODOR-Exports")
            : preferences.ExportFolderPath;

        Directory.CreateDirectory(folder);
        return folder;
    }

    public async Task ExportToCsvAsync<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string filePath, CancellationToken cancellationToken = default)
    {
        var sb = new StringBuilder();
        // Headers go through the same escaping as values, so a header containing a comma stays one
        // field.
        sb.AppendLine(string.Join(",", columns.Select(c => EscapeCsvField(c.Header))));
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Values are formatted before escaping. A decimal 1234.5 becomes 1234.5 in every
            // culture, so a comma decimal separator cannot split a field.
            var row = columns.Select(c => EscapeCsvField(FormatValue(c.ValueSelector(item)))).ToArray();
            sb.AppendLine(string.Join(",", row));
        }

        // The token is also passed to the write, so cancelling after the last row can still stop
        // the file from being written.
        await File.WriteAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), cancellationToken);
    }

    public Task ExportToExcelAsync<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string filePath, string sheetName = "Export", CancellationToken cancellationToken = default)
    {
        // If the token is already cancelled, Task.Run never starts the work. Once running,
        // BuildWorkbook checks the token per item.
        return Task.Run(() =>
        {
            using var workbook = BuildWorkbook(items, columns, sheetName, cancellationToken);
            workbook.SaveAs(filePath);
        }, cancellationToken);
    }

    public Task<byte[]> BuildExcelBytesAsync<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string sheetName = "Export", CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var workbook = BuildWorkbook(items, columns, sheetName, cancellationToken);
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            // ToArray copies the stream's contents out before the stream and workbook are
            // disposed.
            return stream.ToArray();
        }, cancellationToken);
    }

    private static XLWorkbook BuildWorkbook<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string sheetName, CancellationToken cancellationToken)
    {
        var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(SanitizeSheetName(sheetName));

        for (int c = 0; c < columns.Count; c++)
        {
            var headerCell = worksheet.Cell(1, c + 1);
            headerCell.Value = columns[c].Header;
            headerCell.Style.Font.Bold = true;
            headerCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF1F6");
        }

        var row = 2;
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int c = 0; c < columns.Count; c++)
            {
                SetCellValue(worksheet.Cell(row, c + 1), columns[c].ValueSelector(item));
            }
            row++;
        }

        // A row value still at 2 means there were no items. Column auto-sizing is skipped then,
        // leaving only the header row.
        if (row > 2)
        {
            worksheet.Columns(1, columns.Count).AdjustToContents();
        }
        // Freezing row 1 keeps the headers visible while scrolling.
        worksheet.SheetView.FreezeRows(1);
        return workbook;
    }

    private static void SetCellValue(IXLCell cell, object? value)
    {
        // Writes typed values so Excel sees real dates, booleans and numbers. A DateTimeOffset
        // keeps only its clock time at its own offset. Numeric types outside the listed ones, such
        // as byte, fall through to text.
        switch (value)
        {
            case null:
                cell.Value = string.Empty;
                break;
            case DateTime dt:
                cell.Value = dt;
                cell.Style.DateFormat.Format = "yyyy-MM-dd HH:mm";
                break;
            case DateTimeOffset dto:
                cell.Value = dto.DateTime;
                cell.Style.DateFormat.Format = "yyyy-MM-dd HH:mm";
                break;
            case bool b:
                cell.Value = b;
                break;
            case int or long or short or float or double or decimal:
                cell.Value = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                break;
            default:
                cell.Value = value.ToString() ?? string.Empty;
                break;
        }
    }

    /// <summary>
    /// Used for CSV only. Dates use a fixed invariant pattern, and decimal and double use invariant
    /// text. Every other type, float included, uses its own ToString().
    /// </summary>
    private static string FormatValue(object? value) => value switch
    {
        null => "",
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        decimal d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        double dbl => dbl.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static string EscapeCsvField(string field)
    {
        // Quotes a field only when it contains a comma, a quote or a line break, doubling any
        // inner quotes. For example, say "hi", ok becomes "say ""hi"", ok". Other fields,
        // including ones with leading spaces, pass through unchanged.
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
        return field;
    }

    /// <summary>Excel worksheet names can't contain these chars or exceed 31 characters.</summary>
    private static string SanitizeSheetName(string name)
    {
        // For example, Q1/Q2 [draft] becomes Q1Q2 draft. A name that is empty or blank after
        // cleaning becomes Export before it is cut to 31 characters.
        char[] invalid = ['\\', '/', '?', '*', '[', ']', ':'];
        var cleaned = new string(name.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
        cleaned = string.IsNullOrWhiteSpace(cleaned) ? "Export" : cleaned;
        return cleaned.Length > 31 ? cleaned[..31] : cleaned;
    }
}
