/*
 * Routes a preview by file extension. CSV goes to the CSV provider with a 100-row limit; any other
 * type returns an unsuccessful result that names the type.
 */
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Services.Importing.Csv;

namespace GARNODOR.Services.Importing.Preview;

public class ImportPreviewService : IImportPreviewService
{
    private readonly ICsvPreviewProvider csvPreviewProvider;

    public ImportPreviewService(
        ICsvPreviewProvider csvPreviewProvider)
    {
        this.csvPreviewProvider = csvPreviewProvider;
    }

    public Task<ImportPreviewResult> GetPreviewAsync(
        string filePath)
    {
        // Lowercased, so ".CSV" also reaches the CSV provider.
        string extension =
            Path.GetExtension(filePath).ToLowerInvariant();

        if (extension == ".csv")
        {
            return csvPreviewProvider
                .GetPreviewAsync(filePath, 100);
        }

        return Task.FromResult(
            new ImportPreviewResult
            {
                FilePath = filePath,
                FileType = extension.TrimStart('.').ToUpperInvariant(),
                Success = false,
                Message = "Preview is currently supported for CSV files only."
            });
    }
}
