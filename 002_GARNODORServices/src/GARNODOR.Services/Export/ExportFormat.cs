/*
 * The two file formats an export can be written in: CSV or Excel.
 */
namespace GARNODOR.Services.Export;

public enum ExportFormat
{
    Csv,
    Excel
}
