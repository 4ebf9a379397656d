namespace GARNODOR.Services.Export;

/// <summary>
/// A generic column definition: a header label plus a selector for the cell value.
/// The service never knows the shape of what's being exported -- callers pass columns
/// over any item type, so one export engine serves every caller.
/// </summary>
public sealed class ExportColumn<T>
{
    /// <summary>
    /// Used verbatim as the CSV header or Excel header cell text.
    /// </summary>
    public string Header { get; }
    /// <summary>
    /// Called once per item for this column. Returned values are formatted by type in the export
    /// engine, and null becomes an empty cell.
    /// </summary>
    public Func<T, object?> ValueSelector { get; }

    public ExportColumn(string header, Func<T, object?> valueSelector)
    {
        Header = header;
        ValueSelector = valueSelector;
    }
}

public interface IDataExportService
{
    /// <summary>
    /// The configured export folder from preferences if set, otherwise
    /// <c>Desktop\GARNODOR-Exports</c> (created if missing).
    /// </summary>
    Task<string> ResolveExportFolderAsync();

    /// <summary>
    /// The items sequence is enumerated once. Any existing file at filePath is replaced.
    /// </summary>
    Task ExportToCsvAsync<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string filePath, CancellationToken cancellationToken = default);

    Task ExportToExcelAsync<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string filePath, string sheetName = "Export", CancellationToken cancellationToken = default);

    /// <summary>
    /// An in-memory xlsx byte array, for callers that don't write a local file.
    /// </summary>
    Task<byte[]> BuildExcelBytesAsync<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string sheetName = "Export", CancellationToken cancellationToken = default);
}
