/*
 * Builds import records from mapped rows, either synchronously from preview rows or asynchronously
 * from the whole file with a delimiter, progress and cancellation.
 */
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Services.Importing.Records;

public interface IBusinessRecordBuilder
{
    List<BusinessRecord> BuildRecords(IEnumerable<PreviewRow> previewRows, IEnumerable<ColumnMappingResult> mappings);
    Task<List<BusinessRecord>> BuildRecordsFromFileAsync(
        string filePath,
        string delimiter,
        IEnumerable<ColumnMappingResult> mappings,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}
