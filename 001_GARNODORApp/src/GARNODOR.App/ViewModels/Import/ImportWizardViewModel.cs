/*
 * Drives a seven-step import wizard: file selection, preview, column mapping, validation, in-file
 * duplicate review, existing-match review and the final import. A chosen file goes from
 * FileSelectionViewModel's FileSelected event into LoadFileAsync. That method turns .xlsx files
 * into a temporary CSV, asks the workflow service for an ImportWorkflowState and copies its
 * preview and records into the bound collections. Leaving step 3 rebuilds validation from the
 * edited ColumnMappings, then runs duplicate detection, which hands the final record set and its
 * existing matches to ImportExecution. Mapping templates are saved through the data studio service
 * as JSON dictionaries from source column to field key, with a sentinel for skipped columns. Long
 * work runs through the base class's ExecuteBusyAsync, whose failure and cancellation hooks are
 * overridden here to write StatusMessage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GARNODOR.App.Commands;
using GARNODOR.App.Collections;
using GARNODOR.App.Services;
using GARNODOR.App.ViewModels.Import.Steps;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing;
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Core.Importing.Validation;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Importing;
using GARNODOR.Services.Importing.Duplicates;
using GARNODOR.Services.Importing.Excel;
using GARNODOR.Services.Importing.Mapping;
using GARNODOR.Services.Importing.Preview;
using GARNODOR.Services.Importing.Records;
using GARNODOR.Services.Importing.Validation;
using GARNODOR.Services.Importing.Workflow;
using Serilog;

namespace GARNODOR.App.ViewModels.Import;

/// <summary>
/// Owns the shared state of the wizard and the child view models for file selection, duplicate
/// review and import execution. It moves data between them as the user steps forward and back.
/// </summary>
public class ImportWizardViewModel : AsyncOperationViewModel
{
    // Mapping target saved in a template for a column the user chose to skip.
    private const string SkipSentinel = "__SKIP__";

    private readonly IImportWorkflowService importWorkflowService;
    private readonly IExcelToCsvConverter excelToCsvConverter;
    private readonly IDataStudioService dataStudioService;
    private readonly GARNODOR.App.Services.IDialogService dialogServiceInternal;
    private readonly GARNODOR.App.Services.IApplicationDialogService applicationDialogService;
    /// <summary>
    /// State returned by the last successful file load. PopulateColumnMappingStep reads its
    /// Mapping, and ClearWorkflow sets it back to null.
    /// </summary>
    private ImportWorkflowState? loadedState;
    private MappingTemplate? selectedTemplate;
    /// <summary>
    /// Path of the CSV written when an Excel file is converted. It is non-null only while such a
    /// file exists, and DeleteTempCsvFile removes it before the next load and on a clear.
    /// </summary>
    private string? tempCsvFilePath;
    /// <summary>
    /// Created lazily on the first read of ValidationIssuesPage and reused after that, so it always
    /// wraps this instance's ValidationIssues collection.
    /// </summary>
    private PagedCollection<ValidationIssue>? validationIssuesPage;
    private bool isHeaderCollapsed;

    public FileSelectionViewModel FileSelection { get; }
    /// <summary>
    /// The pager is built once with 25 issues per page over the same ValidationIssues instance that
    /// LoadValidationOnly refills.
    /// </summary>
    public PagedCollection<ValidationIssue> ValidationIssuesPage =>
        validationIssuesPage ??= new PagedCollection<ValidationIssue>(ValidationIssues, pageSize: 25);

    public ObservableCollection<ImportStepViewModel> Steps { get; } = new();

    public BulkObservableCollection<PreviewColumn> PreviewColumns { get; } = new();
    public BulkObservableCollection<PreviewRow> PreviewRows { get; } = new();
    public PagerViewModel PreviewPager { get; } = new PagerViewModel();
    /// <summary>
    /// Only the slice of PreviewRows for the pager's current page. RefreshPreviewPage rebuilds it
    /// whenever PreviewPager raises Changed.
    /// </summary>
    public BulkObservableCollection<PreviewRow> PreviewPageRows { get; } = new();
    public BulkObservableCollection<ImportFieldDefinition> AvailableFields { get; } = new();
    public BulkObservableCollection<ColumnMappingResult> ColumnMappings { get; } = new();
    public BulkObservableCollection<BusinessRecord> BusinessRecords { get; } = new();
    public BulkObservableCollection<ValidationIssue> ValidationIssues { get; } = new();

    public ObservableCollection<MappingTemplate> AvailableTemplates { get; } = new();

    /// <summary>
    /// These commands are forwarded from FileSelection so the view can bind to the wizard alone.
    /// </summary>
    public ICommand BrowseCommand => FileSelection.BrowseCommand;
    public ICommand ClearFileCommand => FileSelection.ClearFileCommand;
    public ICommand SelectDroppedFileCommand => FileSelection.SelectDroppedFileCommand;
    public ICommand NextCommand { get; }
    public ICommand ToggleHeaderCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand ImportAnotherCsvCommand { get; }
    public ICommand SaveMappingTemplateCommand { get; }
    public ICommand ApplyTemplateCommand { get; }
    public ICommand CancelBusyOperationCommand { get; }
    public ICommand DeleteTemplateCommand { get; }

    /// <summary>
    /// Raised only when the primary action is used on step 7 after the import has completed.
    /// </summary>
    public event Action? ImportFinished;

    /// <summary>
    /// The file panel takes space only on step 1. On every other step its width is 0, so the review
    /// content gets the full width.
    /// </summary>
    public GridLength FilePanelWidth => CurrentStep == 1
        ? new GridLength(420)
        : new GridLength(0);

    public Visibility FilePanelVisibility => CurrentStep == 1
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Steps other than 7 show "Next". On step 7 the text is "Importing..." while an import runs,
    /// "Finish Import" before one has started, and "Done" once ImportExecution reports completion.
    /// </summary>
    public string PrimaryActionText =>
        CurrentStep != 7 ? "Next" :
        !ImportExecution.IsCompleted ? (ImportExecution.IsImporting ? "Importing..." : "Finish Import") :
        "Done";

    public string PrimaryActionHint =>
        CurrentStep != 7 ? "Continue to the next review step." :
        !ImportExecution.IsCompleted ? "Finish Import is the only action that writes records to the GARNODOR database." :
        "The import has completed. Click Done to return to Data Studio.";

    /// <summary>
    /// Blocks the primary action in one case only: step 7 while ImportExecution is importing. On
    /// step 3, for example, it is always true.
    /// </summary>
    public bool CanUsePrimaryAction => CurrentStep < 7 || !ImportExecution.IsImporting;

    /// <summary>
    /// The "import another" button appears only after a completed import on the last step.
    /// </summary>
    public Visibility ImportAnotherCsvVisibility =>
        CurrentStep == 7 && ImportExecution.IsCompleted ? Visibility.Visible : Visibility.Collapsed;

    public ImportExecutionViewModel ImportExecution { get; }
    public FileDuplicateReviewViewModel FileDuplicateReview { get; }
    public ExistingMatchReviewViewModel ExistingMatchReview { get; }

    /// <summary>
    /// These properties mirror FileSelection so existing bindings keep working. They are re-raised
    /// by hand after a load and after a clear.
    /// </summary>
    public string SelectedFile => FileSelection.SelectedFile;
    public string FileName => FileSelection.FileName;
    public string FileType => FileSelection.FileType;
    public string FileSize => FileSelection.FileSize;
    public string LastModified => FileSelection.LastModified;
    public bool HasValidFile => FileSelection.HasValidFile;

    private int currentStep = 1;

    /// <summary>
    /// Changing the step re-raises every property that depends on it and refreshes the step
    /// indicators. On entering step 3 with an empty template list, it retries loading the
    /// templates.
    /// </summary>
    public int CurrentStep
    {
        get => currentStep;
        set
        {
            // Nothing below runs when the assigned value equals the current step.
            if (SetProperty(ref currentStep, value))
            {
                OnPropertyChanged(nameof(StepTitle));
                OnPropertyChanged(nameof(FilePanelWidth));
                OnPropertyChanged(nameof(FilePanelVisibility));
                OnPropertyChanged(nameof(ImportAnotherCsvVisibility));
                RaisePrimaryActionProperties();
                UpdateSteps();

                if (value == 3 && AvailableTemplates.Count == 0)
                {
                    // LoadAvailableTemplatesAsync catches its own exceptions and reports them in
                    // TemplateSaveStatusMessage, so discarding the task loses no error.
                    _ = LoadAvailableTemplatesAsync();
                }
            }
        }
    }

    public bool IsHeaderCollapsed
    {
        get => isHeaderCollapsed;
        set
        {
            if (SetProperty(ref isHeaderCollapsed, value))
            {
                OnPropertyChanged(nameof(HeaderToggleButtonText));
            }
        }
    }

    public string HeaderToggleButtonText => IsHeaderCollapsed
        ? "▼ Expand"
        : "▲ Collapse";

    private string statusMessage = "Select a file to begin importing.";

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    private string templateNameInput = "";

    public string TemplateNameInput
    {
        get => templateNameInput;
        set => SetProperty(ref templateNameInput, value);
    }

    private string templateSaveStatusMessage = "";

    public string TemplateSaveStatusMessage
    {
        get => templateSaveStatusMessage;
        set => SetProperty(ref templateSaveStatusMessage, value);
    }

    public MappingTemplate? SelectedTemplate
    {
        get => selectedTemplate;
        set => SetProperty(ref selectedTemplate, value);
    }

    private string applyTemplateStatusMessage = "";

    public string ApplyTemplateStatusMessage
    {
        get => applyTemplateStatusMessage;
        set => SetProperty(ref applyTemplateStatusMessage, value);
    }

    /// <summary>
    /// Values outside 1 to 7 fall back to the generic title.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        1 => "Step 1 of 7: Select File",
        2 => "Step 2 of 7: Preview Data",
        3 => "Step 3 of 7: Map Columns",
        4 => "Step 4 of 7: Validate Data",
        5 => "Step 5 of 7: Review File Duplicates",
        6 => "Step 6 of 7: Review Existing Matches",
        7 => "Step 7 of 7: Import",
        _ => "Import Wizard"
    };

    /// <summary>
    /// The step 1 texts depend on FileSelection. The constructor re-raises them whenever the
    /// relevant FileSelection properties change.
    /// </summary>
    public string Step1HeadlineText => FileSelection.HasValidFile
        ? $"Ready: {FileSelection.FileName}"
        : "Select a file to begin";

    public string Step1SubtitleText => FileSelection.HasValidFile
        ? $"{FileSelection.FileType} file, {FileSelection.FileSize}. Choose a different file below if needed, or continue to the next step."
        : "Choose a CSV, Excel, JSON or XML file to inspect, preview and import.";

    public string Step1ButtonText => FileSelection.HasValidFile
        ? "Choose a Different File"
        : "Browse File";

    /// <summary>
    /// Both keys are normalised, with empty treated as null, before comparing. Re-selecting the
    /// current field, or selecting nothing on an unmapped column, therefore changes nothing. For
    /// example, an auto-mapped column at confidence 0.8 keeps 0.8 and stays auto-mapped if the user
    /// picks the same field again. A null field clears the target and sets confidence to 0. Any
    /// other field is stored as a manual mapping with confidence 1.
    /// </summary>
    public void UpdateMapping(ColumnMappingResult mapping, ImportFieldDefinition? selectedField)
    {
        var selectedKey = string.IsNullOrEmpty(selectedField?.FieldKey) ? null : selectedField!.FieldKey;
        var currentKey = string.IsNullOrEmpty(mapping.TargetFieldKey) ? null : mapping.TargetFieldKey;

        if (selectedKey == currentKey)
        {
            return;
        }

        // Only a null selection clears the mapping. A non-null field whose key is empty falls
        // through to the assignment below.
        if (selectedField == null)
        {
            mapping.TargetFieldKey = null;
            mapping.TargetDisplayName = null;
            mapping.Confidence = 0;
            mapping.IsAutoMapped = false;
            return;
        }

        mapping.TargetFieldKey = selectedField.FieldKey;
        mapping.TargetDisplayName = selectedField.DisplayName;
        mapping.Confidence = 1;
        mapping.IsAutoMapped = false;
    }

    /// <summary>
    /// Builds the child view models and wires their events before creating the commands. The order
    /// matters: the handlers registered here must exist before any file can be selected.
    /// </summary>
    public ImportWizardViewModel(
        IDialogService dialogService,
        INotificationService notificationService,
        IFileInspectionService fileInspectionService,
        IImportPreviewService importPreviewService,
        IColumnMappingService columnMappingService,
        IBusinessRecordBuilder businessRecordBuilder,
        IImportValidationService importValidationService,
        IImportWorkflowService importWorkflowService,
        IExcelToCsvConverter excelToCsvConverter,
        IDuplicateDetectionService duplicateDetectionService,
        IBusinessService businessService,
        IDataStudioService dataStudioService,
        IApplicationDialogService applicationDialogService)
        : base(applicationDialogService)
    {
        this.dataStudioService = dataStudioService;
        dialogServiceInternal = dialogService;
        this.applicationDialogService = applicationDialogService;
        this.importWorkflowService = importWorkflowService;
        this.excelToCsvConverter = excelToCsvConverter;

        FileSelection = new FileSelectionViewModel(dialogService, notificationService);
        FileDuplicateReview = new FileDuplicateReviewViewModel();
        ExistingMatchReview = new ExistingMatchReviewViewModel(duplicateDetectionService, businessService);
        // FileDuplicateSkips is a delegate rather than a value, so ImportExecution reads the
        // skipped row numbers as they are at the moment it asks, not as they were at construction.
        ImportExecution = new ImportExecutionViewModel(businessService, applicationDialogService, dataStudioService)
        {
            FileDuplicateSkips = () => FileDuplicateReview.SkippedRowNumbers,
        };
        // Each change to a duplicate decision recomputes the counts that ImportExecution shows.
        FileDuplicateReview.DecisionsChanged += ImportExecution.RefreshFileDuplicateCounts;

        // A selected file starts the whole load. Clearing the file resets the entire wizard
        // through ClearWorkflow, not just the file panel.
        FileSelection.FileSelected += async path => await LoadFileAsync(path);
        FileSelection.FileCleared += ClearWorkflow;
        // The step 1 headline, subtitle and button text are computed from these four FileSelection
        // properties, so they are re-raised together.
        FileSelection.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(FileSelectionViewModel.HasValidFile)
                or nameof(FileSelectionViewModel.FileName)
                or nameof(FileSelectionViewModel.FileType)
                or nameof(FileSelectionViewModel.FileSize))
            {
                OnPropertyChanged(nameof(Step1HeadlineText));
                OnPropertyChanged(nameof(Step1SubtitleText));
                OnPropertyChanged(nameof(Step1ButtonText));
            }
        };
        // Keeps the primary button, its hint, the "import another" button, the status line and the
        // busy overlay in step with the import's progress.
        ImportExecution.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(ImportExecutionViewModel.IsImporting)
                or nameof(ImportExecutionViewModel.IsCompleted)
                or nameof(ImportExecutionViewModel.ReadyCount)
                or nameof(ImportExecutionViewModel.StatusMessage))
            {
                RaisePrimaryActionProperties();
                OnPropertyChanged(nameof(ImportAnotherCsvVisibility));
            }

            // Once the import has finished, mirror its final message into the
            // wizard's own StatusMessage.
            if (ImportExecution.IsCompleted &&
                args.PropertyName is nameof(ImportExecutionViewModel.IsCompleted)
                    or nameof(ImportExecutionViewModel.StatusMessage))
            {
                StatusMessage = ImportExecution.StatusMessage;
            }

            // Drive the wizard's busy overlay from the import's own progress.
            if (args.PropertyName is nameof(ImportExecutionViewModel.IsImporting)
                or nameof(ImportExecutionViewModel.StatusMessage))
            {
                // While importing, the overlay shows the import's status. When importing stops,
                // the overlay is hidden only if CanCancel is false, so an overlay that was opened
                // as cancellable is not closed from here.
                if (ImportExecution.IsImporting)
                {
                    IsBusy = true;
                    BusyMessage = ImportExecution.StatusMessage;
                }
                else if (!CanCancel)
                {
                    IsBusy = false;
                    BusyMessage = ImportExecution.StatusMessage;
                }
            }
        };

        // NextCommand is built without a can-execute predicate. The CanUsePrimaryAction check
        // inside GoNextAsync is what actually blocks it.
        NextCommand = new AsyncRelayCommand(async _ => await GoNextAsync());
        ToggleHeaderCommand = new RelayCommand(_ => IsHeaderCollapsed = !IsHeaderCollapsed);
        BackCommand = new RelayCommand(_ => GoBack());
        SaveMappingTemplateCommand = new AsyncRelayCommand(async _ => await SaveMappingTemplateAsync());
        ApplyTemplateCommand = new RelayCommand(_ => ApplyTemplate());
        DeleteTemplateCommand = new AsyncRelayCommand(async _ => await DeleteTemplateAsync());

        // Templates are loaded once at construction. Entering step 3 reloads them only if this
        // left the list empty.
        _ = LoadAvailableTemplatesAsync();
        ImportAnotherCsvCommand = new RelayCommand(_ => RequestAnotherImport());
        CancelBusyOperationCommand = new RelayCommand(_ => CancelCurrentOperation());

        // Any page or page-size change on the preview pager rebuilds PreviewPageRows.
        PreviewPager.Changed += RefreshPreviewPage;

        // Step 1 starts active by hand, because UpdateSteps only runs when CurrentStep changes and
        // currentStep already starts at 1.
        Steps.Add(new ImportStepViewModel { StepNumber = 1, Title = "File", IsActive = true });
        Steps.Add(new ImportStepViewModel { StepNumber = 2, Title = "Preview" });
        Steps.Add(new ImportStepViewModel { StepNumber = 3, Title = "Mapping" });
        Steps.Add(new ImportStepViewModel { StepNumber = 4, Title = "Validation" });
        Steps.Add(new ImportStepViewModel { StepNumber = 5, Title = "File Duplicates" });
        Steps.Add(new ImportStepViewModel { StepNumber = 6, Title = "Existing Matches" });
        Steps.Add(new ImportStepViewModel { StepNumber = 7, Title = "Import" });
    }

    /// <summary>
    /// Accepts only .csv and .xlsx, compared case-insensitively: "Data.XLSX" passes, "notes.json"
    /// gets "JSON files aren't supported for import", and a path with no extension gets the generic
    /// message. An accepted file is converted if it is Excel, inspected, loaded into the
    /// collections and handed to ImportExecution without duplicate detection.
    /// </summary>
    private async Task LoadFileAsync(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".csv" or ".xlsx"))
        {
            var typeName = extension.TrimStart('.').ToUpperInvariant();
            var message = string.IsNullOrEmpty(typeName)
                ? "This file type isn't supported. Please select a CSV or Excel file."
                : $"{typeName} files aren't supported for import. Please select a CSV or Excel file.";

            StatusMessage = message;
            FileSelection.HasValidFile = false;
            OnPropertyChanged(nameof(HasValidFile));
            await applicationDialogService.ShowErrorAsync("Unsupported File Type", message);
            return;
        }

        // Only one temporary CSV is tracked at a time, so the previous one is removed before a new
        // conversion can overwrite the path.
        DeleteTempCsvFile();

        // The overlay is cancellable. The token reaches the Excel conversion and the duplicate
        // review, while the workflow load call receives only a progress reporter.
        await ExecuteBusyAsync(
            extension == ".xlsx" ? "Converting Excel file..." : "Inspecting file...",
            async cancellationToken =>
            {
                var sourcePath = path;

                if (extension == ".xlsx")
                {
                    StatusMessage = "Converting Excel file...";
                    BusyMessage = "Converting Excel file...";
                    Log.Information("ImportWizard.LoadFileAsync: converting Excel file to temp CSV for {Path}", path);
                    sourcePath = await excelToCsvConverter.ConvertToTempCsvAsync(path, cancellationToken);
                    // Stored right away so that DeleteTempCsvFile can remove the file on the next
                    // load or clear, whatever happens after this point.
                    tempCsvFilePath = sourcePath;
                    Log.Information("ImportWizard.LoadFileAsync: Excel file converted to {TempPath}", sourcePath);
                }

                StatusMessage = "Inspecting file...";
                BusyMessage = "Inspecting file...";
                // Progress<int> posts each report back to the context it was created on, so these
                // status updates run on the UI thread. For example, a report of 12345 reads
                // "Reading file... 12,345 rows processed." in an en-US culture.
                var progress = new Progress<int>(rowsProcessed =>
                {
                    var message = $"Reading file... {rowsProcessed:N0} rows processed.";
                    StatusMessage = message;
                    BusyMessage = message;
                });
                Log.Information("ImportWizard.LoadFileAsync: beginning importWorkflowService.LoadFileAsync for {Path}", sourcePath);
                var state = await importWorkflowService.LoadFileAsync(sourcePath, progress);
                Log.Information("ImportWizard.LoadFileAsync: importWorkflowService.LoadFileAsync completed, {Count} records", state.BusinessRecords.Count);

                if (state.Inspection is not null)
                {
                    FileSelection.UpdateFromInspection(state.Inspection.FileType, state.Inspection.FileSizeDisplay);
                    StatusMessage = state.Inspection.Message;

                    // An inspection marked as not supported is shown to the user as too large. The
                    // early return leaves the existing collections and the current step unchanged.
                    if (!state.Inspection.IsSupported)
                    {
                        Log.Information("ImportWizard.LoadFileAsync: file rejected, {Rows} estimated rows over the per-import limit", state.Inspection.EstimatedRows);
                        FileSelection.HasValidFile = false;
                        OnPropertyChanged(nameof(HasValidFile));
                        await applicationDialogService.ShowErrorAsync("File Too Large", state.Inspection.Message);
                        return;
                    }

                    // Row, column and delimiter details are appended only when the inspection
                    // reports a delimiter.
                    if (!string.IsNullOrWhiteSpace(state.Inspection.Delimiter))
                    {
                        StatusMessage += $" Delimiter: {state.Inspection.Delimiter}. Rows: {state.Inspection.EstimatedRows}. Columns: {state.Inspection.EstimatedColumns}.";
                    }
                }

                Log.Information("ImportWizard.LoadFileAsync: beginning LoadStateIntoViewModel");
                // This replaces the preview, records and mappings in one pass. ValidationIssues
                // stays empty until the mapping is rebuilt when leaving step 3.
                LoadStateIntoViewModel(state);
                Log.Information("ImportWizard.LoadFileAsync: LoadStateIntoViewModel completed, BusinessRecords.Count={Count}", BusinessRecords.Count);

                var inspectionDiagnostics = state.Inspection is null || string.IsNullOrWhiteSpace(state.Inspection.Delimiter)
                    ? ""
                    : $" [Inspection: delimiter='{state.Inspection.Delimiter}', raw line count={state.Inspection.EstimatedRows:N0}, columns={state.Inspection.EstimatedColumns}]";

                // Replaces the inspection message with a summary. For example, 1,200 records with
                // 1,150 valid and 50 errors, in an en-US culture, reads "Loaded 1,200 records
                // (1,150 valid, 50 with errors)." followed by the inspection suffix when there is
                // one.
                StatusMessage = $"Loaded {state.BusinessRecords.Count:N0} records " +
                                $"({state.Validation?.ValidRecords ?? 0:N0} valid, {state.Validation?.ErrorCount ?? 0:N0} with errors)." +
                                inspectionDiagnostics;
                Log.Information("ImportWizard.LoadFileAsync: beginning LoadDuplicateReviewAsync (detectDuplicates: false)");
                // Duplicate detection is deferred until after column mapping. Here the records
                // reach ImportExecution with no existing matches.
                await LoadDuplicateReviewAsync(cancellationToken, detectDuplicates: false);
                Log.Information("ImportWizard.LoadFileAsync: LoadDuplicateReviewAsync completed");

                // FileSelection may have been updated from the inspection above, so every
                // forwarded file property is re-raised.
                OnPropertyChanged(nameof(SelectedFile));
                OnPropertyChanged(nameof(FileName));
                OnPropertyChanged(nameof(FileType));
                OnPropertyChanged(nameof(FileSize));
                OnPropertyChanged(nameof(LastModified));
                OnPropertyChanged(nameof(HasValidFile));
                OnPropertyChanged(nameof(Step1HeadlineText));
                OnPropertyChanged(nameof(Step1SubtitleText));
                OnPropertyChanged(nameof(Step1ButtonText));
            },
            canCancel: true);
    }

    /// <summary>
    /// Deletes the converted CSV if there is one. IO and permission errors are swallowed, and the
    /// path is forgotten either way, so a failed delete is not retried.
    /// </summary>
    private void DeleteTempCsvFile()
    {
        if (string.IsNullOrEmpty(tempCsvFilePath))
        {
            return;
        }

        try
        {
            if (File.Exists(tempCsvFilePath))
            {
                File.Delete(tempCsvFilePath);
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup; leaving a temp file behind isn't a user-facing error.
        }
        catch (UnauthorizedAccessException)
        {
        }

        tempCsvFilePath = null;
    }

    /// <summary>
    /// Clears all six bound collections before filling any of them, so nothing from the previous
    /// file survives. Clearing ColumnMappings and AvailableFields here is what makes GoNextAsync
    /// repopulate them from the new state when the user leaves step 2.
    /// </summary>
    private void LoadStateIntoViewModel(ImportWorkflowState state)
    {
        PreviewRows.Clear();
        PreviewColumns.Clear();
        ColumnMappings.Clear();
        AvailableFields.Clear();
        BusinessRecords.Clear();
        ValidationIssues.Clear();

        loadedState = state;

        if (state.Preview != null)
        {
            PreviewColumns.AddRange(state.Preview.Columns);
            PreviewRows.AddRange(state.Preview.Rows);
        }

        // Resets the pager to the new row count. Any page refresh comes from the pager's Changed
        // event, not from this method.
        PreviewPager.Reset(PreviewRows.Count);

        if (state.Validation != null)
        {
            BusinessRecords.AddRange(state.Validation.Records);
        }
    }

    /// <summary>
    /// Pages are 1-based. For example, with a page size of 50, page 3 skips 100 rows and shows rows
    /// 101 to 150. A short last page just takes fewer rows.
    /// </summary>
    private void RefreshPreviewPage()
    {
        PreviewPageRows.Clear();
        PreviewPageRows.AddRange(PreviewRows
            .Skip((PreviewPager.CurrentPage - 1) * PreviewPager.PageSize)
            .Take(PreviewPager.PageSize));
    }

    /// <summary>
    /// Appends without clearing. It relies on GoNextAsync calling it only while ColumnMappings is
    /// empty, and on AvailableFields always being cleared together with ColumnMappings.
    /// </summary>
    private void PopulateColumnMappingStep()
    {
        if (loadedState?.Mapping == null)
        {
            return;
        }

        AvailableFields.AddRange(loadedState.Mapping.AvailableFields);
        ColumnMappings.AddRange(loadedState.Mapping.Columns);
    }

    /// <summary>
    /// Sends the user's current ColumnMappings to the workflow service, replaces the records and
    /// issues with the result, then runs full duplicate detection. The rebuild call gets default
    /// instead of the overlay's token, so only the duplicate review sees cancellation.
    /// </summary>
    private async Task RebuildValidationFromMappingsAsync()
    {
        await ExecuteBusyAsync("Applying column mapping...",
            async cancellationToken =>
            {
                var progress = new Progress<int>(rowsProcessed =>
                {
                    var message = $"Applying column mapping... {rowsProcessed:N0} rows processed.";
                    StatusMessage = message;
                    BusyMessage = message;
                });
                var rebuiltState = await importWorkflowService.RebuildFromMappingsAsync(
                    ColumnMappings,
                    progress,
                    default);

                LoadValidationOnly(rebuiltState);

                BusyMessage = "Checking for duplicate businesses...";
                await LoadDuplicateReviewAsync(cancellationToken, detectDuplicates: true);

                // Duplicate detection reports its failures with an "[ERROR]" prefix. This check
                // keeps such a message on screen instead of overwriting it with the summary.
                if (!StatusMessage.StartsWith("[ERROR]"))
                {
                    StatusMessage = $"Mapping applied. {rebuiltState.Validation?.ValidRecords ?? 0:N0} valid records. {ExistingMatchReview.StatusMessage}";
                }
            },
            canCancel: true);
    }

    /// <summary>
    /// Replaces only the records and issues, leaving the preview and mappings as the user left
    /// them. A null Validation leaves both lists empty and the status line unchanged.
    /// </summary>
    private void LoadValidationOnly(ImportWorkflowState state)
    {
        BusinessRecords.Clear();
        ValidationIssues.Clear();

        if (state.Validation == null)
        {
            return;
        }

        BusinessRecords.AddRange(state.Validation.Records);
        ValidationIssues.AddRange(state.Validation.Issues);

        StatusMessage = $"Validation refreshed. Valid: {state.Validation.ValidRecords}. Warnings: {state.Validation.WarningCount}. Errors: {state.Validation.ErrorCount}.";
    }

    /// <summary>
    /// Resets the wizard to a fresh step 1. The order is: remove the temporary file, reset the file
    /// and workflow services, clear the collections and child reviews, then set CurrentStep.
    /// Setting CurrentStep refreshes the step indicators and step-bound properties. Saved templates
    /// are kept.
    /// </summary>
    private void ClearWorkflow()
    {
        DeleteTempCsvFile();

        FileSelection.ResetState();
        importWorkflowService.Clear();

        PreviewColumns.Clear();
        PreviewRows.Clear();
        PreviewPager.Reset(0);
        AvailableFields.Clear();
        ColumnMappings.Clear();
        BusinessRecords.Clear();
        ValidationIssues.Clear();
        loadedState = null;

        FileDuplicateReview.Clear();
        ExistingMatchReview.Clear();
        ImportExecution.Clear();
        // If the wizard is already on step 1 this assignment raises nothing, which is one reason
        // the notifications below are raised by hand.
        CurrentStep = 1;

        StatusMessage = "Select a file to begin importing.";
        OnPropertyChanged(nameof(SelectedFile));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(FileType));
        OnPropertyChanged(nameof(FileSize));
        OnPropertyChanged(nameof(LastModified));
        OnPropertyChanged(nameof(HasValidFile));
        OnPropertyChanged(nameof(Step1HeadlineText));
        OnPropertyChanged(nameof(Step1SubtitleText));
        OnPropertyChanged(nameof(Step1ButtonText));
        OnPropertyChanged(nameof(ImportAnotherCsvVisibility));
        RaisePrimaryActionProperties();
    }

    /// <summary>
    /// Refused while an import is running. Otherwise it clears the wizard and replaces
    /// ClearWorkflow's status with its own message.
    /// </summary>
    private void RequestAnotherImport()
    {
        if (ImportExecution.IsImporting)
        {
            StatusMessage = "Please wait for the current import to finish.";
            return;
        }

        ClearWorkflow();
        StatusMessage = "Select a new CSV file to begin importing.";
    }

    /// <summary>
    /// One handler serves the primary button. On steps 1 to 6 it advances by exactly one step; on
    /// step 7 it either finishes the wizard or starts the import.
    /// </summary>
    private async Task GoNextAsync()
    {
        if (!CanUsePrimaryAction)
        {
            return;
        }

        if (CurrentStep == 1 && !FileSelection.HasValidFile)
        {
            StatusMessage = "Please select a valid file first.";
            return;
        }

        // The rebuild runs before the step changes, so the validation step opens with results from
        // the user's current mapping.
        if (CurrentStep == 3)
        {
            Log.Information("GoNextAsync: Step 3, beginning RebuildValidationFromMappingsAsync");
            await RebuildValidationFromMappingsAsync();
            Log.Information("GoNextAsync: RebuildValidationFromMappingsAsync completed, CurrentStep is still {CurrentStep}", CurrentStep);
        }

        if (CurrentStep < 7)
        {
            // An overlay is needed only when moving from step 5 to 6, or from step 2 to 3 while
            // mappings still have to be filled in.
            var enteringExistingMatchReview = CurrentStep == 5;
            var enteringColumnMapping = CurrentStep == 2 && ColumnMappings.Count == 0;
            var needsOverlay = enteringExistingMatchReview || enteringColumnMapping;
            if (needsOverlay)
            {
                IsBusy = true;
                BusyMessage = enteringExistingMatchReview
                    ? "Preparing results view..."
                    : "Preparing column mapping...";
                // Awaited before the mapping rows are added, so the overlay set just above can
                // appear first.
                await YieldUntilRenderedAsync();
            }

            // Returning to step 2 and moving forward again skips this, because ColumnMappings is
            // no longer empty, so the user's mapping edits are kept.
            if (enteringColumnMapping)
            {
                PopulateColumnMappingStep();
            }

            CurrentStep++;
            StatusMessage = StepTitle;
            Log.Information("GoNextAsync: advanced to CurrentStep {CurrentStep}", CurrentStep);

            // The overlay drops only after WaitForRenderingToStabilizeAsync returns, which happens
            // after at most its eight-second cap.
            if (needsOverlay)
            {
                // Keep the overlay up until the new step has finished rendering.
                await WaitForRenderingToStabilizeAsync();
                IsBusy = false;
                BusyMessage = "";
            }
        }
        else if (ImportExecution.IsCompleted)
        {
            ImportFinished?.Invoke();
        }
        else if (ImportExecution.StartImportCommand.CanExecute(null))
        {
            StatusMessage = "Import started. Please wait while GARNODOR saves the reviewed records.";
            ImportExecution.StartImportCommand.Execute(null);
            RaisePrimaryActionProperties();
        }
    }

    /// <summary>
    /// Going back never goes below step 1. Even at step 1 the status line is reset to the step
    /// title.
    /// </summary>
    private void GoBack()
    {
        if (CurrentStep > 1)
        {
            CurrentStep--;
        }

        StatusMessage = StepTitle;
    }

    /// <summary>
    /// The "[ERROR]" prefix is the marker that RebuildValidationFromMappingsAsync tests before
    /// writing its own summary.
    /// </summary>
    protected override void OnOperationFailed(Exception exception)
    {
        StatusMessage = $"[ERROR] {exception.GetType().Name}: {exception.Message}";
    }

    protected override void OnOperationCancelled()
    {
        StatusMessage = "Cancelled. Select a file to try again.";
    }

    /// <summary>
    /// With the defaults, three frames in a row must each arrive within 50 ms of the one before.
    /// For example, frames 16, 17 and 17 ms apart complete the wait, while a 120 ms gap resets the
    /// count to zero. The first gap is measured from subscription. After 8000 ms the wait ends
    /// without error even if rendering never settled.
    /// </summary>
    private static async Task WaitForRenderingToStabilizeAsync(
        int stableFramesRequired = 3,
        int stableFrameThresholdMs = 50,
        int maxWaitMs = 8000)
    {
        // Completes once enough consecutive rendering frames arrive within the
        // threshold of each other, or when the wall-clock cap elapses.
        var tcs = new TaskCompletionSource();
        var stableCount = 0;
        var lastFrameTicks = Environment.TickCount64;

        void onRendering(object? sender, EventArgs e)
        {
            var now = Environment.TickCount64;
            var gap = now - lastFrameTicks;
            lastFrameTicks = now;

            if (gap <= stableFrameThresholdMs)
            {
                if (++stableCount >= stableFramesRequired)
                {
                    tcs.TrySetResult();
                }
            }
            else
            {
                stableCount = 0;
            }
        }

        // Rendering is a static event, so the handler is removed in the finally block whichever
        // task finishes first, and it does not stay attached after the wait.
        CompositionTarget.Rendering += onRendering;

        try
        {
            await Task.WhenAny(tcs.Task, Task.Delay(maxWaitMs));
        }
        finally
        {
            CompositionTarget.Rendering -= onRendering;
        }
    }

    /// <summary>
    /// Raises every property that depends on the step or the import state, and lets bound buttons
    /// re-query NextCommand.
    /// </summary>
    private void RaisePrimaryActionProperties()
    {
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(PrimaryActionHint));
        OnPropertyChanged(nameof(CanUsePrimaryAction));

        if (NextCommand is AsyncRelayCommand asyncCommand)
        {
            asyncCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// For example, when CurrentStep is 4, steps 1 to 3 are complete, step 4 is active, and steps 5
    /// to 7 are neither.
    /// </summary>
    private void UpdateSteps()
    {
        foreach (var step in Steps)
        {
            step.IsActive = step.StepNumber == CurrentStep;
            step.IsComplete = step.StepNumber < CurrentStep;
        }
    }

    /// <summary>
    /// Checks in order: a name is present, there are mappings, any same-named template
    /// (case-insensitive) may be overwritten, and no two columns share a target field. Only then
    /// does it save. Each failed check writes TemplateSaveStatusMessage and stops before anything
    /// is stored.
    /// </summary>
    private async Task SaveMappingTemplateAsync()
    {
        if (string.IsNullOrWhiteSpace(TemplateNameInput))
        {
            TemplateSaveStatusMessage = "Enter a name for this template first.";
            return;
        }

        if (ColumnMappings.Count == 0)
        {
            TemplateSaveStatusMessage = "No column mapping to save yet -- select a file first.";
            return;
        }

        var trimmedName = TemplateNameInput.Trim();
        var existingTemplate = AvailableTemplates.FirstOrDefault(t =>
            string.Equals(t.Name, trimmedName, StringComparison.OrdinalIgnoreCase));

        if (existingTemplate != null &&
            !dialogServiceInternal.Confirm(
                "Template Already Exists",
                $"A template named \"{existingTemplate.Name}\" already exists. Overwrite it?"))
        {
            TemplateSaveStatusMessage = "Save cancelled -- the existing template was not changed.";
            return;
        }

        List<string> duplicateTargets;
        try
        {
            // For example, if columns "Phone" and "Mobile" both map to the field key "phone", the
            // list holds "\"phone\" (Phone, Mobile)". Columns with no target are left out.
            duplicateTargets = ColumnMappings
                .Where(m => !string.IsNullOrWhiteSpace(m.TargetFieldKey))
                .GroupBy(m => m.TargetFieldKey!)
                .Where(g => g.Count() > 1)
                .Select(g => $"\"{g.Key}\" ({string.Join(", ", g.Select(m => m.SourceColumn))})")
                .ToList();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "SaveMappingTemplateAsync: failed while checking for duplicate targets");
            var message = $"Couldn't validate the mapping: {exception.GetType().Name}: {exception.Message}";
            TemplateSaveStatusMessage = $"[ERROR] {message}";
            await applicationDialogService.ShowErrorAsync("Can't Save Template", message);
            return;
        }

        if (duplicateTargets.Count > 0)
        {
            var message = "More than one column is mapped to the same field: " +
                          string.Join("; ", duplicateTargets) + ". Fix these first, then save.";
            TemplateSaveStatusMessage = $"Can't save -- {message}";
            await applicationDialogService.ShowErrorAsync("Can't Save Template", message);
            return;
        }

        await ExecuteBusyAsync("Saving mapping template...",
            async _ =>
            {
                // An overwrite deletes the old template by Id and saves a new one. Because
                // CreatedAt is set to now, the new template sorts first after the reload.
                if (existingTemplate != null)
                {
                    await dataStudioService.DeleteTemplateAsync(existingTemplate.Id);
                }

                // Keys are trimmed source column names. Unmapped columns are stored as
                // SkipSentinel so that applying the template later can restore the skip.
                var mappedPairs = ColumnMappings.ToDictionary(
                    m => m.SourceColumn.Trim(),
                    m => string.IsNullOrWhiteSpace(m.TargetFieldKey)
                        ? SkipSentinel
                        : m.TargetFieldKey!);

                // FieldCount counts only mapped fields; MappingJson keeps the skip decisions too.
                var actuallyMappedCount = mappedPairs.Values.Count(v => v != SkipSentinel);

                var template = new MappingTemplate
                {
                    Name = trimmedName,
                    FileType = FileType ?? "CSV",
                    Description = $"Saved from {FileName}",
                    MappingJson = JsonSerializer.Serialize(mappedPairs),
                    FieldCount = actuallyMappedCount,
                    CreatedAt = DateTime.UtcNow
                };

                await dataStudioService.SaveTemplateAsync(template);

                await LoadAvailableTemplatesAsync();

                TemplateSaveStatusMessage = $"Template \"{template.Name}\" saved with {actuallyMappedCount} mapped field(s) " +
                                            $"and {mappedPairs.Count - actuallyMappedCount} column(s) marked to skip.";
                TemplateNameInput = "";
            },
            canCancel: true);
    }

    /// <summary>
    /// Fetches the templates newest first. The list is cleared only after the fetch succeeds, so a
    /// failed reload keeps the previous entries. Every exception is caught and reported in
    /// TemplateSaveStatusMessage, which lets callers discard the task.
    /// </summary>
    private async Task LoadAvailableTemplatesAsync()
    {
        try
        {
            Log.Information("ImportWizard: beginning LoadAvailableTemplatesAsync");
            var templates = await dataStudioService.GetTemplatesAsync();
            Log.Information("ImportWizard: LoadAvailableTemplatesAsync completed, {Count} templates", templates.Count);
            AvailableTemplates.Clear();

            foreach (var template in templates.OrderByDescending(x => x.CreatedAt))
            {
                AvailableTemplates.Add(template);
            }

            // Clears only a message left by an earlier failed load, so save results shown in the
            // same field are not wiped.
            if (TemplateSaveStatusMessage.StartsWith("[ERROR] Couldn't load saved templates"))
            {
                TemplateSaveStatusMessage = "";
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "ImportWizard: LoadAvailableTemplatesAsync failed");
            TemplateSaveStatusMessage = $"[ERROR] Couldn't load saved templates: {exception.GetType().Name}: {exception.Message}";
        }
    }

    /// <summary>
    /// Applies the selected template to the columns already loaded. Columns the template does not
    /// name keep their current mapping, and no file or validation state is rebuilt until the user
    /// leaves step 3.
    /// </summary>
    private void ApplyTemplate()
    {
        if (SelectedTemplate == null)
        {
            ApplyTemplateStatusMessage = "Choose a saved template first.";
            return;
        }

        if (ColumnMappings.Count == 0)
        {
            ApplyTemplateStatusMessage = "No columns to map yet -- select a file first.";
            return;
        }

        Dictionary<string, string>? mappedPairs;
        try
        {
            mappedPairs = JsonSerializer.Deserialize<Dictionary<string, string>>(SelectedTemplate.MappingJson);
        }
        catch (JsonException)
        {
            ApplyTemplateStatusMessage = $"Template \"{SelectedTemplate.Name}\" is corrupted and can't be applied.";
            return;
        }

        if (mappedPairs == null || mappedPairs.Count == 0)
        {
            ApplyTemplateStatusMessage = $"Template \"{SelectedTemplate.Name}\" has no saved field mappings.";
            return;
        }

        // Template keys are trimmed and matched without regard to case. For example, " company
        // name " in the template matches a column named "Company Name". If two keys become equal
        // after trimming, the later one wins.
        var normalizedPairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in mappedPairs)
        {
            normalizedPairs[pair.Key.Trim()] = pair.Value;
        }

        var appliedCount = 0;
        var missingFieldCount = 0;
        var appliedMappings = new List<ColumnMappingResult>();

        foreach (var mapping in ColumnMappings)
        {
            if (!normalizedPairs.TryGetValue(mapping.SourceColumn.Trim(), out var targetFieldKey))
            {
                continue;
            }

            // A saved skip clears the target but counts as applied, with the skip label shown as
            // its display name.
            if (targetFieldKey == SkipSentinel)
            {
                mapping.TargetFieldKey = null;
                mapping.TargetDisplayName = "-- Skip this column --";
                mapping.Confidence = 1;
                mapping.IsAutoMapped = false;
                appliedMappings.Add(mapping);
                appliedCount++;
                continue;
            }

            // A template may reference a field that is no longer available; skip it
            // rather than creating a mapping with no display name.
            var field = AvailableFields.FirstOrDefault(f => f.FieldKey == targetFieldKey);
            if (field == null)
            {
                missingFieldCount++;
                continue;
            }

            mapping.TargetFieldKey = field.FieldKey;
            mapping.TargetDisplayName = field.DisplayName;
            mapping.Confidence = 1;
            mapping.IsAutoMapped = false;
            appliedMappings.Add(mapping);
            appliedCount++;
        }

        // A template may map more than one source column to the same target field.
        var conflictedFields = appliedMappings
            .Where(m => !string.IsNullOrWhiteSpace(m.TargetFieldKey))
            .GroupBy(m => m.TargetFieldKey!)
            .Where(g => g.Count() > 1)
            .Select(g => $"\"{g.Key}\" ({string.Join(", ", g.Select(m => m.SourceColumn))})")
            .ToList();

        if (conflictedFields.Count > 0)
        {
            ApplyTemplateStatusMessage =
                $"Applied {appliedCount} field(s), but this template has a problem: " +
                $"more than one column is mapped to the same field -- {string.Join("; ", conflictedFields)}. " +
                "Fix the mapping below, then save over this template (or delete it and save a new one).";
        }
        else
        {
            ApplyTemplateStatusMessage = missingFieldCount > 0
                ? $"Applied {appliedCount} field(s) from \"{SelectedTemplate.Name}\" -- {missingFieldCount} no longer match a source column."
                : $"Applied {appliedCount} field(s) from \"{SelectedTemplate.Name}\".";
        }

        // Rebuilds the collection from a snapshot of the same objects in the same order. This
        // raises collection-change notifications so that bound views redraw the edited rows.
        if (appliedCount > 0)
        {
            var snapshot = ColumnMappings.ToList();
            ColumnMappings.Clear();

            foreach (var mapping in snapshot)
            {
                ColumnMappings.Add(mapping);
            }
        }
    }

    private async Task DeleteTemplateAsync()
    {
        if (SelectedTemplate == null)
        {
            ApplyTemplateStatusMessage = "Choose a saved template first.";
            return;
        }

        // Captured before the confirmation and the reload, because SelectedTemplate is set to null
        // below and the status message still needs the name.
        var templateToDelete = SelectedTemplate;

        if (!dialogServiceInternal.Confirm(
                "Delete Mapping Template",
                $"Delete the template \"{templateToDelete.Name}\"? This can't be undone."))
        {
            return;
        }

        await ExecuteBusyAsync("Deleting template...",
            async _ =>
            {
                await dataStudioService.DeleteTemplateAsync(templateToDelete.Id);
                await LoadAvailableTemplatesAsync();
                SelectedTemplate = null;
                ApplyTemplateStatusMessage = $"Template \"{templateToDelete.Name}\" deleted.";
            },
            canCancel: true);
    }

    /// <summary>
    /// Hands the records to ImportExecution. When detectDuplicates is true it also finds duplicates
    /// within the file and matches against existing businesses, then hands the records over again
    /// with those matches.
    /// </summary>
    private async Task LoadDuplicateReviewAsync(
        CancellationToken cancellationToken = default,
        bool detectDuplicates = true)
    {
        // The snapshot lets the background duplicate pass and the existing-match review enumerate
        // a fixed list instead of the bound collection.
        var recordsSnapshot = BusinessRecords.ToList();

        // Records are loaded for import first, so they stay importable even if
        // duplicate detection fails below.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        ImportExecution.LoadRecords(BusinessRecords, FileName, null, ColumnMappings.Count);
        Log.Information("LoadDuplicateReviewAsync: initial ImportExecution.LoadRecords (UI thread) completed in {ElapsedMs}ms", sw.ElapsedMilliseconds);

        if (!detectDuplicates)
        {
            return;
        }

        // Duplicate detection is a synchronous pass over every record; keep it off the UI thread.
        try
        {
            Log.Information("LoadDuplicateReviewAsync: beginning ComputeDuplicateItems, {Count} records", recordsSnapshot.Count);
            var items = await Task.Run(() => FileDuplicateReview.ComputeDuplicateItems(recordsSnapshot));
            Log.Information("LoadDuplicateReviewAsync: ComputeDuplicateItems completed, {Count} duplicate items", items.Count);
            FileDuplicateReview.ApplyDuplicateItems(items);
            Log.Information("LoadDuplicateReviewAsync: ApplyDuplicateItems completed, beginning ExistingMatchReview.LoadReviewAsync");

            // Progress<string> posts each message back to the UI context, where it replaces the
            // overlay text.
            await ExistingMatchReview.LoadReviewAsync(recordsSnapshot, cancellationToken, new Progress<string>(msg => BusyMessage = msg));
            Log.Information("LoadDuplicateReviewAsync: ExistingMatchReview.LoadReviewAsync completed");
            sw.Restart();
            ImportExecution.LoadRecords(BusinessRecords, FileName, ExistingMatchReview.Matches, ColumnMappings.Count);
            Log.Information("LoadDuplicateReviewAsync: final ImportExecution.LoadRecords (UI thread) completed in {ElapsedMs}ms", sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            // Let the caller's cancellation handling deal with it.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LoadDuplicateReviewAsync: duplicate detection failed");
            StatusMessage = $"[ERROR] Duplicate detection failed: {ex.GetType().Name}: {ex.Message}. " +
                            $"Records are still ready to import, but existing-business matches won't be available.";
        }
    }
}
