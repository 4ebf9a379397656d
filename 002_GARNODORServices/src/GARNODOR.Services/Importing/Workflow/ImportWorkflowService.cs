/*
 * Runs one import session at a time and keeps its state on CurrentState. LoadFileAsync inspects
 * the file, enforces the per-import record limit, then previews it, maps columns, builds records
 * from the whole file and validates them, storing each stage's output. RebuildFromMappingsAsync
 * reuses the stored path and delimiter to redo only the build and validation with edited mappings.
 * Each stage reads what the previous one stored, so the call order matters, and a load always
 * starts from a fresh state.
 */
using GARNODOR.Core.Importing;
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Services.Importing.Mapping;
using GARNODOR.Services.Importing.Preview;
using GARNODOR.Services.Importing.Records;
using GARNODOR.Services.Importing.Validation;
using GARNODOR.Services.Settings;

namespace GARNODOR.Services.Importing.Workflow;

public class ImportWorkflowService : IImportWorkflowService
{
    private readonly IFileInspectionService fileInspectionService;
    private readonly IImportPreviewService importPreviewService;
    private readonly IColumnMappingService columnMappingService;
    private readonly IBusinessRecordBuilder businessRecordBuilder;
    private readonly IImportValidationService importValidationService;
    private readonly IUserPreferencesService userPreferencesService;

    /// <summary>
    /// Never null: it starts as an empty state, and Clear replaces it with a new one.
    /// </summary>
    public ImportWorkflowState CurrentState { get; private set; } = new();

    public ImportWorkflowService(
        IFileInspectionService fileInspectionService,
        IImportPreviewService importPreviewService,
        IColumnMappingService columnMappingService,
        IBusinessRecordBuilder businessRecordBuilder,
        IImportValidationService importValidationService,
        IUserPreferencesService userPreferencesService)
    {
        this.fileInspectionService = fileInspectionService;
        this.importPreviewService = importPreviewService;
        this.columnMappingService = columnMappingService;
        this.businessRecordBuilder = businessRecordBuilder;
        this.importValidationService = importValidationService;
        this.userPreferencesService = userPreferencesService;
    }

    public async Task<ImportWorkflowState> LoadFileAsync(string filePath, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Replaces the state object, so a caller still holding the old one keeps it as it was.
        Clear();

        CurrentState.FilePath = filePath;

        CurrentState.Inspection =
            await fileInspectionService.InspectAsync(filePath);

        // A file over the per-import limit is refused before it is previewed,
        // mapped or validated.
        int maxRecordsPerImport = (await userPreferencesService.LoadAsync(cancellationToken)).MaxRecordsPerImport;

        // The line count includes the header row, which is not a record.
        int estimatedRecords = CurrentState.Inspection.EstimatedRows - (CurrentState.Inspection.HasHeaderRow ? 1 : 0);

        // For example, 10,001 counted lines with a header give 10,000 records, which passes a
        // limit of 10,000, while 10,002 lines would not. An unsupported or missing file skips this
        // check and goes on to the preview, which then reports its own failure.
        if (CurrentState.Inspection.IsSupported &&
            estimatedRecords > maxRecordsPerImport)
        {
            // Marking the inspection unsupported is how the refusal reaches the caller; the later
            // stages are never run.
            CurrentState.Inspection.IsSupported = false;
            CurrentState.Inspection.Message =
                $"This file has approximately {estimatedRecords:N0} records, which is over " +
                $"the current limit of {maxRecordsPerImport:N0} records per import. Please split this file into " +
                $"smaller files of {maxRecordsPerImport:N0} records or fewer and import each one separately, " +
                "or raise the limit in Settings.";

            return CurrentState;
        }

        CurrentState.Preview =
            await importPreviewService.GetPreviewAsync(filePath);

        // When the preview fails, the state holds only the inspection and the preview.
        if (CurrentState.Preview.Success)
        {
            CurrentState.Mapping =
                columnMappingService.MapColumns(
                    CurrentState.Preview.Columns);

            // The whole file is read again here, not just the preview rows, using the delimiter
            // the preview detected.
            CurrentState.BusinessRecords =
                await businessRecordBuilder.BuildRecordsFromFileAsync(
                    filePath,
                    CurrentState.Preview.Delimiter,
                    CurrentState.Mapping.Columns,
                    progress,
                    cancellationToken);

            // Validation runs on a worker thread; the token can cancel it only before it starts.
            CurrentState.Validation = await Task.Run(
                () => importValidationService.Validate(CurrentState.BusinessRecords),
                cancellationToken);
        }

        return CurrentState;
    }

    // Re-runs just the mapping, build and validate stages against the file already
    // loaded by the last preview, instead of re-inspecting it the way LoadFileAsync does.
    public async Task<ImportWorkflowState> RebuildFromMappingsAsync(IEnumerable<ColumnMappingResult> mappings, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Needs a loaded file: throws when no preview is stored or no path is set.
        if (CurrentState.Preview == null ||
            string.IsNullOrWhiteSpace(CurrentState.FilePath))
        {
            throw new InvalidOperationException(
                "Can't rebuild the mapping -- no file is currently loaded in this import session.");
        }

        List<ColumnMappingResult> mappingList = mappings.ToList();

        CurrentState.Mapping = new ImportMappingResult
        {
            Columns = mappingList
        };

        CurrentState.BusinessRecords =
            await businessRecordBuilder.BuildRecordsFromFileAsync(
                CurrentState.FilePath,
                CurrentState.Preview.Delimiter,
                mappingList,
                progress,
                cancellationToken);

        CurrentState.Validation =
            await Task.Run(() => importValidationService.Validate(CurrentState.BusinessRecords),
                cancellationToken);

        return CurrentState;
    }

    public void Clear()
    {
        CurrentState = new ImportWorkflowState();
    }
}
