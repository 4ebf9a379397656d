/*
 * Previews an import file's columns and first rows.
 */
using GARNODOR.Core.Importing.Preview;

namespace GARNODOR.Services.Importing.Preview;

public interface IImportPreviewService
{
    Task<ImportPreviewResult> GetPreviewAsync(string filePath);
}
