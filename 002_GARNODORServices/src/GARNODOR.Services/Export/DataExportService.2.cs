namespace GARNODOR.Services.Export;

public enum ExportFormat
{
    Csv,
    Excel
}

public interface IDataExportService
{
    Task ExportToCsvAsync<T>(IEnumerable<T> items, IReadOnlyList<ExportColumn<T>> columns, string filePath, CancellationToken cancellationToken = default);

    Task ExportToExcelAsync<T>(
        IEnumerable<T> items,
        IReadOnlyList<ExportColumn<T>> columns,
        string filePath,
        string sheetName = "Export",
        CancellationToken cancellationToken = default);

    /// <summary>Builds a .xlsx as an in-memory byte array.</summary>
    Task<byte[]> BuildExcelBytesAsync<T>(
        IEnumerable<T> items,
        IReadOnlyList<ExportColumn<T>> columns,
        string sheetName = "Export",
        CancellationToken cancellationToken = default);

    Task<string> ResolveExportFolderAsync();
}
