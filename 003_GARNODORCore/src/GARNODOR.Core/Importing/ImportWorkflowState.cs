/*
 * Holds one import's progress through inspection, preview, mapping and validation, with each
 * stage's result in a nullable property and the Has flags reporting which stages have produced
 * output.
 */
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Core.Importing.Validation;

namespace GARNODOR.Core.Importing;

public class ImportWorkflowState
{
    public string FilePath { get; set; } = "";

    public FileInspectionResult? Inspection { get; set; }

    public ImportPreviewResult? Preview { get; set; }

    public ImportMappingResult? Mapping { get; set; }

    public ImportValidationResult? Validation { get; set; }

    public List<BusinessRecord> BusinessRecords { get; set; } = new();

    public bool HasFile => !string.IsNullOrWhiteSpace(FilePath);

    /// <summary>
    /// Unlike HasMapping and HasValidation, which test only for null, this is also false when a
    /// preview exists but reports failure.
    /// </summary>
    public bool HasPreview => Preview?.Success ?? false;

    public bool HasMapping => Mapping != null;

    public bool HasValidation => Validation != null;
}
