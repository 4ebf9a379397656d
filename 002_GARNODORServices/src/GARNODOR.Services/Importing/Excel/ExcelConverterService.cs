/*
 * Converts an Excel workbook to a temporary CSV file and returns it as a string.
 */
namespace GARNODOR.Services.Importing.Excel;

public interface IExcelToCsvConverter
{
    Task<string> ConvertToTempCsvAsync(string excelFilePath, CancellationToken cancellationToken = default);
}
