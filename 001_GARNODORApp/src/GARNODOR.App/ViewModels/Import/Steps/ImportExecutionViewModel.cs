/*
 * Runs the last step of a business-record import. LoadRecords takes validated records, optional
 * duplicate-review matches against existing businesses and a source name, then counts rows as
 * ready, blocked by errors or skipped as in-file duplicates. StartImportAsync uses
 * BuildInstructions to turn each error-free record into a create, update or skip instruction. It
 * runs the import through the business service on a background task while a Progress<int> callback
 * moves ImportProgress from 10 toward 95, then shows the totals in a dialog and records an import
 * session. The in-file skip set is read on demand from the FileDuplicateSkips delegate, so
 * RefreshFileDuplicateCounts must be called whenever that set changes before the import starts.
 */
using System.IO;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Identity;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Identity;

namespace GARNODOR.App.ViewModels.Import.Steps;

public class ImportExecutionViewModel : ViewModelBase
{
    private readonly IBusinessService businessService;
    private readonly IApplicationDialogService dialogService;
    private readonly IDataStudioService dataStudioService;
    /// <summary>
    /// Set from LoadRecords and used only as the column total in the recorded session.
    /// </summary>
    private int totalColumns;
    /// <summary>
    /// Set when a run starts, or when the nothing-to-import path finishes, and saved as the
    /// session's StartedAt.
    /// </summary>
    private DateTime startedAt;
    private int readyCount;
    private int blockedCount;
    private int createdCount;
    private int updatedCount;
    private int skippedCount;
    private int failedCount;
    private double importProgress;
    private bool isImporting;
    private bool isCompleted;
    private string sourceName = "";
    private string statusMessage = "Import not started.";
    /// <summary>
    /// Duplicate-review rows matching incoming records to existing businesses; BuildInstructions
    /// keeps only the highest-scoring one for each source row.
    /// </summary>
    private IEnumerable<DuplicateReviewItemViewModel> existingMatches = Enumerable.Empty<DuplicateReviewItemViewModel>();

    public Collections.BulkObservableCollection<BusinessRecord> Records { get; } = new();

    public ImportExecutionViewModel(
        IBusinessService businessService,
        IApplicationDialogService dialogService,
        IDataStudioService dataStudioService)
    {
        this.businessService = businessService;
        this.dialogService = dialogService;
        this.dataStudioService = dataStudioService;
        StartImportCommand = new AsyncRelayCommand(async _ => await StartImportAsync());
    }

    /// <summary>
    /// Returns the source row numbers to skip as duplicates within the file. If it is unset,
    /// CurrentFileDuplicateSkips falls back to an empty set and no row is skipped.
    /// </summary>
    public Func<IReadOnlySet<int>>? FileDuplicateSkips { get; set; }

    private IReadOnlySet<int> CurrentFileDuplicateSkips =>
        FileDuplicateSkips?.Invoke() ?? new HashSet<int>();

    public void RefreshFileDuplicateCounts()
    {
        // Counts are frozen during and after a run so preview numbers do not overwrite the final
        // results.
        if (IsImporting || IsCompleted) return;
        var skips = CurrentFileDuplicateSkips;
        var importable = Records.Count(x => !x.HasErrors);
        var skipped = Records.Count(x => !x.HasErrors && skips.Contains(x.SourceRowNumber));
        // Example: 10 records, 2 with errors and 3 error-free rows in the skip set give importable
        // 8, skipped 3 and ready 5. A row with errors is never counted as skipped, even if its
        // number is in the set.
        ReadyCount = importable - skipped;
        SkippedCount = skipped;
        StatusMessage = ReadyStatusMessage();
    }

    private string ReadyStatusMessage()
    {
        // Picks one of three messages: nothing ready but something blocked or skipped; nothing
        // available at all; or the ready count, with a note when rows will be skipped.
        if (ReadyCount == 0 && (BlockedCount > 0 || SkippedCount > 0))
            return $"No records will be saved: {BlockedCount:N0} blocked by errors, {SkippedCount:N0} skipped as duplicates. " +
                   "Finish Import closes this import.";
        if (ReadyCount == 0)
            return "No valid records are available to import.";
        return $"{ReadyCount:N0} valid records are ready" +
               (SkippedCount > 0 ? $"; {SkippedCount:N0} duplicate row(s) will be skipped" : "") +
               ". Duplicate decisions will create, update or skip each record explicitly.";
    }

    public ICommand StartImportCommand { get; }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public int ReadyCount
    {
        get => readyCount;
        // The display strings are computed properties, so their change notification is raised by
        // hand, and only when the value actually changed.
        set { if (SetProperty(ref readyCount, value)) OnPropertyChanged(nameof(ReadyCountDisplay)); }
    }

    public int BlockedCount
    {
        get => blockedCount;
        set { if (SetProperty(ref blockedCount, value)) OnPropertyChanged(nameof(BlockedCountDisplay)); }
    }

    public int CreatedCount
    {
        get => createdCount;
        set
        {
            if (SetProperty(ref createdCount, value))
            {
                OnPropertyChanged(nameof(CreatedCountDisplay));
                // ImportedCount is CreatedCount plus UpdatedCount, so a change to either raises
                // notifications for the sum and its display text.
                OnPropertyChanged(nameof(ImportedCount));
                OnPropertyChanged(nameof(ImportedCountDisplay));
            }
        }
    }

    public int UpdatedCount
    {
        get => updatedCount;
        set
        {
            if (SetProperty(ref updatedCount, value))
            {
                OnPropertyChanged(nameof(UpdatedCountDisplay));
                OnPropertyChanged(nameof(ImportedCount));
                OnPropertyChanged(nameof(ImportedCountDisplay));
            }
        }
    }

    public int SkippedCount
    {
        get => skippedCount;
        set { if (SetProperty(ref skippedCount, value)) OnPropertyChanged(nameof(SkippedCountDisplay)); }
    }

    public int FailedCount
    {
        get => failedCount;
        set { if (SetProperty(ref failedCount, value)) OnPropertyChanged(nameof(FailedCountDisplay)); }
    }

    public int ImportedCount => CreatedCount + UpdatedCount;

    public double ImportProgress
    {
        get => importProgress;
        set => SetProperty(ref importProgress, value);
    }

    public bool IsImporting
    {
        get => isImporting;
        set => SetProperty(ref isImporting, value);
    }

    public bool IsCompleted
    {
        get => isCompleted;
        set => SetProperty(ref isCompleted, value);
    }

    public string ReadyCountDisplay => ReadyCount.ToString("N0");

    public string BlockedCountDisplay => BlockedCount.ToString("N0");

    public string CreatedCountDisplay => CreatedCount.ToString("N0");

    public string UpdatedCountDisplay => UpdatedCount.ToString("N0");

    public string ImportedCountDisplay => ImportedCount.ToString("N0");

    public string SkippedCountDisplay => SkippedCount.ToString("N0");

    public string FailedCountDisplay => FailedCount.ToString("N0");

    public void LoadRecords(
        IEnumerable<BusinessRecord> records,
        string source,
        IEnumerable<DuplicateReviewItemViewModel>? matches = null,
        int columnCount = 0)
    {
        Records.Clear();
        Records.AddRange(records);
        // A null matches argument becomes an empty sequence, and a blank source becomes "Import
        // Session", which also becomes the session's name and source file.
        existingMatches = matches ?? Enumerable.Empty<DuplicateReviewItemViewModel>();
        sourceName = string.IsNullOrWhiteSpace(source) ? "Import Session" : source;
        totalColumns = columnCount;

        BlockedCount = Records.Count(x => x.HasErrors);
        CreatedCount = 0;
        UpdatedCount = 0;
        FailedCount = 0;
        ImportProgress = 0;
        IsCompleted = false;

        // Repeats the RefreshFileDuplicateCounts calculation, but without its guard, so loading
        // always recomputes the counts even after a finished run.
        var skips = CurrentFileDuplicateSkips;
        var importable = Records.Count(x => !x.HasErrors);
        SkippedCount = Records.Count(x => !x.HasErrors && skips.Contains(x.SourceRowNumber));
        ReadyCount = importable - SkippedCount;
        StatusMessage = ReadyStatusMessage();
    }

    public void Clear()
    {
        Records.Clear();
        existingMatches = Enumerable.Empty<DuplicateReviewItemViewModel>();
        sourceName = "";
        ReadyCount = 0;
        BlockedCount = 0;
        CreatedCount = 0;
        UpdatedCount = 0;
        SkippedCount = 0;
        FailedCount = 0;
        ImportProgress = 0;
        IsImporting = false;
        IsCompleted = false;
        StatusMessage = "Import not started.";
    }

    private async Task StartImportAsync()
    {
        // Ignores a second start while a run is already in progress.
        if (IsImporting) return;
        var instructions = BuildInstructions();
        // An empty list means no record is free of errors; records skipped as in-file duplicates
        // still produce Skip instructions and do not land here.
        if (instructions.Count == 0)
        {
            await FinishWithNothingToImportAsync();
            return;
        }

        IsImporting = true;
        IsCompleted = false;
        // Progress starts at 10 so the bar moves before the first callback arrives.
        ImportProgress = 10;
        startedAt = DateTime.UtcNow;
        StatusMessage = "Applying create, update and skip decisions...";

        try
        {
            var totalToProcess = instructions.Count;
            // Progress<T> captures the synchronization context current when it is created, so the
            // callback can update bound properties even though the import runs inside Task.Run.
            // Example: with 200 instructions and 100 processed, the bar shows 10 + 100*85/200 =
            // 52.5, cut to 52; the cap of 95 leaves room for the final jump to 100.
            var progress = new Progress<int>(processedCount =>
            {
                // Callbacks that arrive after completion are ignored so they cannot pull the bar
                // back below 100 or replace the final message.
                if (IsCompleted) return;
                ImportProgress = totalToProcess == 0
                    ? 10
                    : Math.Min(95, 10 + (int)(processedCount * 85d / totalToProcess));
                StatusMessage = $"Importing... {processedCount:N0} of {totalToProcess:N0} records processed.";
            });

            var result = await Task.Run(() => businessService.ExecuteImportAsync(instructions, sourceName, progress: progress));

            CreatedCount = result.CreatedCount;
            UpdatedCount = result.UpdatedCount;
            // The service counts only skipped instructions; blocked rows never became
            // instructions, so they are added to cover every unsaved row. Example: 3 skipped plus
            // 2 blocked shows 5.
            SkippedCount = result.SkippedCount + BlockedCount;
            FailedCount = result.FailedCount;
            ImportProgress = 100;
            IsCompleted = true;

            StatusMessage = $"Import completed. Created: {CreatedCountDisplay}; " +
                            $"Updated: {UpdatedCountDisplay}; " +
                            $"Skipped: {SkippedCountDisplay}; " +
                            $"Failed: {FailedCountDisplay}.";

            if (result.Errors.Count > 0)
            {
                // Only the first error text is shown; the dialog also gives the total number of
                // errors.
                StatusMessage += $" First error: {result.Errors[0]}";
                await dialogService.ShowWarningAsync(
                    "Import Completed With Issues",
                    $"Created: {CreatedCountDisplay}\n" +
                    $"Updated: {UpdatedCountDisplay}\n" +
                    $"Skipped: {SkippedCountDisplay}\n" +
                    $"Failed: {FailedCountDisplay}\n\n" +
                    $"{result.Errors.Count:N0} record(s) could not be processed. First error: {result.Errors[0]}");
            }
            else
            {
                await dialogService.ShowInformationAsync(
                    "Import Complete",
                    $"Created: {CreatedCountDisplay}\n" +
                    $"Updated: {UpdatedCountDisplay}\n" +
                    $"Skipped: {SkippedCountDisplay}\n" +
                    $"Failed: {FailedCountDisplay}");
            }

            // The status is "Completed with issues" if any record failed or any error was
            // reported; the row total is the instruction count, which leaves out blocked rows.
            await RecordSessionAsync(result.FailedCount > 0 || result.Errors.Count > 0 ? "Completed with issues" : "Completed", instructions.Count);
        }
        catch (Exception ex)
        {
            // On an exception, the counters keep their current values, progress resets to 0 and a
            // "Failed" session is still recorded.
            StatusMessage = $"Import failed: {ex.Message}";
            ImportProgress = 0;
            await dialogService.ShowErrorAsync("Import Failed", "The import could not be completed.", ex);
            await RecordSessionAsync("Failed", instructions.Count);
        }
        finally
        {
            IsImporting = false;
        }
    }

    /// <summary>
    /// Marks the run complete without calling the business service and reports every blocked row as
    /// skipped.
    /// </summary>
    private async Task FinishWithNothingToImportAsync()
    {
        startedAt = DateTime.UtcNow;
        CreatedCount = 0;
        UpdatedCount = 0;
        FailedCount = 0;
        SkippedCount = BlockedCount;
        ImportProgress = 100;
        IsCompleted = true;
        StatusMessage = Records.Count == 0
            ? "Import finished. The file had no records, so nothing was saved."
            : $"Import finished. 0 records saved; {BlockedCount:N0} blocked by validation errors.";

        var message = Records.Count == 0
            ? "The file had no records to import, so nothing was saved."
            : $"Saved: 0\nBlocked: {BlockedCount:N0}\n\n" +
              $"All {BlockedCount:N0} record(s) were blocked because they have validation errors " +
              "(see Step 4, Validation). Nothing was written to the database.\n\nFix the errors in the file and import it again.";
        await dialogService.ShowWarningAsync("Nothing Was Imported", message);
        // Here the row total is every loaded record, not the instruction count used after a real
        // run.
        await RecordSessionAsync("Completed - nothing imported", Records.Count);
    }

    private async Task RecordSessionAsync(string status, int totalRows)
    {
        // Example: "list.xlsx" gives "XLSX"; a name without an extension is recorded as "CSV".
        var extension = Path.GetExtension(sourceName).TrimStart('.').ToUpperInvariant();
        // A failure to save session history is only logged, so it never replaces the import result
        // the user already saw.
        try
        {
            await dataStudioService.RecordImportSessionAsync(new ImportSession
            {
                Name = sourceName,
                SourceFile = sourceName,
                FileType = string.IsNullOrEmpty(extension) ? "CSV" : extension,
                StartedAt = startedAt,
                CompletedAt = DateTime.UtcNow,
                TotalRows = totalRows,
                TotalColumns = totalColumns,
                ImportedRows = CreatedCount + UpdatedCount,
                WarningCount = 0,
                ErrorCount = FailedCount,
                DuplicateCount = SkippedCount,
                Status = status,
                TemplateUsed = ""
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "RecordSessionAsync: failed to save import session history");
        }
    }

    private List<ImportBusinessInstruction> BuildInstructions()
    {
        // ToDictionary throws if two error-free records share a SourceRowNumber, and this runs
        // before StartImportAsync's try block.
        var importable = Records
            .Where(x => !x.HasErrors)
            .ToDictionary(x => x.SourceRowNumber);
        // When one incoming row matched several existing businesses, only the decision on the
        // highest-scoring match is used; on a tie the earlier match wins, because
        // OrderByDescending keeps input order for equal keys.
        var decisions = existingMatches
            .GroupBy(x => x.Match.IncomingRecord.SourceRowNumber)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(x => x.Match.OverallScore).First());

        var instructions = new List<ImportBusinessInstruction>();
        var fileSkips = CurrentFileDuplicateSkips;
        foreach (var record in importable.Values)
        {
            // An in-file duplicate skip takes precedence over any decision made against existing
            // businesses.
            if (fileSkips.Contains(record.SourceRowNumber))
            {
                instructions.Add(new ImportBusinessInstruction
                {
                    Record = record,
                    Action = ImportBusinessAction.Skip
                });
                continue;
            }

            // A row with no match against existing businesses is always created as new.
            if (!decisions.TryGetValue(record.SourceRowNumber, out var match))
            {
                instructions.Add(new ImportBusinessInstruction { Record = record, Action = ImportBusinessAction.CreateNew });
                continue;
            }

            // Merge is carried out as an update of the existing business; any other unlisted
            // decision falls back to Skip.
            var action = match.Decision switch
            {
                DuplicateMatchDecision.UpdateExisting => ImportBusinessAction.UpdateExisting,
                DuplicateMatchDecision.Ignore => ImportBusinessAction.Skip,
                DuplicateMatchDecision.CreateNew => ImportBusinessAction.CreateNew,
                DuplicateMatchDecision.Merge => ImportBusinessAction.UpdateExisting,
                _ => ImportBusinessAction.Skip
            };
            instructions.Add(new ImportBusinessInstruction
            {
                Record = record,
                Action = action,
                ExistingBusinessId = action == ImportBusinessAction.UpdateExisting ? match.Match.Candidate.ExistingBusinessId : null,
                MatchScore = match.Match.OverallScore,
                UpdateMode = match.UpdateMode
            });
        }

        return instructions;
    }
}
