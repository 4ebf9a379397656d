namespace GARNODOR.Services.Importing.Csv;

public interface ICsvStreamReader
{
    IAsyncEnumerable<CsvStreamRecord> ReadAsync(string filePath, string delimiter, CancellationToken cancellationToken = default);
}
