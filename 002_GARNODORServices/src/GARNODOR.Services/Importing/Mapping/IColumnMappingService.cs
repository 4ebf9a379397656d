/*
 * Proposes a target import field for each previewed source column.
 */
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Preview;

namespace GARNODOR.Services.Importing.Mapping;

public interface IColumnMappingService
{
    ImportMappingResult MapColumns(IEnumerable<PreviewColumn> sourceColumns);
}
