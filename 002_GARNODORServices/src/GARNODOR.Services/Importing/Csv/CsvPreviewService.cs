using GARNODOR.Core.Importing.Preview;

namespace GARNODOR.Services.Importing.Csv;

public interface ICsvPreviewProvider
{
    Task<ImportPreviewResult> GetPreviewAsync(string filePath, int maxRows = 100);
}
