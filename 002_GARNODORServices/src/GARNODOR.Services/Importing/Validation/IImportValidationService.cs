/*
 * Checks import records and gathers them with their issues into one result.
 */
using GARNODOR.Core.Importing.Records;
using GARNODOR.Core.Importing.Validation;

namespace GARNODOR.Services.Importing.Validation;

public interface IImportValidationService
{
    ImportValidationResult Validate(IEnumerable<BusinessRecord> records);
}
