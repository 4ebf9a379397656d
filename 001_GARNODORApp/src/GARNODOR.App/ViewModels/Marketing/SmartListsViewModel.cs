/*
 * Backs a screen that edits, saves, runs and exports saved business filters, and pages through
 * their matches. The editor properties mirror a SmartListCriteria: BuildCriteria reads them into
 * one, and ApplyCriteria writes one back, turning the "Any" choice into blank or null filter
 * values and back again. Preview and Run fill Results with a first page, then
 * CapturePageAndReportAsync stores the criteria and how many rows were fetched, so LoadMoreAsync
 * can ask the service for rows past that offset and append them. Save, duplicate, pin and delete
 * reload the whole list from the service and reselect by Id, and selecting a list overwrites the
 * editor fields from its stored FilterJson.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Services.Export;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Marketing;

namespace GARNODOR.App.ViewModels.Marketing;

public class SmartListsViewModel : AsyncOperationViewModel
{
    private readonly ISmartListService service;
    private readonly IDataExportService dataExportService;
    private readonly IApplicationDialogService dialogs;
    private readonly ICurrentUserService currentUserService;
    private SmartList? selectedSmartList;
    private Business? selectedBusiness;
    private string name = "";
    private string description = "";
    private bool isPinned;
    private string searchText = "";
    private string province = "";
    private string city = "";
    private string postalCode = "";
    private string category = "";
    private string industry = "";
    private string status = "";
    private string crmStatus = "";
    /// <summary>
    /// Starts as "Any" so the record type combo shows the first option, which BuildCriteria turns
    /// into an empty filter.
    /// </summary>
    private string recordType = "Any";
    private string country = "";
    private string contactPerson = "";
    private string mobileNo = "";
    private string faxNo = "";
    private string other1 = "";
    private string other2 = "";
    private string other3 = "";
    private string youTube = "";
    private string facebook = "";
    private string whatsApp = "";
    private string instagram = "";
    private string xTwitter = "";
    private string linkedIn = "";
    private string tikTok = "";
    private string weChat = "";
    private string threads = "";
    /// <summary>
    /// The three requirement fields start as "Any", which ToNullableRequirement turns into null,
    /// meaning no website, email or phone filter.
    /// </summary>
    private string websiteRequirement = "Any";
    private string emailRequirement = "Any";
    private string phoneRequirement = "Any";
    private decimal? minimumOpportunityValue;
    private DateTime? createdFrom;
    private DateTime? createdTo;
    private string statusMessage = "Smart Lists ready.";
    /// <summary>
    /// Number of rows now in Results, shown through ResultCountDisplay and used in the status
    /// messages.
    /// </summary>
    private int resultCount;
    /// <summary>
    /// True while rows fetched so far are fewer than TotalMatchingCount; LoadMoreAsync does nothing
    /// unless this is set.
    /// </summary>
    private bool resultsWereTruncated;
    private int totalMatchingCount;
    /// <summary>
    /// Criteria of the last preview or run; LoadMoreAsync reuses it, so later editor changes don't
    /// affect paging, and null stops Load More.
    /// </summary>
    private SmartListCriteria? lastResultsCriteria;
    /// <summary>
    /// Rows fetched for the current criteria. It is the offset for the next LoadMoreAsync call and
    /// grows by each page's size.
    /// </summary>
    private int loadedFromFilterCount;
    /// <summary>
    /// The one sentinel shared by the status, CRM status, record type and requirement combos;
    /// BuildCriteria and ApplyCriteria map it to and from blank or null.
    /// </summary>
    private const string AnyStatusOption = "Any";
    /// <summary>
    /// Created on first use of ResultsPage and kept, so the page view always wraps the same Results
    /// collection.
    /// </summary>
    private PagedCollection<Business>? resultsPage;

    public SmartListsViewModel(
        ISmartListService service,
        IDataExportService dataExportService,
        IApplicationDialogService dialogs,
        ICurrentUserService currentUserService)
        : base(dialogs)
    {
        this.service = service;
        this.dataExportService = dataExportService;
        this.dialogs = dialogs;
        this.currentUserService = currentUserService;
        // These three strings must match the cases in ToNullableRequirement and
        // FromNullableRequirement, or a choice would be read back as no filter.
        RequirementOptions.Add(AnyStatusOption);
        RequirementOptions.Add("Required");
        RequirementOptions.Add("Missing");
        // "Any" goes first, and then each catalog value is listed as it stands, because
        // ToFilterValue passes a non-Any choice through unchanged.
        StatusFilterOptions.Add(AnyStatusOption);
        foreach (string value in BusinessStatusCatalog.All)
        {
            StatusFilterOptions.Add(value);
        }

        CrmStatusFilterOptions.Add(AnyStatusOption);
        foreach (string value in CrmStatusCatalog.All)
        {
            CrmStatusFilterOptions.Add(value);
        }

        RecordTypeFilterOptions.Add(AnyStatusOption);
        foreach (string value in RecordTypes.All)
        {
            RecordTypeFilterOptions.Add(value);
        }

        LoadCommand = new AsyncRelayCommand(async _ => await LoadAsync());
        NewCommand = new RelayCommand(_ => NewList());
        SaveCommand = new AsyncRelayCommand(async _ => await SaveAsync());
        DeleteCommand = new AsyncRelayCommand(async _ => await DeleteAsync());
        PreviewCommand = new AsyncRelayCommand(async _ => await PreviewAsync());
        // Both export commands can run only while Results has rows; the CollectionChanged handler
        // below re-evaluates them when rows are added or cleared.
        ExportResultsCsvCommand = new AsyncRelayCommand(async _ => await ExportResultsAsync(ExportFormat.Csv), _ => Results.Count > 0);
        ExportResultsExcelCommand = new AsyncRelayCommand(async _ => await ExportResultsAsync(ExportFormat.Excel), _ => Results.Count > 0);
        RunCommand = new AsyncRelayCommand(async _ => await RunSelectedAsync());
        LoadMoreCommand = new AsyncRelayCommand(async _ => await LoadMoreAsync());
        OpenBusinessCommand = new RelayCommand(_ => OpenSelectedBusiness());
        DuplicateCommand = new AsyncRelayCommand(async _ => await DuplicateAsync());
        TogglePinCommand = new AsyncRelayCommand(async _ => await TogglePinAsync());
        // Results changes outside the commands (load, append, clear), so CanExecute is re-raised
        // on every change to enable or disable the export buttons.
        Results.CollectionChanged += (_, _) =>
        {
            (ExportResultsCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (ExportResultsExcelCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        };
    }

    /// <summary>
    /// Raised by OpenSelectedBusiness with the chosen row; whatever subscribes decides how the
    /// business is opened.
    /// </summary>
    public event Action<Business>? OpenBusinessRequested;

    public ObservableCollection<SmartList> SmartLists { get; } = new();
    public ObservableCollection<Business> Results { get; } = new();
    public ObservableCollection<string> RequirementOptions { get; } = new();
    public ObservableCollection<string> StatusFilterOptions { get; } = new();
    public ObservableCollection<string> CrmStatusFilterOptions { get; } = new();
    public ObservableCollection<string> RecordTypeFilterOptions { get; } = new();

    /// <summary>
    /// Row paging over <see cref="Results"/>, 25 rows per page.
    /// </summary>
    public PagedCollection<Business> ResultsPage => resultsPage ??= new PagedCollection<Business>(Results, 25);

    public ICommand LoadCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand RunCommand { get; }
    public ICommand LoadMoreCommand { get; }
    public ICommand OpenBusinessCommand { get; }
    public ICommand ExportResultsCsvCommand { get; }
    public ICommand ExportResultsExcelCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand TogglePinCommand { get; }

    public SmartList? SelectedSmartList
    {
        get => selectedSmartList;
        set
        {
            // Dependent read-only properties are raised only when the selection actually changes,
            // because they are all computed from SelectedSmartList.
            if (SetProperty(ref selectedSmartList, value))
            {
                OnPropertyChanged(nameof(SelectedListMetadata));
                OnPropertyChanged(nameof(PinButtonText));
                OnPropertyChanged(nameof(CanManageSelectedList));
                // A non-null selection replaces every editor field, including unsaved edits;
                // clearing the selection leaves the fields as they are, so NewList resets them
                // itself.
                if (value is not null)
                {
                    LoadEditor(value);
                }
            }
        }
    }

    public Business? SelectedBusiness
    {
        get => selectedBusiness;
        set => SetProperty(ref selectedBusiness, value);
    }

    public string Name { get => name; set => SetProperty(ref name, value); }
    public string Description { get => description; set => SetProperty(ref description, value); }
    public bool IsPinned { get => isPinned; set => SetProperty(ref isPinned, value); }
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
    public string Province { get => province; set => SetProperty(ref province, value); }
    public string City { get => city; set => SetProperty(ref city, value); }
    public string PostalCode { get => postalCode; set => SetProperty(ref postalCode, value); }
    public string Category { get => category; set => SetProperty(ref category, value); }
    public string Industry { get => industry; set => SetProperty(ref industry, value); }
    public string Status { get => status; set => SetProperty(ref status, value); }
    public string CrmStatus { get => crmStatus; set => SetProperty(ref crmStatus, value); }
    public string RecordType { get => recordType; set => SetProperty(ref recordType, value); }
    public string Country { get => country; set => SetProperty(ref country, value); }
    public string ContactPerson { get => contactPerson; set => SetProperty(ref contactPerson, value); }
    public string MobileNo { get => mobileNo; set => SetProperty(ref mobileNo, value); }
    public string FaxNo { get => faxNo; set => SetProperty(ref faxNo, value); }
    public string Other1 { get => other1; set => SetProperty(ref other1, value); }
    public string Other2 { get => other2; set => SetProperty(ref other2, value); }
    public string Other3 { get => other3; set => SetProperty(ref other3, value); }
    public string YouTube { get => youTube; set => SetProperty(ref youTube, value); }
    public string Facebook { get => facebook; set => SetProperty(ref facebook, value); }
    public string WhatsApp { get => whatsApp; set => SetProperty(ref whatsApp, value); }
    public string Instagram { get => instagram; set => SetProperty(ref instagram, value); }
    public string XTwitter { get => xTwitter; set => SetProperty(ref xTwitter, value); }
    public string LinkedIn { get => linkedIn; set => SetProperty(ref linkedIn, value); }
    public string TikTok { get => tikTok; set => SetProperty(ref tikTok, value); }
    public string WeChat { get => weChat; set => SetProperty(ref weChat, value); }
    public string Threads { get => threads; set => SetProperty(ref threads, value); }
    public string WebsiteRequirement { get => websiteRequirement; set => SetProperty(ref websiteRequirement, value); }
    public string EmailRequirement { get => emailRequirement; set => SetProperty(ref emailRequirement, value); }
    public string PhoneRequirement { get => phoneRequirement; set => SetProperty(ref phoneRequirement, value); }
    public decimal? MinimumOpportunityValue { get => minimumOpportunityValue; set => SetProperty(ref minimumOpportunityValue, value); }
    public DateTime? CreatedFrom { get => createdFrom; set => SetProperty(ref createdFrom, value); }
    public DateTime? CreatedTo { get => createdTo; set => SetProperty(ref createdTo, value); }
    public string StatusMessage { get => statusMessage; set => SetProperty(ref statusMessage, value); }
    public int ResultCount
    {
        get => resultCount;
        // ResultCountDisplay is computed, so it has to be raised by hand whenever the count
        // changes.
        set { if (SetProperty(ref resultCount, value)) OnPropertyChanged(nameof(ResultCountDisplay)); }
    }
    /// <summary>
    /// N0 groups thousands with the current culture's separator, e.g. 12345 shows as "12,345" under
    /// an English culture.
    /// </summary>
    public string ResultCountDisplay => ResultCount.ToString("N0");
    public bool ResultsWereTruncated { get => resultsWereTruncated; private set => SetProperty(ref resultsWereTruncated, value); }
    public int TotalMatchingCount { get => totalMatchingCount; private set => SetProperty(ref totalMatchingCount, value); }
    public bool CanManageSelectedList => SelectedSmartList is not null;
    public string PinButtonText => SelectedSmartList?.IsPinned == true ? "Unpin" : "Pin";

    /// <summary>
    /// Timestamps are converted to local time for display; a list that was never run shows "Never"
    /// instead of a date.
    /// </summary>
    public string SelectedListMetadata => SelectedSmartList is null
        ? "No saved Smart List selected."
        : $"Last run: {(SelectedSmartList.LastRunAt is null ? "Never" : SelectedSmartList.LastRunAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))}   •   Last result: {SelectedSmartList.LastResultCount:N0}   •   Modified: {SelectedSmartList.UpdatedAt.ToLocalTime():yyyy-MM-dd HH:mm}";

    public Task LoadAsync()
    {
        // The loaded items replace the whole collection, and the first one is selected, which
        // fills the editor through LoadEditor; with no lists the selection becomes null and the
        // editor keeps its values.
        return ExecuteBusyAsync("Loading Smart Lists...", async token =>
        {
            var items = await service.GetAllAsync(token);
            SmartLists.Clear();
            foreach (var item in items)
            {
                SmartLists.Add(item);
            }

            SelectedSmartList = SmartLists.FirstOrDefault();
            StatusMessage = $"Loaded {SmartLists.Count:N0} Smart Lists.";
        });
    }

    private void NewList()
    {
        // The selection is cleared first, so that a later Save creates a new record rather than
        // overwriting the one that was selected.
        SelectedSmartList = null;
        Name = "";
        Description = "";
        IsPinned = false;
        // Resets every filter field to what a fresh SmartListCriteria holds, with blank status
        // values shown as "Any".
        ApplyCriteria(new SmartListCriteria());
        Results.Clear();
        ResultCount = 0;
        // Paging state goes with the cleared results, so Load More cannot continue a query from
        // the previous list.
        ResetPagination();
        StatusMessage = "New Smart List ready.";
    }

    private Task SaveAsync()
    {
        return ExecuteBusyAsync("Saving Smart List...", async token =>
        {
            // A blank or whitespace-only name stops the save before any record or permission is
            // touched.
            if (string.IsNullOrWhiteSpace(Name))
            {
                await dialogs.ShowWarningAsync("Smart Lists", "Enter a Smart List name.");
                return;
            }

            // With nothing selected, a new SmartList is built; an Id of 0 marks it as never
            // stored.
            var target = SelectedSmartList ?? new SmartList();
            if (target.Id == 0)
            {
                // Stamp CreatedBy only on first save -- an existing record keeps
                // its original creator.
                target.CreatedBy = currentUserService.Username;
            }
            else if (!currentUserService.CanModify(target.CreatedBy))
            {
                await dialogs.ShowWarningAsync("Access Restricted", "Only the Smart List's creator or an Administrator can edit it.");
                return;
            }

            target.Name = Name;
            target.Description = Description;
            target.IsPinned = IsPinned;

            // The filters come from the editor fields at the moment of saving, not from the list's
            // stored FilterJson.
            var saved = await service.SaveAsync(target, BuildCriteria(), token);
            // Reloading and reselecting by the saved Id refreshes the collection and runs
            // LoadEditor again, so the editor shows what was stored.
            await ReloadAndSelectAsync(saved.Id, token);
            StatusMessage = $"Saved Smart List: {saved.Name}.";
        });
    }

    private Task DeleteAsync()
    {
        return ExecuteBusyAsync("Deleting Smart List...", async token =>
        {
            // With nothing selected this returns silently, with no warning dialog.
            if (SelectedSmartList is null)
            {
                return;
            }

            // The permission check comes before the confirmation, so a user who may not delete is
            // never asked to confirm.
            if (!currentUserService.CanModify(SelectedSmartList.CreatedBy))
            {
                await dialogs.ShowWarningAsync("Access Restricted", "Only the Smart List's creator or an Administrator can delete it.");
                return;
            }

            if (!await dialogs.ConfirmAsync("Delete Smart List", $"Delete '{SelectedSmartList.Name}'?"))
            {
                return;
            }

            await service.DeleteAsync(SelectedSmartList.Id, token);
            // Passing null reselects the first remaining list, which loads its filters into the
            // editor; if no list is left, the selection becomes null.
            await ReloadAndSelectAsync(null, token);
            Results.Clear();
            ResultCount = 0;
            // The shown results and Load More state belonged to the deleted list, so they are
            // cleared with it.
            ResetPagination();
            StatusMessage = "Smart List deleted.";
        });
    }

    private Task PreviewAsync()
    {
        return ExecuteBusyAsync("Previewing Smart List...", async token =>
        {
            // Preview runs the editor's current, possibly unsaved, filters and stores nothing; the
            // same criteria object drives later Load More calls.
            var criteria = BuildCriteria();
            var results = await service.PreviewAsync(criteria, token);
            LoadResults(results);
            await CapturePageAndReportAsync(criteria, results.Count, "Preview found", token);
        });
    }

    private async Task ExportResultsAsync(ExportFormat format)
    {
        // Checked before ExecuteBusyAsync, so an empty export only updates the status message and
        // starts no busy operation.
        if (Results.Count == 0)
        {
            StatusMessage = "Nothing to export.";
            return;
        }

        await ExecuteBusyAsync("Exporting results...", async _ =>
        {
            var exportFolder = await dataExportService.ResolveExportFolderAsync();
            // The selected list's name becomes the file name, and unnamed or unselected results
            // fall back to a fixed base name.
            string baseName = string.IsNullOrWhiteSpace(SelectedSmartList?.Name) ? "smart-list-results" : SelectedSmartList.Name;
            // Each character the file system rejects in a file name becomes '-', so a list name
            // containing a path separator cannot point into another folder.
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(invalid, '-');
            }

            string extension = format == ExportFormat.Csv ? "csv" : "xlsx";
            // A local timestamp down to the second is added, so repeated exports of one list get
            // separate files unless they fall within the same second.
            string filePath = Path.Combine(exportFolder, $"{baseName}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}");

            if (format == ExportFormat.Csv)
            {
                // Both formats write every row in Results, not just the visible page, using the
                // shared SmartListExportColumns.
                await dataExportService.ExportToCsvAsync(Results, SmartListExportColumns, filePath);
            }
            else
            {
                await dataExportService.ExportToExcelAsync(Results, SmartListExportColumns, filePath, "Smart List Results");
            }

            StatusMessage = $"Exported {Results.Count:N0} businesses to {filePath}.";
            await dialogs.ShowInformationAsync("Export Complete", $"Exported {Results.Count:N0} business(es).\n\nSaved to:\n{filePath}");
        }, modal: true);
    }

    private Task RunSelectedAsync()
    {
        // Runs the saved list as stored, so unsaved edits in the editor are ignored; use Preview
        // to try them.
        return ExecuteBusyAsync("Running Smart List...", async token =>
        {
            if (SelectedSmartList is null)
            {
                await dialogs.ShowWarningAsync("Smart Lists", "Select or save a Smart List first.");
                return;
            }

            // The name is read before the service call and the reload, which later replaces
            // SelectedSmartList with a fresh instance.
            string listName = SelectedSmartList.Name;
            // The execution returns both the criteria it used and the matching businesses; those
            // criteria, not the editor fields, become the base for Load More.
            var execution = await service.ExecuteAsync(SelectedSmartList, token);
            LoadResults(execution.Businesses);
            await CapturePageAndReportAsync(execution.Criteria, execution.Businesses.Count, $"{listName} returned", token);
            // Reloading by Id brings the list's stored fields back into the collection and
            // SelectedListMetadata; it also runs LoadEditor, which overwrites the editor fields.
            await ReloadAndSelectAsync(SelectedSmartList.Id, token);
        });
    }

    /// <summary>
    /// Loads the next page of matches and appends it to what's already shown.
    /// </summary>
    private Task LoadMoreAsync()
    {
        // No earlier preview or run, or every match is already loaded, means there is nothing to
        // fetch, so a completed task is returned without a busy state.
        if (lastResultsCriteria is null || !ResultsWereTruncated)
        {
            return Task.CompletedTask;
        }

        return ExecuteBusyAsync("Loading more matches...", async token =>
        {
            var criteria = lastResultsCriteria;
            // The offset is the number of rows fetched so far for these criteria. With 200 of 450
            // fetched, the next call starts at 200.
            var page = await service.LoadMoreAsync(criteria, loadedFromFilterCount, token);
            AppendResults(page);
            // The offset grows by the page size, not by the rows appended after de-duplication, so
            // it tracks the service's position. Example: 200 + 200 = 400 < 450 keeps Load More on,
            // and a final page of 50 reaches 450 and ends paging.
            loadedFromFilterCount += page.Count;
            ResultsWereTruncated = loadedFromFilterCount < TotalMatchingCount;
            StatusMessage = ResultsWereTruncated
                ? $"Loaded {loadedFromFilterCount:N0} of {TotalMatchingCount:N0} matching business(es) so far -- use Load More to continue."
                : $"Loaded all {loadedFromFilterCount:N0} matching business(es).";
        });
    }

    /// <summary>
    /// Records where paging starts from (so "Load More" can continue past it)
    /// and the total match count.
    /// </summary>
    private async Task CapturePageAndReportAsync(SmartListCriteria criteria, int pageCount, string verbPhrase, CancellationToken token)
    {
        // Must run after LoadResults, because the status message below reads ResultCount.
        lastResultsCriteria = criteria;
        loadedFromFilterCount = pageCount;

        // A page as large as MaxResults may have been cut off, so only then is a separate count
        // query run. Example: MaxResults 500, a 500-row page and a count of 1200 mark the results
        // truncated, showing 500 of 1200.
        if (pageCount >= criteria.MaxResults)
        {
            TotalMatchingCount = await service.CountMatchingAsync(criteria, token);
            ResultsWereTruncated = loadedFromFilterCount < TotalMatchingCount;
        }
        else
        {
            // Not truncated -- the page holds every match, so no count query is needed.
            TotalMatchingCount = pageCount;
            // A page shorter than MaxResults is taken as complete; e.g. 120 rows under a limit of
            // 500 means 120 matches in total.
            ResultsWereTruncated = false;
        }

        StatusMessage = ResultsWereTruncated
            ? $"{verbPhrase} {TotalMatchingCount:N0} matching businesses in total (showing the first {ResultCount:N0} below). Use Load More to page in the rest."
            : $"{verbPhrase} {ResultCount:N0} businesses.";
    }

    private Task DuplicateAsync()
    {
        return ExecuteBusyAsync("Duplicating Smart List...", async token =>
        {
            if (SelectedSmartList is null)
            {
                await dialogs.ShowWarningAsync("Smart Lists", "Select a Smart List to duplicate.");
                return;
            }

            // The copy is always unpinned and owned by the current user, whatever the source's
            // owner; leaving Id unset makes the save create a new record.
            var duplicate = new SmartList
            {
                Name = BuildDuplicateName(SelectedSmartList.Name),
                Description = SelectedSmartList.Description,
                IsPinned = false,
                CreatedBy = currentUserService.Username
            };

            // The copy takes the source's stored filters, not the editor fields, so unsaved edits
            // are not carried over.
            var criteria = service.DeserializeCriteria(SelectedSmartList.FilterJson);
            var saved = await service.SaveAsync(duplicate, criteria, token);
            await ReloadAndSelectAsync(saved.Id, token);
            StatusMessage = $"Duplicated Smart List as '{saved.Name}'.";
        });
    }

    private Task TogglePinAsync()
    {
        return ExecuteBusyAsync("Updating Smart List...", async token =>
        {
            if (SelectedSmartList is null)
            {
                await dialogs.ShowWarningAsync("Smart Lists", "Select a Smart List first.");
                return;
            }

            // The flag is flipped on the selected instance before saving, and the save is given
            // the list's stored filters, so editor changes to the filters are not saved with the
            // pin.
            SelectedSmartList.IsPinned = !SelectedSmartList.IsPinned;
            var saved = await service.SaveAsync(
                SelectedSmartList,
                service.DeserializeCriteria(SelectedSmartList.FilterJson),
                token);

            // The reload puts the saved pin state into the collection and raises PinButtonText
            // through the selection change.
            await ReloadAndSelectAsync(saved.Id, token);
            StatusMessage = saved.IsPinned ? $"Pinned Smart List: {saved.Name}." : $"Unpinned Smart List: {saved.Name}.";
        });
    }

    private string BuildDuplicateName(string sourceName)
    {
        // Names are tried as "X Copy", then "X Copy 2", "X Copy 3" and onwards. If "Leads Copy"
        // and "Leads Copy 2" exist, the result is "Leads Copy 3".
        var baseName = $"{sourceName} Copy";
        var candidate = baseName;
        int counter = 2;

        // The clash test ignores case and checks only the lists currently loaded in SmartLists.
        while (SmartLists.Any(x => x.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{baseName} {counter}";
            counter++;
        }

        return candidate;
    }

    private void OpenSelectedBusiness()
    {
        // With no row selected the request is not raised; the user only sees a status message.
        if (SelectedBusiness is null)
        {
            StatusMessage = "Select a business first.";
            return;
        }

        OpenBusinessRequested?.Invoke(SelectedBusiness);
    }

    /// <summary>
    /// Runs from the SelectedSmartList setter; it rewrites every editor field from the stored
    /// FilterJson, dropping unsaved edits.
    /// </summary>
    private void LoadEditor(SmartList item)
    {
        Name = item.Name;
        Description = item.Description;
        IsPinned = item.IsPinned;
        ApplyCriteria(service.DeserializeCriteria(item.FilterJson));
        StatusMessage = $"Selected Smart List: {item.Name}.";
    }

    private SmartListCriteria BuildCriteria()
    {
        // Text fields pass through as typed. The three combo-backed fields drop "Any" to an empty
        // string, and requirement choices become true, false or null.
        return new SmartListCriteria
        {
            SearchText = SearchText,
            Province = Province,
            City = City,
            PostalCode = PostalCode,
            Category = Category,
            Industry = Industry,
            Status = ToFilterValue(Status),
            CrmStatus = ToFilterValue(CrmStatus),
            RecordType = ToFilterValue(RecordType),
            Country = Country,
            ContactPerson = ContactPerson,
            MobileNo = MobileNo,
            FaxNo = FaxNo,
            Other1 = Other1,
            Other2 = Other2,
            Other3 = Other3,
            YouTube = YouTube,
            Facebook = Facebook,
            WhatsApp = WhatsApp,
            Instagram = Instagram,
            XTwitter = XTwitter,
            LinkedIn = LinkedIn,
            TikTok = TikTok,
            WeChat = WeChat,
            Threads = Threads,
            HasWebsite = ToNullableRequirement(WebsiteRequirement),
            HasEmail = ToNullableRequirement(EmailRequirement),
            HasPhone = ToNullableRequirement(PhoneRequirement),
            MinimumOpportunityValue = MinimumOpportunityValue,
            CreatedFrom = CreatedFrom,
            CreatedTo = CreatedTo
        };
    }

    private void ApplyCriteria(SmartListCriteria criteria)
    {
        // The inverse of BuildCriteria: blank status values come back as "Any", and null
        // requirements show as "Any".
        SearchText = criteria.SearchText;
        Province = criteria.Province;
        City = criteria.City;
        PostalCode = criteria.PostalCode;
        Category = criteria.Category;
        Industry = criteria.Industry;
        Status = ToDisplayValue(criteria.Status);
        CrmStatus = ToDisplayValue(criteria.CrmStatus);
        RecordType = ToDisplayValue(criteria.RecordType);
        Country = criteria.Country;
        ContactPerson = criteria.ContactPerson;
        MobileNo = criteria.MobileNo;
        FaxNo = criteria.FaxNo;
        Other1 = criteria.Other1;
        Other2 = criteria.Other2;
        Other3 = criteria.Other3;
        YouTube = criteria.YouTube;
        Facebook = criteria.Facebook;
        WhatsApp = criteria.WhatsApp;
        Instagram = criteria.Instagram;
        XTwitter = criteria.XTwitter;
        LinkedIn = criteria.LinkedIn;
        TikTok = criteria.TikTok;
        WeChat = criteria.WeChat;
        Threads = criteria.Threads;
        WebsiteRequirement = FromNullableRequirement(criteria.HasWebsite);
        EmailRequirement = FromNullableRequirement(criteria.HasEmail);
        PhoneRequirement = FromNullableRequirement(criteria.HasPhone);
        MinimumOpportunityValue = criteria.MinimumOpportunityValue;
        CreatedFrom = criteria.CreatedFrom;
        CreatedTo = criteria.CreatedTo;
    }

    private void LoadResults(IEnumerable<Business> results)
    {
        // Replaces rather than appends, and selects the first row, or null when there are no
        // results.
        Results.Clear();
        foreach (var item in results)
        {
            Results.Add(item);
        }

        ResultCount = Results.Count;
        SelectedBusiness = Results.FirstOrDefault();
    }

    /// <summary>Appends a later paged batch, skipping anything already shown.</summary>
    private void AppendResults(IEnumerable<Business> results)
    {
        // Ids already shown are put in a set; HashSet.Add returns false for an Id seen before, so
        // duplicates inside the new batch are skipped too.
        var existingIds = Results.Select(x => x.Id).ToHashSet();
        foreach (var item in results)
        {
            if (existingIds.Add(item.Id))
            {
                Results.Add(item);
            }
        }

        // SelectedBusiness is left as it is here, unlike LoadResults, so appending a page does not
        // move the selection.
        ResultCount = Results.Count;
    }

    private void ResetPagination()
    {
        // Clearing the stored criteria makes LoadMoreAsync return at once until a new preview or
        // run.
        lastResultsCriteria = null;
        loadedFromFilterCount = 0;
        ResultsWereTruncated = false;
        TotalMatchingCount = 0;
    }

    private async Task ReloadAndSelectAsync(int? id, CancellationToken token)
    {
        // The service's list replaces the whole collection, so instances held from before the
        // reload are no longer in SmartLists.
        var items = await service.GetAllAsync(token);
        SmartLists.Clear();
        foreach (var item in items)
        {
            SmartLists.Add(item);
        }

        // Null picks the first list. An Id that is no longer present yields a null selection,
        // which leaves the editor fields unchanged.
        SelectedSmartList = id is null ? SmartLists.FirstOrDefault() : SmartLists.FirstOrDefault(x => x.Id == id.Value);
    }

    private static bool? ToNullableRequirement(string value)
    {
        // "Required" and "Missing" come from RequirementOptions; "Any" and any other string mean
        // no requirement.
        return value switch
        {
            "Required" => true,
            "Missing" => false,
            _ => null
        };
    }

    private static string FromNullableRequirement(bool? value)
    {
        // Null, meaning no requirement, shows as the shared "Any" option.
        return value switch
        {
            true => "Required",
            false => "Missing",
            _ => AnyStatusOption
        };
    }

    /// <summary>
    /// "Any", empty or whitespace becomes an empty filter, and a catalog value passes through
    /// unchanged.
    /// </summary>
    private static string ToFilterValue(string? displayValue)
        => string.IsNullOrWhiteSpace(displayValue) || displayValue == AnyStatusOption ? "" : displayValue;

    /// <summary>
    /// An empty or whitespace filter value shows as "Any", so the combos always have a selectable
    /// option.
    /// </summary>
    private static string ToDisplayValue(string? filterValue)
        => string.IsNullOrWhiteSpace(filterValue) ? AnyStatusOption : filterValue;

    /// <summary>Columns written by both the CSV and the Excel export.</summary>
    private static readonly IReadOnlyList<ExportColumn<Business>> SmartListExportColumns = new List<ExportColumn<Business>>
    {
        new("Name", b => b.BusinessName),
        new("Type", b => b.IsPerson ? "Person" : "Business"),
        new("First Name", b => b.FirstName),
        new("Last Name", b => b.LastName),
        new("City", b => b.City),
        new("Province", b => b.Province),
        new("Category", b => b.Category),
        new("CRM Status", b => b.CrmStatus),
        new("Phone", b => b.Phone),
        new("Email", b => b.Email),
        new("Website", b => b.Website)
    };
}
