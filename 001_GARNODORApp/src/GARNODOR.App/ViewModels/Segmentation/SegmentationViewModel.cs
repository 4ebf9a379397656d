/*
 * Lets a user build a business segment as a flat list of rule rows tagged with group numbers,
 * save, delete and pin segment definitions through the segmentation service, run the criteria to
 * fill Results, page in further rows with a growing result cap, and export the loaded rows to CSV
 * or Excel. The Rules collection is the editing surface: BuildCriteria turns the rows into a
 * SegmentCriteria and LoadSegment turns a stored definition back into rows. OnRuleRowChanged keeps
 * every row of a group on the same group operator. RunAsync and LoadMoreAsync share maximumResults
 * and resultsBatchSize, so Load More only continues the most recent run. LoadAsync must be called
 * before Segments holds anything.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Segmentation;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Export;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Segmentation;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Segmentation;

public sealed class SegmentationViewModel : AsyncOperationViewModel
{
    private readonly ISegmentationService service;
    private readonly IDataExportService dataExportService;
    /// <summary>
    /// Also handed to the base class; kept here for the warning, confirm and information dialogs
    /// raised directly by this class.
    /// </summary>
    private readonly IApplicationDialogService dialogs;
    private readonly ICurrentUserService currentUserService;
    private readonly IUserPreferencesService userPreferencesService;

    /// <summary>
    /// Null means the editor holds an unsaved segment.
    /// </summary>
    private SegmentDefinition? selectedSegment;
    private SegmentRuleRowViewModel? selectedRule;
    private Business? selectedBusiness;
    private bool isPinned;
    /// <summary>
    /// Combines the groups with each other; each row's own GroupOperator combines rules inside one
    /// group.
    /// </summary>
    private SegmentLogicalOperator groupOperator;
    /// <summary>
    /// Total matches reported by the service, which can exceed the rows loaded into Results when
    /// the run was truncated.
    /// </summary>
    private int resultCount;
    /// <summary>
    /// Gates LoadMoreAsync: paging only happens after a truncated run.
    /// </summary>
    private bool wasTruncated;
    private const int DefaultResultsBatchSize = 5000;
    private int loadedCount;
    /// <summary>
    /// Re-entrancy guard for OnRuleRowChanged, which updates other rows and so raises further
    /// PropertyChanged events.
    /// </summary>
    private bool syncingGroupOperator;
    private PagedCollection<Business>? resultsPage;
    private string name = "New Segment";
    private string description = "";
    private string statusMessage = "Build a segment using rules and groups.";
    private string executionDuration = "";

    /// The number of rows fetched per batch.
    private int resultsBatchSize = DefaultResultsBatchSize;
    /// The cap currently applied to the most recent evaluation.
    private int maximumResults = DefaultResultsBatchSize;

    public ObservableCollection<SegmentDefinition> Segments { get; } = [];
    /// <summary>
    /// Groups are implicit: rows sharing a GroupNumber form one group.
    /// </summary>
    public ObservableCollection<SegmentRuleRowViewModel> Rules { get; } = [];
    public ObservableCollection<Business> Results { get; } = [];
    public IReadOnlyList<SegmentLogicalOperator> LogicalOperatorOptions { get; } = Enum.GetValues<SegmentLogicalOperator>();

    public SegmentationViewModel(
        ISegmentationService service,
        IDataExportService dataExportService,
        IApplicationDialogService dialogs,
        ICurrentUserService currentUserService,
        IUserPreferencesService userPreferencesService)
        : base(dialogs)
    {
        this.userPreferencesService = userPreferencesService;
        this.service = service;
        this.dataExportService = dataExportService;
        this.dialogs = dialogs;
        this.currentUserService = currentUserService;
        NewCommand = new RelayCommand(_ => NewSegment());
        AddRuleCommand = new RelayCommand(_ => AddRule());
        AddGroupCommand = new RelayCommand(_ => AddGroup());
        RemoveRuleCommand = new RelayCommand(_ => RemoveSelectedRule());
        ExportResultsCsvCommand = new AsyncRelayCommand(async _ => await ExportResultsAsync(ExportFormat.Csv), _ => Results.Count > 0);
        ExportResultsExcelCommand = new AsyncRelayCommand(async _ => await ExportResultsAsync(ExportFormat.Excel), _ => Results.Count > 0);
        SaveCommand = new AsyncRelayCommand(async _ => await SaveAsync());
        DeleteCommand = new AsyncRelayCommand(async _ => await DeleteAsync());
        RunCommand = new AsyncRelayCommand(async _ => await RunAsync());
        LoadMoreCommand = new AsyncRelayCommand(async _ => await LoadMoreAsync());
        TogglePinCommand = new AsyncRelayCommand(async _ => await TogglePinAsync());
        OpenBusinessCommand = new RelayCommand(_ => OpenSelectedBusiness());
        // The export commands depend on Results.Count, so their enabled state is re-evaluated on
        // every add, remove or clear.
        Results.CollectionChanged += (_, _) =>
        {
            (ExportResultsCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (ExportResultsExcelCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        };
        // Rules is empty here, so the editor starts with one row in group 1 using And.
        AddRule();
    }

    /// <summary>
    /// The view model does not open the business itself; a listener receives the selected business.
    /// </summary>
    public event Action<Business>? OpenBusinessRequested;

    /// <summary>
    /// Created on first read over the same Results collection and reused afterwards.
    /// </summary>
    public PagedCollection<Business> ResultsPage => resultsPage ??= new(Results, 10);

    public ICommand LoadMoreCommand { get; }

    /// Number of rows currently in Results (i.e. fetched so far via search/load-more).
    public int LoadedCount
    {
        get => loadedCount;
        private set => SetProperty(ref loadedCount, value);
    }

    /// <summary>
    /// Asks the service on every read.
    /// </summary>
    public IReadOnlyList<SegmentFieldDefinition> FieldOptions => service.GetFields();
    public ICommand NewCommand { get; }
    public ICommand AddRuleCommand { get; }
    public ICommand AddGroupCommand { get; }
    public ICommand RemoveRuleCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RunCommand { get; }
    public ICommand TogglePinCommand { get; }
    public ICommand OpenBusinessCommand { get; }
    public ICommand ExportResultsCsvCommand { get; }
    public ICommand ExportResultsExcelCommand { get; }

    public SegmentDefinition? SelectedSegment
    {
        get => selectedSegment;
        set
        {
            // An unchanged value returns early, so reselecting the current segment does not reload
            // it and discard the editor's unsaved changes.
            if (!SetProperty(ref selectedSegment, value))
            {
                return;
            }

            // Setting null only clears the selection; NewSegment resets the editor fields
            // separately.
            if (value is not null)
            {
                LoadSegment(value);
            }

            OnPropertyChanged(nameof(PinButtonText));
            OnPropertyChanged(nameof(SegmentMetadata));
        }
    }

    public SegmentRuleRowViewModel? SelectedRule
    {
        get => selectedRule;
        set => SetProperty(ref selectedRule, value);
    }

    public Business? SelectedBusiness
    {
        get => selectedBusiness;
        set => SetProperty(ref selectedBusiness, value);
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string Description
    {
        get => description;
        set => SetProperty(ref description, value);
    }

    public bool IsPinned
    {
        get => isPinned;
        set
        {
            if (SetProperty(ref isPinned, value))
            {
                OnPropertyChanged(nameof(PinButtonText));
            }
        }
    }

    public SegmentLogicalOperator GroupOperator
    {
        get => groupOperator;
        set => SetProperty(ref groupOperator, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public int ResultCount
    {
        get => resultCount;
        private set
        {
            if (SetProperty(ref resultCount, value))
            {
                OnPropertyChanged(nameof(ResultCountDisplay));
            }
        }
    }

    public string ExecutionDuration
    {
        get => executionDuration;
        private set => SetProperty(ref executionDuration, value);
    }

    public bool WasTruncated
    {
        get => wasTruncated;
        private set => SetProperty(ref wasTruncated, value);
    }

    /// <summary>
    /// Formatted with group separators of the current culture, for example 12345 becomes "12,345"
    /// in an English culture.
    /// </summary>
    public string ResultCountDisplay => ResultCount.ToString("N0");

    public string PinButtonText => IsPinned ? "Unpin" : "Pin";

    public string SegmentMetadata
    {
        get
        {
            if (SelectedSegment is null)
            {
                return "Unsaved segment.";
            }

            // LastRunAt is stored in UTC (RunCoreAsync writes DateTime.UtcNow) and shown in local
            // time; a segment never run shows "Never".
            var lastRun = SelectedSegment.LastRunAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "Never";
            return $"Last run: {lastRun}   •   Last result: {SelectedSegment.LastResultCount:N0}   •   Modified: {SelectedSegment.UpdatedAt.ToLocalTime():yyyy-MM-dd HH:mm}";
        }
    }

    public Task LoadAsync() => ExecuteBusyAsync("Loading segments...", async cancellationToken =>
    {
        // No id is passed, so the currently selected segment's id is kept selected if it is still
        // present.
        await ReloadSegmentsAsync(cancellationToken: cancellationToken);
        StatusMessage = "Advanced Segmentation ready.";
    });

    private void NewSegment()
    {
        // Cleared first so later saves create a new definition instead of overwriting the previous
        // one.
        SelectedSegment = null;
        Name = "New Segment";
        Description = "";
        IsPinned = false;
        GroupOperator = SegmentLogicalOperator.And;
        Rules.Clear();
        Results.Clear();
        LoadedCount = 0;
        // Resets the cap so a later Load More cannot continue from the previous segment's enlarged
        // cap.
        maximumResults = resultsBatchSize;
        ResultCount = 0;
        ExecutionDuration = "";
        WasTruncated = false;
        AddRule();
        StatusMessage = "New segment started.";
    }

    /// <summary>
    /// Appends to the highest-numbered group and copies that group's operator, so the new row
    /// agrees with its mates. Example: rows in groups 1, 1 and 2 (Or) give a new row in group 2
    /// with Or; an empty list gives group 1 with And.
    /// </summary>
    private void AddRule()
    {
        var groupNumber = Rules.Count == 0 ? 1 : Rules.Max(x => x.GroupNumber);
        var existingOperator = Rules.FirstOrDefault(x => x.GroupNumber == groupNumber)?.GroupOperator ?? SegmentLogicalOperator.And;
        Rules.Add(CreateRuleRow(groupNumber, existingOperator));
        SelectedRule = Rules.Last();
    }

    /// <summary>
    /// Opens a group one above the highest number; gaps are not reused, so groups 1 and 3 produce
    /// group 4.
    /// </summary>
    private void AddGroup()
    {
        var nextGroup = Rules.Count == 0 ? 1 : Rules.Max(x => x.GroupNumber) + 1;
        Rules.Add(CreateRuleRow(nextGroup, SegmentLogicalOperator.And));
        SelectedRule = Rules.Last();
        StatusMessage = $"Added group {nextGroup}.";
    }

    private void RemoveSelectedRule()
    {
        if (SelectedRule is null)
        {
            StatusMessage = "Select a rule to remove.";
            return;
        }

        Rules.Remove(SelectedRule);
        // Selection moves to the first remaining row, and the refill below keeps at least one row
        // in the editor.
        SelectedRule = Rules.FirstOrDefault();
        if (Rules.Count == 0)
        {
            AddRule();
        }
        StatusMessage = "Rule removed.";
    }

    /// <summary>
    /// Checks run in order: non-blank name, criteria validation, then edit rights for an existing
    /// segment; any failure shows a warning and saves nothing.
    /// </summary>
    private Task SaveAsync() => ExecuteBusyAsync("Saving segment...", async cancellationToken =>
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            await dialogs.ShowWarningAsync("Advanced Segmentation", "Enter a segment name.");
            return;
        }

        var criteria = BuildCriteria();
        var problems = service.Validate(criteria);
        if (problems.Count > 0)
        {
            await dialogs.ShowWarningAsync("Segment validation", string.Join(Environment.NewLine, problems));
            return;
        }

        var segment = SelectedSegment ?? new SegmentDefinition();
        // An Id of 0 marks a definition not yet persisted, so its creator is stamped with the
        // current user instead of being checked.
        if (segment.Id == 0)
        {
            segment.CreatedBy = currentUserService.Username;
        }
        else if (!currentUserService.CanModify(segment.CreatedBy))
        {
            await dialogs.ShowWarningAsync("Access Restricted", "Only the segment's creator or an Administrator can edit it.");
            return;
        }

        // Name and description are trimmed before saving; the editor fields keep their untrimmed
        // text.
        segment.Name = Name.Trim();
        segment.Description = Description.Trim();
        segment.IsPinned = IsPinned;
        var saved = await service.SaveAsync(segment, criteria, cancellationToken);
        // Reselects by the saved id, so a newly created segment becomes the selected one after the
        // list is refilled.
        await ReloadSegmentsAsync(saved.Id, cancellationToken);
        StatusMessage = $"Saved segment: {saved.Name}.";
    });

    private Task DeleteAsync() => ExecuteBusyAsync("Deleting segment...", async cancellationToken =>
    {
        if (SelectedSegment is null)
        {
            await dialogs.ShowWarningAsync("Advanced Segmentation", "Select a saved segment first.");
            return;
        }

        // Rights are checked before confirmation, so a user who cannot delete is never asked to
        // confirm.
        if (!currentUserService.CanModify(SelectedSegment.CreatedBy))
        {
            await dialogs.ShowWarningAsync("Access Restricted", "Only the segment's creator or an Administrator can delete it.");
            return;
        }

        if (!await dialogs.ConfirmAsync("Delete segment", $"Delete '{SelectedSegment.Name}'?"))
        {
            return;
        }

        await service.DeleteAsync(SelectedSegment.Id, cancellationToken);
        // Resetting the editor first clears SelectedSegment, so the following reload has no id to
        // reselect and leaves nothing selected.
        NewSegment();
        await ReloadSegmentsAsync(cancellationToken: cancellationToken);
        StatusMessage = "Segment deleted.";
    });

    /// <summary>
    /// A fresh run re-reads the batch size from preferences and replaces Results.
    /// </summary>
    private Task RunAsync() => RunCoreAsync("Evaluating segment...", keepPage: false);

    private Task LoadMoreAsync()
    {
        if (!WasTruncated)
        {
            return Task.CompletedTask;
        }

        // Grows the cap by one batch, for example 5000, then 10000, then 15000. The ceiling keeps
        // the sum within int range: 1,073,741,823 plus at most 25,000 stays far below
        // int.MaxValue.
        maximumResults = Math.Min(maximumResults + resultsBatchSize, 1_073_741_823);
        return RunCoreAsync("Loading more businesses...", keepPage: true);
    }

    private Task RunCoreAsync(string busyMessage, bool keepPage) => ExecuteBusyAsync(busyMessage, async cancellationToken =>
    {
        if (!keepPage)
        {
            var preferences = await userPreferencesService.LoadAsync(cancellationToken);
            // A positive preference is clamped to 1..25000, so 40000 becomes 25000; zero or a
            // negative value falls back to 5000.
            resultsBatchSize = preferences.MaxSegmentationResults > 0
                ? Math.Clamp(preferences.MaxSegmentationResults, 1, 25000)
                : DefaultResultsBatchSize;
            maximumResults = resultsBatchSize;
        }

        var criteria = BuildCriteria();

        var problems = service.Validate(criteria);
        if (problems.Count > 0)
        {
            await dialogs.ShowWarningAsync("Segment validation", string.Join(Environment.NewLine, problems));
            return;
        }

        // The whole query is re-executed with the larger cap rather than fetching only the next
        // slice.
        var result = await service.ExecuteAsync(criteria, maximumResults, cancellationToken);

        if (keepPage)
        {
            // Only rows beyond those already shown are appended, which relies on the service
            // returning matches in the same order on each run.
            foreach (var business in result.Businesses.Skip(Results.Count))
            {
                Results.Add(business);
            }
        }
        else
        {
            Results.Clear();
            foreach (var business in result.Businesses)
            {
                Results.Add(business);
            }
        }

        LoadedCount = Results.Count;
        ResultCount = result.TotalCount;
        ExecutionDuration = $"{result.Duration.TotalMilliseconds:N0} ms";
        WasTruncated = result.WasTruncated;

        // Run statistics are stored only for saved segments; the local copy is updated too so the
        // metadata line refreshes without reloading the list.
        if (SelectedSegment is not null)
        {
            await service.UpdateRunStatisticsAsync(SelectedSegment.Id, result.TotalCount, cancellationToken);
            SelectedSegment.LastRunAt = DateTime.UtcNow;
            SelectedSegment.LastResultCount = result.TotalCount;
            OnPropertyChanged(nameof(SegmentMetadata));
        }

        StatusMessage = result.WasTruncated
            ? $"Matched {result.TotalCount:N0} businesses (showing the first {result.Businesses.Count:N0} below). Use Load More to page in the rest."
            : $"Matched {result.TotalCount:N0} businesses.";
    });

    /// <summary>
    /// For an unsaved segment only the editor flag flips and is stored on the next save. For a
    /// saved one the pin state is written using the criteria already stored in CriteriaJson, not
    /// the rows in the editor, so pinning does not persist unsaved rule edits.
    /// </summary>
    private Task TogglePinAsync() => ExecuteBusyAsync("Updating segment...", async cancellationToken =>
    {
        if (SelectedSegment is null)
        {
            IsPinned = !IsPinned;
            StatusMessage = IsPinned
                ? "This segment will be pinned when you save it."
                : "This segment will not be pinned.";
            return;
        }

        if (!currentUserService.CanModify(SelectedSegment.CreatedBy))
        {
            await dialogs.ShowWarningAsync("Access Restricted", "Only the segment's creator or an Administrator can pin or unpin it.");
            return;
        }

        var targetPinned = !SelectedSegment.IsPinned;
        SelectedSegment.IsPinned = targetPinned;
        SegmentDefinition saved;
        try
        {
            saved = await service.SaveAsync(
                SelectedSegment,
                service.DeserializeCriteria(SelectedSegment.CriteriaJson),
                cancellationToken);
        }
        catch
        {
            // Revert so the in-memory model matches what's persisted.
            SelectedSegment.IsPinned = !targetPinned;
            throw;
        }

        await ReloadSegmentsAsync(saved.Id, cancellationToken);
        StatusMessage = saved.IsPinned
            ? $"Pinned segment: {saved.Name}."
            : $"Unpinned segment: {saved.Name}.";
    });

    /// <summary>
    /// Replaces the editor contents with the stored definition: rows are emitted group by group in
    /// ascending group number, rules keep their order within a group, and each row takes its
    /// group's operator.
    /// </summary>
    private void LoadSegment(SegmentDefinition segment)
    {
        Name = segment.Name;
        Description = segment.Description;
        IsPinned = segment.IsPinned;
        var criteria = service.DeserializeCriteria(segment.CriteriaJson);
        GroupOperator = criteria.GroupOperator;
        Rules.Clear();

        foreach (var group in criteria.Groups.OrderBy(x => x.GroupNumber))
        {
            foreach (var rule in group.Rules)
            {
                var row = CreateRuleRow(group.GroupNumber, group.LogicalOperator);
                row.Load(rule);
                Rules.Add(row);
            }
        }

        // Criteria with no rules still leave one blank row to edit.
        if (Rules.Count == 0)
        {
            AddRule();
        }

        SelectedRule = Rules.FirstOrDefault();
        OnPropertyChanged(nameof(SegmentMetadata));
        StatusMessage = $"Loaded segment: {segment.Name}.";
    }

    /// <summary>
    /// Inverse of LoadSegment: rows are grouped by GroupNumber in ascending order and each group
    /// takes the operator of its first row. Example: rows (1, And), (2, Or), (1, And) give group 1
    /// with two rules in list order and group 2 with one rule using Or.
    /// </summary>
    private SegmentCriteria BuildCriteria()
    {
        var criteria = new SegmentCriteria { GroupOperator = GroupOperator };

        foreach (var group in Rules.GroupBy(x => x.GroupNumber).OrderBy(x => x.Key))
        {
            var first = group.First();
            criteria.Groups.Add(new SegmentGroup
            {
                GroupNumber = group.Key,
                LogicalOperator = first.GroupOperator,
                Rules = group.Select(x => x.ToRule()).ToList()
            });
        }

        return criteria;
    }

    /// <summary>
    /// Group number and operator are set in the initializer before the handler is attached, so the
    /// initial values do not trigger synchronization.
    /// </summary>
    private SegmentRuleRowViewModel CreateRuleRow(int groupNumber, SegmentLogicalOperator groupOperator)
    {
        var row = new SegmentRuleRowViewModel(service)
        {
            GroupNumber = groupNumber,
            GroupOperator = groupOperator
        };
        row.PropertyChanged += OnRuleRowChanged;
        return row;
    }

    /// <summary>
    /// When a row's operator changes, it is copied to every other row with the same group number;
    /// when a row moves to another group, it adopts the operator of a row already in that group, or
    /// keeps its own if the group was empty.
    /// </summary>
    private void OnRuleRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (syncingGroupOperator || sender is not SegmentRuleRowViewModel changed)
        {
            return;
        }

        // Setting other rows' GroupOperator raises this handler again; the flag makes those nested
        // calls return at once, and the finally block clears it even if a setter throws.
        syncingGroupOperator = true;
        try
        {
            if (e.PropertyName == nameof(SegmentRuleRowViewModel.GroupOperator))
            {
                foreach (var rule in Rules)
                {
                    if (!ReferenceEquals(rule, changed) && rule.GroupNumber == changed.GroupNumber)
                    {
                        rule.GroupOperator = changed.GroupOperator;
                    }
                }
            }
            else if (e.PropertyName == nameof(SegmentRuleRowViewModel.GroupNumber))
            {
                var groupMate = Rules.FirstOrDefault(x => !ReferenceEquals(x, changed) && x.GroupNumber == changed.GroupNumber);
                if (groupMate is not null)
                {
                    changed.GroupOperator = groupMate.GroupOperator;
                }
            }
        }
        finally
        {
            syncingGroupOperator = false;
        }
    }

    /// <summary>
    /// Shared by both export formats so CSV and Excel files have the same columns in the same
    /// order.
    /// </summary>
    private static readonly IReadOnlyList<ExportColumn<Business>> SegmentationExportColumns =
    [
        new("Name", b => b.BusinessName),
        new("Type", b => b.IsPerson ? "Person" : "Business"),
        new("First Name", b => b.FirstName),
        new("Last Name", b => b.LastName),
        new("City", b => b.City),
        new("Province", b => b.Province),
        new("Postal Code", b => b.PostalCode),
        new("Category", b => b.Category),
        new("Industry", b => b.Industry),
        new("CRM Status", b => b.CrmStatus),
        new("Opportunity Value", b => b.PipelineValue),
        new("Manual Estimate", b => b.EstimatedOpportunityValue),
        new("Created", b => b.CreatedAt)
    ];

    /// <summary>
    /// Exports only the rows loaded into Results, not every match counted in ResultCount. The empty
    /// check runs before the busy operation, so nothing is shown as busy when there is nothing to
    /// export.
    /// </summary>
    private async Task ExportResultsAsync(ExportFormat format)
    {
        if (Results.Count == 0)
        {
            StatusMessage = "Nothing to export.";
            return;
        }

        await ExecuteBusyAsync("Exporting results...", async _ =>
        {
            var folder = await dataExportService.ResolveExportFolderAsync();
            // Unsaved or blank-named segments use a fixed base name; otherwise every character
            // invalid in a file name is replaced with '-'.
            var safeName = string.IsNullOrWhiteSpace(SelectedSegment?.Name) ? "segment-results" : SelectedSegment!.Name;
            foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalid, '-');
            }
            var extension = format == ExportFormat.Csv ? "csv" : "xlsx";
            // The local timestamp to the second gives each export its own file name within the
            // chosen folder.
            var filePath = System.IO.Path.Combine(folder, $"{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}");

            if (format == ExportFormat.Csv)
            {
                // The busy operation's cancellation token is discarded, so the export runs with a
                // default token.
                await dataExportService.ExportToCsvAsync(Results, SegmentationExportColumns, filePath, default);
            }
            else
            {
                await dataExportService.ExportToExcelAsync(Results, SegmentationExportColumns, filePath, "Segment Results", default);
            }

            StatusMessage = $"Exported {Results.Count:N0} businesses to {filePath}.";
            await dialogs.ShowInformationAsync("Export Complete", $"Exported {Results.Count:N0} business(es).\n\nSaved to:\n{filePath}");
        });
    }

    /// <summary>
    /// The target id is captured before the list is cleared. Without an id the selection is left as
    /// it was; an id no longer present selects null, which does not reset the editor.
    /// </summary>
    private async Task ReloadSegmentsAsync(int? selectedId = null, CancellationToken cancellationToken = default)
    {
        var targetId = selectedId ?? SelectedSegment?.Id;
        var segments = await service.GetAllAsync(cancellationToken);
        Segments.Clear();
        foreach (var segment in segments)
        {
            Segments.Add(segment);
        }

        if (targetId.HasValue)
        {
            SelectedSegment = Segments.FirstOrDefault(x => x.Id == targetId.Value);
        }

        OnPropertyChanged(nameof(SegmentMetadata));
    }

    private void OpenSelectedBusiness()
    {
        if (SelectedBusiness is null)
        {
            StatusMessage = "Select a business result first.";
            return;
        }

        // With no listener attached, nothing happens.
        OpenBusinessRequested?.Invoke(SelectedBusiness);
    }
}
