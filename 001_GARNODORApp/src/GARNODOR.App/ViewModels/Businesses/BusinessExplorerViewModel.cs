/*
 * Backs the smart business explorer screen. It turns the filter fields into a
 * BusinessSearchCriteria, runs the search in the background and keeps every loaded result in
 * allResults, showing one page of it as BusinessExplorerRowViewModel rows. Row checkboxes report
 * back through a callback that rebuilds SelectedBusinesses, and that list drives exports, bulk
 * status changes, bulk edit, bulk delete and mail requests. After a bulk change the search runs
 * again and the selection is restored by Id. Once preferences are loaded, filter changes start a
 * debounced search, and filters, page size and custom saved views are written back to user
 * preferences; a version counter lets only the newest search publish its results.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using GARNODOR.App.Commands;
using GARNODOR.App.Infrastructure;
using GARNODOR.App.Services;
using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Export;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Settings;
using System.Windows.Input;

namespace GARNODOR.App.ViewModels.Businesses;

public class BusinessExplorerViewModel : AsyncOperationViewModel
{
    /// <summary>
    /// Sentinel shown in the record-type dropdown and stored in preferences; RecordTypeCriteria
    /// turns it into an empty string before it reaches the search.
    /// </summary>
    public const string AllRecordTypes = "All types";

    /// <summary>
    /// Column layout shared by the whole-result export and the selected-row export; each entry
    /// pairs a header with a selector over Business, and list order is column order in the file.
    /// </summary>
    private static readonly IReadOnlyList<ExportColumn<Business>> BusinessExportColumns =
    [
        new("Name", static b => b.BusinessName), new("Type", static b => b.IsPerson ? "Person" : "Business"),
        new("First Name", static b => b.FirstName), new("Last Name", static b => b.LastName),
        new("City", static b => b.City), new("Province", static b => b.Province),
        new("Postal Code", static b => b.PostalCode), new("Phone", static b => b.Phone),
        new("Email", static b => b.Email), new("Website", static b => b.Website),
        new("Category", static b => b.Category), new("Industry", static b => b.Industry),
        new("Status", static b => b.Status), new("CRM Status", static b => b.CrmStatus),
        new("Source", static b => b.Source)
    ];

    // Grouping the data-quality dropdown into Missing / Having sections.
    private sealed class DataQualityGroupDescription : GroupDescription
    {
        /// <summary>
        /// Groups the options by their leading word. Entries starting with "Missing" go under
        /// Missing, and entries starting with "Having" plus "Complete contact" go under Having.
        /// Anything else, such as "All records", goes under Show, and a non-string item is treated
        /// as empty and also lands in Show.
        /// </summary>
        public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture)
        {
            string value = item as string ?? "";
            if (value.StartsWith("Missing", StringComparison.Ordinal)) return "Missing";
            if (value.StartsWith("Having", StringComparison.Ordinal) || value == "Complete contact") return "Having";
            return "Show";
        }
    }

    private readonly IBusinessService businessService;
    private readonly IDataExportService dataExportService;
    private readonly IUserPreferencesService userPreferencesService;
    private readonly IApplicationDialogService dialogService;
    private readonly ICurrentUserService currentUserService;
    private Business? selectedBusiness;
    private BusinessExplorerRowViewModel? selectedRow;
    /// <summary>
    /// True while code sets IsSelected on many rows in a loop; OnRowSelectionChanged then ignores
    /// each row's callback, so SelectedBusinesses is rebuilt once afterwards instead of once per
    /// row.
    /// </summary>
    private bool isSynchronizingSelection;
    private BusinessExplorerSavedFilterViewModel? selectedSavedFilter;
    /// <summary>
    /// Incremented at the start of every search and by ClearFiltersAsync. A search publishes only
    /// if the counter still holds the value it took, so a slower earlier search cannot overwrite a
    /// newer one.
    /// </summary>
    private long searchVersion;
    /// <summary>
    /// Stays false until LoadPreferencesAsync finishes; until then filter changes neither search
    /// nor save, and page-size changes are not saved.
    /// </summary>
    private bool preferencesLoaded;
    /// <summary>
    /// Set while several filters are assigned together (loading preferences, clearing, applying a
    /// saved view), so each setter skips its own debounced search and the caller runs one search at
    /// the end.
    /// </summary>
    private bool suppressAutomaticSearch;
    private bool resultsWereTruncated;
    /// <summary>
    /// Criteria of the last published search; LoadMoreAsync reuses them instead of rebuilding
    /// criteria from the current filter fields.
    /// </summary>
    private BusinessSearchCriteria? lastResultsCriteria;
    /// <summary>
    /// Rows the server has returned so far for lastResultsCriteria, passed as the offset to the
    /// next LoadMoreSmartAsync call; it counts every returned row, including those dropped as
    /// repeated Ids.
    /// </summary>
    private int loadedFromFilterCount;
    private readonly AsyncDebouncer searchDebouncer = new();
    private string searchText = "";
    private string cityFilter = "";
    private string provinceFilter = "";
    private string statusFilter = "";
    private string categoryFilter = "";
    private string sourceFilter = "";
    private string dataQualityFilter = "All records";
    private string duplicateFilter = "No duplicate check";
    private string recordTypeFilter = AllRecordTypes;
    private string statusMessage = "Smart Business Explorer ready.";
    private string totalBusinesses = "0";
    private string resultCount = "0";
    private string resultCities = "0";
    private string contactReadyCount = "0";
    private int currentPage = 1;
    private string jumpToPageInput = "";
    private int pageSize = 10;
    /// <summary>
    /// All loaded results across every page; Businesses only ever holds the slice for CurrentPage.
    /// </summary>
    private List<Business> allResults = new();

    public BusinessExplorerViewModel(
        IBusinessService businessService,
        IDataExportService dataExportService,
        IUserPreferencesService userPreferencesService,
        IApplicationDialogService applicationDialogService,
        ICurrentUserService currentUserService) : base(applicationDialogService)
    {
        this.businessService = businessService;
        this.dataExportService = dataExportService;
        this.userPreferencesService = userPreferencesService;
        this.currentUserService = currentUserService;
        dialogService = applicationDialogService;

        // Commands without a CanExecute predicate check their own preconditions and report through
        // StatusMessage or a dialog. The selection-based predicates are re-evaluated by
        // RaiseSelectionProperties, and the paging ones by RaisePagingProperties.
        SearchCommand = new AsyncRelayCommand(async _ => await SearchAsync());
        RefreshCommand = new AsyncRelayCommand(async _ => await LoadAsync());
        LoadMoreCommand = new AsyncRelayCommand(async _ => await LoadMoreAsync());
        ClearFiltersCommand = new AsyncRelayCommand(async _ => await ClearFiltersAsync());
        NextPageCommand = new RelayCommand(_ => NextPage(), _ => CanGoNext);
        JumpToPageCommand = new RelayCommand(_ => JumpToPage());
        PreviousPageCommand = new RelayCommand(_ => PreviousPage(), _ => CanGoPrevious);
        FirstPageCommand = new RelayCommand(_ => GoToPage(1), _ => CanGoPrevious);
        LastPageCommand = new RelayCommand(_ => GoToPage(TotalPages), _ => CanGoNext);
        ExportCsvCommand = new AsyncRelayCommand(async _ => await ExportAsync(ExportFormat.Csv));
        ExportExcelCommand = new AsyncRelayCommand(async _ => await ExportAsync(ExportFormat.Excel));
        ExportSelectedCsvCommand = new AsyncRelayCommand(async _ => await ExportSelectedAsync(ExportFormat.Csv), _ => SelectedBusinesses.Count > 0);
        ExportSelectedExcelCommand = new AsyncRelayCommand(async _ => await ExportSelectedAsync(ExportFormat.Excel), _ => SelectedBusinesses.Count > 0);
        NewBusinessCommand = new RelayCommand(_ => NewBusinessRequested?.Invoke());
        ToggleSelectAllCommand = new RelayCommand(_ => ToggleSelectAllCurrentPage());
        ApplySavedFilterCommand = new AsyncRelayCommand(async _ => await ApplySavedFilterAsync());
        SaveCurrentFilterCommand = new AsyncRelayCommand(async _ => await SaveCurrentFilterAsync());
        DeleteSavedFilterCommand = new AsyncRelayCommand(async _ => await DeleteSavedFilterAsync());
        OpenBusinessCommand = new RelayCommand(_ => OpenSelectedBusiness());
        SendEmailCommand = new RelayCommand(_ => SendSelectedBusinessEmail());
        BulkBusinessActiveCommand = new AsyncRelayCommand(async _ => await BulkSetBusinessStatusAsync("Active"));
        BulkBusinessInactiveCommand = new AsyncRelayCommand(async _ => await BulkSetBusinessStatusAsync("Inactive"));
        BulkBusinessSuspendedCommand = new AsyncRelayCommand(async _ => await BulkSetBusinessStatusAsync("Suspended"));
        BulkBusinessClosedCommand = new AsyncRelayCommand(async _ => await BulkSetBusinessStatusAsync("Closed"));
        BulkCrmNewCommand = new AsyncRelayCommand(async _ => await BulkSetCrmStatusAsync("New"));
        BulkCrmContactedCommand = new AsyncRelayCommand(async _ => await BulkSetCrmStatusAsync("Contacted"));
        BulkCrmQualifiedCommand = new AsyncRelayCommand(async _ => await BulkSetCrmStatusAsync("Qualified"));
        BulkCrmProposalSentCommand = new AsyncRelayCommand(async _ => await BulkSetCrmStatusAsync("Proposal Sent"));
        BulkCrmCustomerCommand = new AsyncRelayCommand(async _ => await BulkSetCrmStatusAsync("Customer"));
        BulkCrmLostCommand = new AsyncRelayCommand(async _ => await BulkSetCrmStatusAsync("Lost"));
        BulkEditCommand = new AsyncRelayCommand(async _ => await OpenBulkEditAsync(), _ => SelectedBusinesses.Count > 0);
        BulkDeleteCommand = new AsyncRelayCommand(async _ => await BulkDeleteAsync());
        BulkEmailCommand = new RelayCommand(_ => BulkEmailRequested?.Invoke(SelectedBusinesses.ToList()),
            _ => SelectedBusinesses.Count > 0);
        BulkDirectMailCommand = new RelayCommand(
            _ => BulkDirectMailRequested?.Invoke(SelectedBusinesses.ToList()),
            _ => SelectedBusinesses.Count > 0);
        // LoadPreferencesAsync accepts a stored page size only if it appears in this list and
        // falls back to 10 otherwise.
        PageSizeOptions = [10, 25, 50, 100, 250];
        RecordTypeOptions = [AllRecordTypes, "Business", "Person"];
        // The chosen text goes unchanged into BusinessSearchCriteria.DataQuality, and
        // DataQualityGroupDescription groups by the leading word, so the wording here matters to
        // both.
        DataQualityOptions =
        [
            "All records", "Complete contact", "Having email", "Having phone", "Having website",
            "Having city", "Having province", "Having country", "Missing any contact", "Missing email",
            "Missing phone", "Missing website", "Missing city", "Missing province", "Missing country"
        ];
        // A grouped view over the same list, so the dropdown shows Missing / Having / Show headers
        // without a second copy of the options.
        DataQualityView = new ListCollectionView(DataQualityOptions);
        DataQualityView.GroupDescriptions.Add(new DataQualityGroupDescription());
        DuplicateOptions = new ObservableCollection<string>(DuplicateKeys.Options);
        // Built-in views are added here, before LoadPreferencesAsync appends the user's saved
        // views, so they come first in the list.
        AddBuiltInViews();
    }

    /// <summary>
    /// Requests for the hosting view to act on; each is raised with ?.Invoke, so with no subscriber
    /// the action does nothing.
    /// </summary>
    public event Action<Business>? OpenBusinessRequested;
    public event Action? NewBusinessRequested;
    /// <summary>
    /// Carries only the number of editable businesses; ApplyBulkEditAsync later recomputes the
    /// editable set from the current selection.
    /// </summary>
    public event Action<int>? BulkEditRequested;
    public event Action<List<Business>>? BulkEmailRequested;
    public event Action<List<Business>>? BulkDirectMailRequested;
    public event Action<Business>? SendEmailRequested;
    public ObservableCollection<BusinessExplorerRowViewModel> Businesses { get; } = new();
    /// <summary>
    /// Checked businesses on the current page, rebuilt from the rows' IsSelected flags with one
    /// entry per Id; it is emptied whenever the page is rebuilt.
    /// </summary>
    public ObservableCollection<Business> SelectedBusinesses { get; } = new();
    public ObservableCollection<BusinessExplorerSavedFilterViewModel> SavedFilters { get; } = new();
    public ObservableCollection<int> PageSizeOptions { get; }
    public ObservableCollection<string> DataQualityOptions { get; }
    public ICollectionView DataQualityView { get; }
    public ObservableCollection<string> DuplicateOptions { get; }
    public ObservableCollection<string> RecordTypeOptions { get; }
    public ICommand SearchCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand LoadMoreCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand JumpToPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand FirstPageCommand { get; }
    public ICommand LastPageCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand ExportSelectedCsvCommand { get; }
    public ICommand ExportSelectedExcelCommand { get; }
    public ICommand NewBusinessCommand { get; }
    public ICommand ToggleSelectAllCommand { get; }
    public ICommand ApplySavedFilterCommand { get; }
    public ICommand SaveCurrentFilterCommand { get; }
    public ICommand DeleteSavedFilterCommand { get; }
    public ICommand OpenBusinessCommand { get; }
    public ICommand SendEmailCommand { get; }
    public bool IsAdmin => currentUserService.IsAdmin;
    public ICommand BulkBusinessActiveCommand { get; }
    public ICommand BulkBusinessInactiveCommand { get; }
    public ICommand BulkBusinessSuspendedCommand { get; }
    public ICommand BulkBusinessClosedCommand { get; }
    public ICommand BulkCrmNewCommand { get; }
    public ICommand BulkCrmContactedCommand { get; }
    public ICommand BulkCrmQualifiedCommand { get; }
    public ICommand BulkCrmProposalSentCommand { get; }
    public ICommand BulkCrmCustomerCommand { get; }
    public ICommand BulkCrmLostCommand { get; }
    public ICommand BulkEditCommand { get; }
    public ICommand BulkDeleteCommand { get; }
    public ICommand BulkEmailCommand { get; }
    public ICommand BulkDirectMailCommand { get; }

    /// <summary>
    /// Every filter setter goes through SetFilter, which turns null into an empty string and
    /// schedules a debounced search once preferences are loaded and no batch assignment is running.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set => SetFilter(ref searchText, value);
    }

    public string CityFilter
    {
        get => cityFilter;
        set => SetFilter(ref cityFilter, value);
    }

    public string ProvinceFilter
    {
        get => provinceFilter;
        set => SetFilter(ref provinceFilter, value);
    }

    public string StatusFilter
    {
        get => statusFilter;
        set => SetFilter(ref statusFilter, value);
    }

    public string RecordTypeFilter
    {
        get => recordTypeFilter;
        // A blank choice is stored as the All types sentinel, so HasActiveFilters and
        // RecordTypeCriteria see a single value for "no filter".
        set => SetFilter(ref recordTypeFilter, string.IsNullOrWhiteSpace(value) ? AllRecordTypes : value);
    }

    private string RecordTypeCriteria => RecordTypeFilter == AllRecordTypes ? "" : RecordTypeFilter;

    public string CategoryFilter
    {
        get => categoryFilter;
        set => SetFilter(ref categoryFilter, value);
    }

    public string SourceFilter
    {
        get => sourceFilter;
        set => SetFilter(ref sourceFilter, value);
    }

    public string DataQualityFilter
    {
        get => dataQualityFilter;
        set => SetFilter(ref dataQualityFilter, value);
    }

    public string DuplicateFilter
    {
        get => duplicateFilter;
        // Any value not in DuplicateKeys.Options, including a blank or outdated stored preference,
        // falls back to "No duplicate check".
        set => SetFilter(ref duplicateFilter,
            DuplicateKeys.Options.Contains(value) ? value : "No duplicate check");
    }

    public string StatusMessage { get => statusMessage; set => SetProperty(ref statusMessage, value); }
    public string TotalBusinesses { get => totalBusinesses; set => SetProperty(ref totalBusinesses, value); }
    public string ResultCount { get => resultCount; set => SetProperty(ref resultCount, value); }
    public string ResultCities { get => resultCities; set => SetProperty(ref resultCities, value); }
    public string ContactReadyCount { get => contactReadyCount; set => SetProperty(ref contactReadyCount, value); }

    /// <summary>
    /// Private setters: only SearchAsync and LoadMoreAsync update these two, by comparing loaded
    /// row counts with the server's total match count.
    /// </summary>
    public bool ResultsWereTruncated
    {
        get => resultsWereTruncated;
        private set => SetProperty(ref resultsWereTruncated, value);
    }

    private int totalMatchingCount;

    public int TotalMatchingCount
    {
        get => totalMatchingCount;
        private set => SetProperty(ref totalMatchingCount, value);
    }

    public Business? SelectedBusiness
    {
        get => selectedBusiness;
        set
        {
            // The five preview texts are computed from SelectedBusiness, so each one is
            // re-announced when it changes.
            if (SetProperty(ref selectedBusiness, value))
            {
                OnPropertyChanged(nameof(PreviewTitle));
                OnPropertyChanged(nameof(PreviewAddress));
                OnPropertyChanged(nameof(PreviewContact));
                OnPropertyChanged(nameof(PreviewClassification));
                OnPropertyChanged(nameof(PreviewStatus));
            }
        }
    }

    public BusinessExplorerRowViewModel? SelectedRow
    {
        get => selectedRow;
        set
        {
            // Keeps SelectedBusiness in step with the grid's current row; a null row clears the
            // preview.
            if (SetProperty(ref selectedRow, value))
                SelectedBusiness = value?.Business;
        }
    }

    public string PreviewTitle => SelectedBusiness?.BusinessName ?? "Select a business";
    /// <summary>
    /// Joins only the non-blank address parts; for example, a blank Address with City "Ottawa" and
    /// Province "ON" gives "Ottawa, ON".
    /// </summary>
    public string PreviewAddress => SelectedBusiness is null ? "A quick profile preview will appear here." : string.Join(", ", new[] { SelectedBusiness.Address, SelectedBusiness.City, SelectedBusiness.Province, SelectedBusiness.PostalCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string PreviewContact => SelectedBusiness is null ? "" : $"Phone: {DisplayOrDash(SelectedBusiness.Phone)}\nEmail: {DisplayOrDash(SelectedBusiness.Email)}\nWebsite: {DisplayOrDash(SelectedBusiness.Website)}";
    public string PreviewClassification => SelectedBusiness is null ? "" : $"Category: {DisplayOrDash(SelectedBusiness.Category)}\nIndustry: {DisplayOrDash(SelectedBusiness.Industry)}\nSource: {DisplayOrDash(SelectedBusiness.Source)}";
    public string PreviewStatus => SelectedBusiness is null ? "" : $"CRM: {DisplayOrDash(SelectedBusiness.CrmStatus)} · Status: {DisplayOrDash(SelectedBusiness.Status)}";
    public BusinessExplorerSavedFilterViewModel? SelectedSavedFilter { get => selectedSavedFilter; set => SetProperty(ref selectedSavedFilter, value); }

    /// <summary>
    /// For example, a count of 0 gives the empty message, 1 names the business, and 1234 gives
    /// "1,234 businesses selected" with N0 grouping.
    /// </summary>
    public string SelectedBusinessDisplay => SelectedBusinesses.Count switch
    {
        0 => "No businesses selected",
        1 => $"1 business selected: {SelectedBusinesses[0].BusinessName}",
        _ => $"{SelectedBusinesses.Count:N0} businesses selected"
    };

    public int SelectedBusinessCount => SelectedBusinesses.Count;
    /// <summary>
    /// False on an empty page, so the toggle button then offers Select All.
    /// </summary>
    public bool AreAllCurrentPageSelected => Businesses.Count > 0 && Businesses.All(row => row.IsSelected);
    public string SelectAllButtonText => AreAllCurrentPageSelected ? "Clear All on Page" : "Select All on Page";

    /// <summary>
    /// Setting CurrentPage only refreshes the paging labels and commands; callers run ApplyPaging
    /// themselves to rebuild the visible rows.
    /// </summary>
    public int CurrentPage { get => currentPage; set { if (SetProperty(ref currentPage, value)) RaisePagingProperties(); } }
    public int PageSize
    {
        get => pageSize;
        set
        {
            // A new page size restarts at page 1 and rebuilds the rows. It is saved only once
            // preferences are loaded, so the value applied during LoadPreferencesAsync is not
            // written straight back.
            if (SetProperty(ref pageSize, value))
            {
                CurrentPage = 1;
                ApplyPaging();
                if (preferencesLoaded)
                    _ = SaveExplorerPreferencesAsync();
            }
        }
    }
    /// <summary>
    /// Ceiling division with a floor of one page: 23 results at 10 per page gives 3 pages, and an
    /// empty list still reports 1, so the label reads "Page 1 of 1".
    /// </summary>
    public int TotalPages => allResults.Count == 0 ? 1 : (int)Math.Ceiling(allResults.Count / (double)PageSize);
    public bool CanGoPrevious => CurrentPage > 1;
    public bool CanGoNext => CurrentPage < TotalPages;
    public string PageDisplay => $"Page {CurrentPage:N0} of {TotalPages:N0}";
    /// <summary>
    /// The 1-based range of the current page, capped at the result count; page 3 of 23 results at
    /// 10 per page shows "21–23 of 23".
    /// </summary>
    public string ShowingDisplay => allResults.Count == 0 ? "Nothing to show" : $"Showing {(CurrentPage - 1) * PageSize + 1:N0}–{Math.Min(CurrentPage * PageSize, allResults.Count):N0} of {allResults.Count:N0}";

    public string JumpToPageInput
    {
        get => jumpToPageInput;
        set => SetProperty(ref jumpToPageInput, value);
    }

    /// <summary>
    /// SetProperty returns false when the value is unchanged, so retyping the same text does not
    /// start a search.
    /// </summary>
    private void SetFilter(ref string field, string? value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value ?? "", propertyName)) return;
        if (preferencesLoaded && !suppressAutomaticSearch)
            _ = SearchDebouncedAsync();
    }

    /// <summary>
    /// Preferences are loaded at most once per instance; later calls, such as the Refresh command,
    /// go straight to a search.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!preferencesLoaded)
            await LoadPreferencesAsync();

        await SearchAsync();
    }

    private async Task LoadPreferencesAsync()
    {
        // Assigning the stored filters below runs the filter setters. This flag, together with
        // preferencesLoaded still being false, keeps them from starting searches or saves in the
        // middle of loading.
        suppressAutomaticSearch = true;
        try
        {
            var preferences = await userPreferencesService.LoadAsync();
            // The PageSize setter resets to page 1 and re-pages whatever results are currently
            // loaded.
            PageSize = PageSizeOptions.Contains(preferences.BusinessExplorerPageSize) ? preferences.BusinessExplorerPageSize : 10;
            SearchText = preferences.BusinessSearchText;
            CityFilter = preferences.BusinessCityFilter;
            ProvinceFilter = preferences.BusinessProvinceFilter;
            StatusFilter = preferences.BusinessStatusFilter;
            CategoryFilter = preferences.BusinessCategoryFilter;
            SourceFilter = preferences.BusinessSourceFilter;
            RecordTypeFilter = RecordTypeOptions.Contains(preferences.BusinessRecordTypeFilter) ? preferences.BusinessRecordTypeFilter : AllRecordTypes;
            DataQualityFilter = string.IsNullOrWhiteSpace(preferences.BusinessDataQualityFilter) ? "All records" : preferences.BusinessDataQualityFilter;
            DuplicateFilter = preferences.BusinessDuplicateFilter;
            // Saved custom views are appended after the built-ins, and entries with a blank name
            // are skipped.
            foreach (var preference in preferences.BusinessExplorerSavedViews)
            {
                if (string.IsNullOrWhiteSpace(preference.Name)) continue;
                SavedFilters.Add(ToViewModel(preference));
            }
            // Set only after every field is applied. If loading throws, it stays false and the
            // next LoadAsync tries again, while the finally block still re-enables automatic
            // search.
            preferencesLoaded = true;
        }
        finally
        {
            suppressAutomaticSearch = false;
        }
    }

    private async Task SearchAsync()
    {
        // Taking the version before any await ties this run to the counter value at the moment it
        // started.
        var version = Interlocked.Increment(ref searchVersion);
        await ExecuteBusyAsync("Searching businesses...", async cancellationToken =>
        {
            // The result limit is re-read from preferences on every search and falls back to 1000
            // when the stored value is zero or negative.
            var preferences = await userPreferencesService.LoadAsync(); var limit = preferences.MaxSearchResults > 0 ? preferences.MaxSearchResults : 1000;
            var criteria = new BusinessSearchCriteria { SearchText = SearchText, City = CityFilter, Province = ProvinceFilter, Status = StatusFilter, Category = CategoryFilter, Source = SourceFilter, RecordType = RecordTypeCriteria, DataQuality = DataQualityFilter, Duplicates = DuplicateFilter, MaxResults = limit };
            // Both queries run one after the other on a thread-pool thread. CountAsync takes no
            // criteria, so its number becomes TotalBusinesses whatever the filters are.
            var (results, totalCount) = await Task.Run(async () =>
            {
                // Asks for the same amount the Maximum Results setting allows.
                var searchResults = await businessService.SearchSmartAsync(criteria);
                var everything = await businessService.CountAsync();
                return (searchResults, everything);
            });
            cancellationToken.ThrowIfCancellationRequested();
            // A newer search or a filter clear has moved the version on since this run started, so
            // these results are dropped without any message.
            if (version != Volatile.Read(ref searchVersion)) return;
            allResults = results;
            TotalBusinesses = totalCount.ToString("N0");
            UpdateResultAnalytics();
            // New results always open on page 1, and ApplyPaging also clears the row selection.
            CurrentPage = 1;
            ApplyPaging();
            lastResultsCriteria = criteria;
            loadedFromFilterCount = results.Count;
            // Only a full batch can hide further matches, so the extra count query runs only then.
            // For example, with a limit of 1000, 1000 rows returned and 2400 matching, the results
            // are truncated; if 640 rows come back, TotalMatchingCount is simply 640.
            if (results.Count >= criteria.MaxResults)
            {
                var matching = await businessService.CountForSmartSearchAsync(criteria);
                TotalMatchingCount = matching;
                ResultsWereTruncated = loadedFromFilterCount < TotalMatchingCount;
            }
            else
            {
                TotalMatchingCount = results.Count;
                ResultsWereTruncated = false;
            }
            // Duplicate mode takes precedence. Otherwise the message depends on whether any filter
            // is active and whether matches remain for Load More, and it replaces the paging
            // message ApplyPaging just set.
            StatusMessage = DuplicateKeys.IsActive(criteria.Duplicates)
                ? DuplicateSummary(criteria.Duplicates)
                : HasActiveFilters()
                    ? ResultsWereTruncated
                        ? $"Found {TotalMatchingCount:N0} matching businesses in total (showing the first {allResults.Count:N0} below). Use Load More to page in the rest."
                        : $"Found {allResults.Count:N0} matching businesses."
                    : ResultsWereTruncated
                        ? $"{TotalMatchingCount:N0} businesses in total (showing the first {allResults.Count:N0} below). Use Load More to page in the rest."
                        : $"Loaded {allResults.Count:N0} businesses.";
            // Every published search saves the current filters and page size.
            await SaveExplorerPreferencesAsync();
        });
    }

    private Task LoadMoreAsync()
    {
        // Does nothing unless a previous search left matches unloaded.
        if (lastResultsCriteria is null || !ResultsWereTruncated) return Task.CompletedTask;
        return ExecuteBusyAsync("Loading more matches...", async token =>
        {
            var criteria = lastResultsCriteria;
            // The server is asked to continue after the rows already received, and rows whose Id
            // is already in allResults are not added again.
            var more = await businessService.LoadMoreSmartAsync(criteria, loadedFromFilterCount);
            var seen = allResults.Select(x => x.Id).ToHashSet();
            foreach (var business in more)
            {
                if (seen.Add(business.Id))
                    allResults.Add(business);
            }
            // The offset advances by everything returned, including skipped repeats, because the
            // same value is sent as the next offset. For example, with 1000 of 2400 loaded and
            // 1000 more returned, the offset becomes 2000 and Load More stays available.
            loadedFromFilterCount += more.Count;
            UpdateResultAnalytics();
            // The new rows join allResults without rebuilding the visible page. Only the page
            // count and labels refresh, so the extra rows appear when the user pages forward.
            RaisePagingProperties();
            ResultsWereTruncated = loadedFromFilterCount < TotalMatchingCount;
            StatusMessage = ResultsWereTruncated
                ? $"Loaded {loadedFromFilterCount:N0} of {TotalMatchingCount:N0} matching business(es) so far -- use Load More to continue."
                : $"Loaded all {loadedFromFilterCount:N0} matching business(es).";
        });
    }

    private string DuplicateSummary(string option)
    {
        var fieldName = DuplicateKeys.Describe(option);
        if (allResults.Count == 0)
            return $"No duplicates found: no two records share the same {fieldName}.";
        // Each distinct non-null key among the loaded rows, compared ordinally, counts as one set;
        // keys A, A, B, B, B and one null make 2 sets. The record count shown is
        // TotalMatchingCount, which can exceed the loaded rows when results are truncated.
        var sets = allResults.Select(x => DuplicateKeys.KeyFor(option, x)).Where(x => x is not null).Distinct(StringComparer.Ordinal).Count();
        var truncated = ResultsWereTruncated ? $" Showing the first {allResults.Count:N0} of {TotalMatchingCount:N0}; use Load More for the rest." : "";
        return $"{TotalMatchingCount:N0} records in {sets:N0} set(s) share the same {fieldName}; each set is listed together. Open them to compare, then edit or delete the extra ones.{truncated}";
    }

    private void UpdateResultAnalytics()
    {
        ResultCount = allResults.Count.ToString("N0");
        // Cities are trimmed and compared case-insensitively, so "Ottawa" and " ottawa" count
        // once, and blank cities are ignored.
        ResultCities = allResults.Where(x => !string.IsNullOrWhiteSpace(x.City)).Select(x => x.City.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0");
        // A record counts as contact-ready only when its email, phone and website are all
        // non-blank.
        ContactReadyCount = allResults.Count(x => !string.IsNullOrWhiteSpace(x.Email) && !string.IsNullOrWhiteSpace(x.Phone) && !string.IsNullOrWhiteSpace(x.Website)).ToString("N0");
    }

    /// <summary>
    /// Text filters count as active when non-blank, and dropdowns when they differ from their
    /// default option.
    /// </summary>
    private bool HasActiveFilters() => !string.IsNullOrWhiteSpace(SearchText) || !string.IsNullOrWhiteSpace(CityFilter) || !string.IsNullOrWhiteSpace(ProvinceFilter) || !string.IsNullOrWhiteSpace(StatusFilter) || !string.IsNullOrWhiteSpace(CategoryFilter) || !string.IsNullOrWhiteSpace(SourceFilter) || RecordTypeFilter != AllRecordTypes || DataQualityFilter != "All records" || DuplicateKeys.IsActive(DuplicateFilter);

    private async Task ClearFiltersAsync()
    {
        // Stops any pending debounced search, moves the version on so an in-flight search cannot
        // publish, and cancels the running busy operation, all before the fields are reset.
        searchDebouncer.Cancel();
        Interlocked.Increment(ref searchVersion);
        CancelCurrentOperation();
        suppressAutomaticSearch = true;
        try
        {
            SearchText = "";
            CityFilter = "";
            ProvinceFilter = "";
            StatusFilter = "";
            CategoryFilter = "";
            SourceFilter = "";
            RecordTypeFilter = AllRecordTypes;
            DataQualityFilter = "All records";
            DuplicateFilter = "No duplicate check";
            SelectedSavedFilter = null;
        }
        finally
        {
            suppressAutomaticSearch = false;
        }
        await SearchAsync();
        // Set after the search so that this message replaces the search's own summary.
        StatusMessage = "Smart filters cleared.";
    }

    private async Task ApplySavedFilterAsync()
    {
        if (SelectedSavedFilter is null)
        {
            StatusMessage = "Select a saved view first.";
            return;
        }

        // All nine fields are assigned together and searched once. The RecordTypeFilter and
        // DuplicateFilter setters turn a blank or unknown stored value into their defaults.
        suppressAutomaticSearch = true;
        try
        {
            SearchText = SelectedSavedFilter.SearchText;
            CityFilter = SelectedSavedFilter.City;
            ProvinceFilter = SelectedSavedFilter.Province;
            StatusFilter = SelectedSavedFilter.Status;
            CategoryFilter = SelectedSavedFilter.Category;
            SourceFilter = SelectedSavedFilter.Source;
            RecordTypeFilter = SelectedSavedFilter.RecordType;
            DataQualityFilter = SelectedSavedFilter.DataQuality;
            DuplicateFilter = SelectedSavedFilter.Duplicates;
        }
        finally
        {
            suppressAutomaticSearch = false;
        }
        await SearchAsync();
        StatusMessage = $"Applied saved view: {SelectedSavedFilter.Name}.";
    }

    private async Task SaveCurrentFilterAsync()
    {
        // The name comes from the trimmed search text, or is "Smart View N" with N one more than
        // the number of custom views; two custom views give "Smart View 3".
        var baseName = string.IsNullOrWhiteSpace(SearchText) ? $"Smart View {SavedFilters.Count(x => !x.IsBuiltIn) + 1}" : SearchText.Trim();
        var name = MakeUniqueViewName(baseName);
        var savedView = new BusinessExplorerSavedFilterViewModel
        {
            Name = name,
            SearchText = SearchText,
            City = CityFilter,
            Province = ProvinceFilter,
            Status = StatusFilter,
            Category = CategoryFilter,
            Source = SourceFilter,
            RecordType = RecordTypeFilter,
            DataQuality = DataQualityFilter,
            Duplicates = DuplicateFilter
        };
        SavedFilters.Add(savedView);
        SelectedSavedFilter = savedView;
        // Saving writes only custom views, so the new view survives a restart, while the
        // constructor recreates the built-ins.
        await SaveExplorerPreferencesAsync();
        StatusMessage = $"Saved view: {name}.";
    }

    private async Task DeleteSavedFilterAsync()
    {
        if (SelectedSavedFilter is null)
        {
            StatusMessage = "Select a saved view first.";
            return;
        }
        // Built-in views are not part of the saved list, which SaveExplorerPreferencesAsync builds
        // from custom views only, and they cannot be removed here.
        if (SelectedSavedFilter.IsBuiltIn)
        {
            StatusMessage = "Built-in views cannot be deleted.";
            return;
        }
        var name = SelectedSavedFilter.Name;
        SavedFilters.Remove(SelectedSavedFilter);
        SelectedSavedFilter = null;
        await SaveExplorerPreferencesAsync();
        StatusMessage = $"Deleted saved view: {name}.";
    }

    private string MakeUniqueViewName(string baseName)
    {
        var candidate = baseName;
        var index = 2;
        // The comparison ignores case and includes built-in names. With "Toronto" and "Toronto
        // (2)" already present, the base name "toronto" becomes "toronto (3)".
        while (SavedFilters.Any(x => x.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{baseName} ({index++})";
        return candidate;
    }

    /// <summary>
    /// Built-in views set only the fields they filter on; every other property keeps the class
    /// default, which matches the cleared filter state.
    /// </summary>
    private void AddBuiltInViews()
    {
        SavedFilters.Add(new BusinessExplorerSavedFilterViewModel { Name = "All Records", DataQuality = "All records", IsBuiltIn = true });
        SavedFilters.Add(new BusinessExplorerSavedFilterViewModel { Name = "Businesses Only", RecordType = "Business", DataQuality = "All records", IsBuiltIn = true });
        SavedFilters.Add(new BusinessExplorerSavedFilterViewModel { Name = "People Only", RecordType = "Person", DataQuality = "All records", IsBuiltIn = true });
        SavedFilters.Add(new BusinessExplorerSavedFilterViewModel { Name = "Ontario Businesses", Province = "ON", DataQuality = "All records", IsBuiltIn = true });
        SavedFilters.Add(new BusinessExplorerSavedFilterViewModel { Name = "New CRM Leads", Status = "New", DataQuality = "All records", IsBuiltIn = true });
        SavedFilters.Add(new BusinessExplorerSavedFilterViewModel { Name = "Missing Email", DataQuality = "Missing email", IsBuiltIn = true });
        SavedFilters.Add(new BusinessExplorerSavedFilterViewModel { Name = "Contact Ready", DataQuality = "Complete contact", IsBuiltIn = true });
    }

    /// <summary>
    /// The checks keep CurrentPage within 1..TotalPages even if these run while the matching button
    /// would be disabled.
    /// </summary>
    private void NextPage() { if (!CanGoNext) return; CurrentPage++; ApplyPaging(); }
    private void PreviousPage() { if (!CanGoPrevious) return; CurrentPage--; ApplyPaging(); }

    private void JumpToPage()
    {
        if (!int.TryParse(JumpToPageInput, out var requested))
        {
            StatusMessage = "Enter a valid page number.";
            return;
        }

        // Clamped to 1..TotalPages: with 3 pages, 7 becomes 3, and 0 or -5 becomes 1; the message
        // then tells the user about the correction.
        var corrected = Math.Max(1, Math.Min(requested, TotalPages));
        CurrentPage = corrected;
        ApplyPaging();
        JumpToPageInput = "";
        StatusMessage = requested != corrected
            ? $"Page {requested} is out of range -- showing page {corrected} instead."
            : $"Showing page {corrected}.";
    }

    /// <summary>
    /// Used by the First and Last commands; TotalPages is read when the command runs, so Last
    /// follows pages added by Load More.
    /// </summary>
    private void GoToPage(int page) { CurrentPage = Math.Max(1, Math.Min(page, TotalPages)); ApplyPaging(); }

    private void ApplyPaging()
    {
        // Selection belongs to the visible page, so it is cleared before the rows are replaced.
        // updateStatus is false because this method sets its own message.
        ClearSelection(updateStatus: false);
        Businesses.Clear();
        // New row wrappers are created each time and wired to OnRowSelectionChanged; page 3 at
        // size 10 skips 20 results and takes up to 10.
        foreach (var business in allResults.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
            Businesses.Add(new BusinessExplorerRowViewModel(business, OnRowSelectionChanged));
        RaisePagingProperties();
        StatusMessage = $"Showing {Businesses.Count:N0} of {allResults.Count:N0} results.";
    }

    /// <summary>
    /// Refreshes every paging label that is derived from other values, and the enabled state of the
    /// four navigation commands.
    /// </summary>
    private void RaisePagingProperties() { OnPropertyChanged(nameof(TotalPages)); OnPropertyChanged(nameof(PageDisplay)); OnPropertyChanged(nameof(ShowingDisplay)); OnPropertyChanged(nameof(CanGoPrevious)); OnPropertyChanged(nameof(CanGoNext)); (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged(); (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged(); (FirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged(); (LastPageCommand as RelayCommand)?.RaiseCanExecuteChanged(); }

    private void OnRowSelectionChanged(BusinessExplorerRowViewModel changedRow)
    {
        if (isSynchronizingSelection) return;
        RebuildSelectedBusinesses();
    }

    private void RebuildSelectedBusinesses()
    {
        SelectedBusinesses.Clear();
        // Reads only the rows on the current page, so the selection cannot span pages; when an Id
        // appears twice, only its first row is kept.
        foreach (var business in Businesses.Where(row => row.IsSelected).Select(row => row.Business).GroupBy(business => business.Id).Select(group => group.First()))
            SelectedBusinesses.Add(business);

        RaiseSelectionProperties();
        StatusMessage = SelectedBusinesses.Count == 0 ? "No businesses selected." : $"{SelectedBusinesses.Count:N0} businesses selected.";
    }

    private void ToggleSelectAllCurrentPage()
    {
        if (Businesses.Count == 0) { StatusMessage = "There are no businesses on this page."; return; }
        // If every row is already checked the toggle clears them all; otherwise, including on a
        // partly checked page, it checks them all.
        var shouldSelect = !AreAllCurrentPageSelected;
        isSynchronizingSelection = true;
        try { foreach (var row in Businesses) row.IsSelected = shouldSelect; }
        finally { isSynchronizingSelection = false; }
        RebuildSelectedBusinesses();
    }

    public void ClearSelection() => ClearSelection(updateStatus: true);

    // Called before opening the right-click menu. If the clicked row is not
    // already part of the multi-selection, select only that row. This makes
    // single-row actions obvious and keeps bulk actions tied to the displayed
    // checked rows.
    public void SelectRowForContextMenu(BusinessExplorerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.IsSelected)
        {
            isSynchronizingSelection = true;
            try { foreach (var item in Businesses) item.IsSelected = item == row; }
            finally { isSynchronizingSelection = false; }
            RebuildSelectedBusinesses();
        }
        // SelectedBusiness is set directly as well, because SelectedRow's setter does nothing when
        // the same row is already current.
        SelectedRow = row;
        SelectedBusiness = row.Business;
    }

    private void ClearSelection(bool updateStatus)
    {
        isSynchronizingSelection = true;
        try
        {
            // The flag keeps each row from triggering a rebuild; SelectedBusinesses is cleared
            // directly instead.
            foreach (var row in Businesses) row.IsSelected = false;
            SelectedBusinesses.Clear();
            SelectedRow = null;
            SelectedBusiness = null;
        }
        finally { isSynchronizingSelection = false; }
        RaiseSelectionProperties();
        if (updateStatus) StatusMessage = "Selection cleared.";
    }

    private void RaiseSelectionProperties()
    {
        OnPropertyChanged(nameof(SelectedBusinessDisplay));
        OnPropertyChanged(nameof(SelectedBusinessCount));
        OnPropertyChanged(nameof(AreAllCurrentPageSelected));
        OnPropertyChanged(nameof(SelectAllButtonText));
        (ExportSelectedCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ExportSelectedExcelCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (BulkEditCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (BulkEmailCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BulkDirectMailCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Exports every loaded result across all pages, not just the visible page or the selection;
    /// matches that Load More has not fetched yet are not included.
    /// </summary>
    private async Task ExportAsync(ExportFormat format)
    {
        if (allResults.Count == 0)
        {
            StatusMessage = "Nothing to export.";
            return;
        }

        await ExecuteBusyAsync("Exporting results...", async _ =>
        {
            var path = await ExportBusinessesAsync(allResults, "smart-business-explorer", format);
            StatusMessage = $"Exported {allResults.Count:N0} filtered businesses to {path}.";
            await dialogService.ShowInformationAsync("Export Complete", $"Exported {allResults.Count:N0} filtered business(es).\n\nSaved to:\n{path}");
        });
    }

    private async Task ExportSelectedAsync(ExportFormat format)
    {
        // Reduced to one entry per Id before export, so a business that appears twice is written
        // once.
        var selected = SelectedBusinesses.GroupBy(x => x.Id).Select(x => x.First()).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select one or more businesses first.";
            return;
        }

        await ExecuteBusyAsync("Exporting selected businesses...", async _ =>
        {
            var path = await ExportBusinessesAsync(selected, "selected-businesses", format);
            StatusMessage = $"Exported {selected.Count:N0} selected businesses to {path}.";
            await dialogService.ShowInformationAsync("Export Complete", $"Exported {selected.Count:N0} selected business(es).\n\nSaved to:\n{path}");
        });
    }

    private async Task<string> ExportBusinessesAsync(IReadOnlyList<Business> businesses, string fileNamePrefix, ExportFormat format)
    {
        var folder = await dataExportService.ResolveExportFolderAsync();
        var extension = format == ExportFormat.Csv ? "csv" : "xlsx";
        // The file name is the cleaned prefix, a local timestamp to the second and the extension
        // for the chosen format.
        var filePath = Path.Combine(folder, $"{MakeSafeFileName(fileNamePrefix)}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}");
        if (format == ExportFormat.Csv)
            await dataExportService.ExportToCsvAsync(businesses, BusinessExportColumns, filePath);
        else
            await dataExportService.ExportToExcelAsync(businesses, BusinessExportColumns, filePath, "Businesses");
        return filePath;
    }

    private static string MakeSafeFileName(string value)
    {
        // A blank prefix falls back to "businesses", each invalid file-name character becomes a
        // hyphen, and surrounding whitespace is then trimmed.
        if (string.IsNullOrWhiteSpace(value))
            value = "businesses";

        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
            value = value.Replace(invalidCharacter, '-');

        return value.Trim();
    }

    private void OpenSelectedBusiness()
    {
        if (SelectedBusiness is null)
        {
            StatusMessage = "Select a business first.";
            return;
        }

        OpenBusinessRequested?.Invoke(SelectedBusiness);
    }

    private void SendSelectedBusinessEmail()
    {
        if (SelectedBusiness is null)
        {
            StatusMessage = "Select a business first.";
            return;
        }

        SendEmailRequested?.Invoke(SelectedBusiness);
    }

    public async Task ApplyBulkEditAsync(BusinessBulkEditRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The Ids are captured before the search below, because SearchAsync replaces the rows and
        // ApplyPaging clears the selection.
        var selected = SelectedBusinesses.GroupBy(x => x.Id).Select(x => x.First()).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select one or more businesses first.";
            return;
        }
        if (!request.HasChanges)
        {
            StatusMessage = "No bulk-edit fields were selected.";
            return;
        }

        var selectedIds = selected.Select(x => x.Id).ToHashSet();
        // Records the current user may not modify are dropped. When none remain,
        // EditableOrWarnAsync has already shown its warning and nothing is changed.
        var editable = await EditableOrWarnAsync(selected);
        var skipped = selected.Count - editable.Count;
        if (editable.Count == 0)
            return;

        // Each record is edited in place and saved one at a time; cancelling stops the loop, and
        // records already passed to UpdateAsync keep their changes.
        await ExecuteBusyAsync($"Applying {request.EnabledFieldCount:N0} field changes to {editable.Count:N0} businesses...", async cancellationToken =>
        {
            foreach (var business in editable)
            {
                cancellationToken.ThrowIfCancellationRequested();
                request.ApplyTo(business);
                await businessService.UpdateAsync(business);
            }
        });
        // The search reopens page 1, so RestoreSelection can re-check only those previously
        // selected businesses that appear on that page.
        await SearchAsync();
        RestoreSelection(selectedIds);
        StatusMessage = $"Bulk edit completed for {editable.Count:N0} businesses " +
                        $"across {request.EnabledFieldCount:N0} fields.{SkippedNote(skipped)}";
    }

    private async Task OpenBulkEditAsync()
    {
        var selected = SelectedBusinesses.GroupBy(x => x.Id).Select(x => x.First()).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select one or more businesses first.";
            return;
        }

        var editable = await EditableOrWarnAsync(selected);
        if (editable.Count == 0)
            return;

        var skipped = selected.Count - editable.Count;
        // Partial skips are announced before the editor opens; the case with nothing editable
        // already returned above.
        if (skipped > 0)
            await dialogService.ShowWarningAsync("Some businesses will be skipped",
                $"{skipped:N0} of the {selected.Count:N0} selected businesses were created by another user, " +
                $"so Bulk Edit will change only the other {editable.Count:N0}. " +
                "Only a business's creator or an Administrator can change it.");

        BulkEditRequested?.Invoke(editable.Count);
    }

    private async Task<List<Business>> EditableOrWarnAsync(List<Business> selected)
    {
        // CanModify decides for each record based on its creator. The warning covers only the case
        // where nothing is editable, and callers report partial skips themselves.
        var editable = selected.Where(x => currentUserService.CanModify(x.CreatedBy)).ToList();
        if (editable.Count == 0)
            await dialogService.ShowWarningAsync("Access Restricted",
                "None of the selected businesses can be changed -- only a business's creator or an Administrator can change it.");
        return editable;
    }

    /// <summary>
    /// A count of 3 gives " 3 skipped -- created by another user.", and 0 gives an empty string, so
    /// callers can append it unconditionally.
    /// </summary>
    private static string SkippedNote(int skipped) =>
        skipped > 0 ? $" {skipped:N0} skipped -- created by another user." : "";

    private async Task BulkSetBusinessStatusAsync(string status)
    {
        if (SelectedBusinesses.Count == 0)
        {
            StatusMessage = "Select one or more businesses first.";
            return;
        }
        // Unlike bulk edit and selected export, this list is not re-grouped by Id;
        // RebuildSelectedBusinesses already keeps one entry per Id.
        var selected = SelectedBusinesses.ToList();
        var selectedIds = selected.Select(x => x.Id).ToHashSet();
        var editable = await EditableOrWarnAsync(selected);
        var skipped = selected.Count - editable.Count;
        if (editable.Count == 0)
            return;

        await ExecuteBusyAsync($"Updating Business Status for {editable.Count:N0} businesses...", async cancellationToken =>
        {
            foreach (var business in editable)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // These Business objects are the same instances held in allResults, so the loaded
                // records take the new status and UTC timestamp before each save.
                business.Status = status;
                business.UpdatedAt = DateTime.UtcNow;
                await businessService.UpdateAsync(business);
            }
        });
        await SearchAsync();
        RestoreSelection(selectedIds);
        StatusMessage = $"Changed Business Status to {status} for {editable.Count:N0} businesses.{SkippedNote(skipped)}";
    }

    private async Task BulkSetCrmStatusAsync(string crmStatus)
    {
        if (SelectedBusinesses.Count == 0)
        {
            StatusMessage = "Select one or more businesses first.";
            return;
        }
        var selected = SelectedBusinesses.ToList();
        var selectedIds = selected.Select(x => x.Id).ToHashSet();
        var editable = await EditableOrWarnAsync(selected);
        var skipped = selected.Count - editable.Count;
        if (editable.Count == 0)
            return;

        await ExecuteBusyAsync($"Updating CRM Status for {editable.Count:N0} businesses...", async cancellationToken =>
        {
            foreach (var business in editable)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Same in-place update and save loop as the business-status path, applied to
                // CrmStatus.
                business.CrmStatus = crmStatus;
                business.UpdatedAt = DateTime.UtcNow;
                await businessService.UpdateAsync(business);
            }
        });
        await SearchAsync();
        RestoreSelection(selectedIds);
        StatusMessage = $"Changed CRM Status to {crmStatus} for {editable.Count:N0} businesses.{SkippedNote(skipped)}";
    }

    private void RestoreSelection(IReadOnlySet<int> selectedIds)
    {
        // An empty set leaves the refreshed page unselected and skips the rebuild.
        if (selectedIds.Count == 0) return;
        isSynchronizingSelection = true;
        try
        {
            foreach (var business in Businesses) business.IsSelected = selectedIds.Contains(business.Business.Id);
        }
        finally
        {
            isSynchronizingSelection = false;
        }
        RebuildSelectedBusinesses();
        // The first re-checked row becomes the current row, so the preview shows a record from the
        // previous selection.
        var restored = Businesses.FirstOrDefault(x => x.IsSelected);
        if (restored is not null)
        {
            SelectedRow = restored;
            SelectedBusiness = restored.Business;
        }
    }

    private async Task BulkDeleteAsync()
    {
        var selected = SelectedBusinesses.ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select one or more businesses first.";
            return;
        }

        // The same creator check as EditableOrWarnAsync, done inline here because the confirmation
        // text needs both counts.
        var deletable = selected.Where(x => currentUserService.CanModify(x.CreatedBy)).ToList();
        var blockedCount = selected.Count - deletable.Count;
        if (deletable.Count == 0)
        {
            await dialogService.ShowWarningAsync("Access Restricted",
                "None of the selected businesses can be deleted -- only a business's creator or an Administrator can delete it.");
            return;
        }

        // The confirmation states how many records will be deleted and how many skipped; declining
        // leaves everything unchanged.
        var confirmation = blockedCount == 0
            ? $"Delete {deletable.Count:N0} selected businesses? This cannot be undone."
            : $"Delete {deletable.Count:N0} of the {selected.Count:N0} selected businesses? {blockedCount:N0} were created by another user and will be skipped. This cannot be undone.";
        if (!await dialogService.ConfirmAsync("Delete businesses", confirmation))
        {
            StatusMessage = "Delete cancelled.";
            return;
        }

        await ExecuteBusyAsync($"Deleting {deletable.Count:N0} businesses...", async cancellationToken =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // All permitted Ids go to the service in one call on a thread-pool thread, and
            // cancellation is only checked before that call starts.
            await Task.Run(() => businessService.DeleteRangeAsync(deletable.Select(x => x.Id)));
        });
        // The search rebuilds the page and no selection is restored, so any skipped records also
        // end up unchecked.
        await SearchAsync();
        StatusMessage = blockedCount == 0
            ? $"Deleted {deletable.Count:N0} businesses."
            : $"Deleted {deletable.Count:N0} businesses ({blockedCount:N0} skipped -- not yours to delete).";
    }

    protected override void OnOperationFailed(Exception exception)
    {
        // Puts the exception's message into the status bar.
        StatusMessage = "Operation failed: " + exception.Message;
    }

    protected override void OnOperationCancelled() => StatusMessage = "Operation cancelled.";

    /// <summary>
    /// Waits 350 ms through the shared debouncer. The token check lets a cancelled wait, such as
    /// one cancelled by ClearFiltersAsync, end without searching.
    /// </summary>
    private Task SearchDebouncedAsync()
        => searchDebouncer.DebounceAsync(TimeSpan.FromMilliseconds(350),
            async cancellationToken => { cancellationToken.ThrowIfCancellationRequested(); await SearchAsync(); });

    private async Task SaveExplorerPreferencesAsync()
    {
        // The full preference object is loaded first, so settings this view does not manage, such
        // as MaxSearchResults, are saved back unchanged.
        var preferences = await userPreferencesService.LoadAsync();
        preferences.BusinessExplorerPageSize = PageSize;
        preferences.BusinessSearchText = SearchText;
        preferences.BusinessCityFilter = CityFilter;
        preferences.BusinessProvinceFilter = ProvinceFilter;
        preferences.BusinessStatusFilter = StatusFilter;
        preferences.BusinessCategoryFilter = CategoryFilter;
        preferences.BusinessSourceFilter = SourceFilter;
        preferences.BusinessRecordTypeFilter = RecordTypeFilter;
        preferences.BusinessDataQualityFilter = DataQualityFilter;
        preferences.BusinessDuplicateFilter = DuplicateFilter;
        // Built-in views are left out because the constructor rebuilds them on every start.
        preferences.BusinessExplorerSavedViews = SavedFilters
            .Where(x => !x.IsBuiltIn)
            .Select(ToPreference)
            .ToList();
        await userPreferencesService.SaveAsync(preferences);
    }

    /// <summary>
    /// ToPreference and ToViewModel both turn a blank RecordType or Duplicates into the defaults;
    /// DataQuality is copied as is, so a blank value stays blank.
    /// </summary>
    private static BusinessExplorerSavedViewPreference ToPreference(BusinessExplorerSavedFilterViewModel view) => new()
    {
        Name = view.Name,
        SearchText = view.SearchText,
        City = view.City,
        Province = view.Province,
        Status = view.Status,
        Category = view.Category,
        Source = view.Source,
        RecordType = string.IsNullOrWhiteSpace(view.RecordType) ? AllRecordTypes : view.RecordType,
        DataQuality = view.DataQuality,
        Duplicates = string.IsNullOrWhiteSpace(view.Duplicates) ? "No duplicate check" : view.Duplicates
    };

    private static BusinessExplorerSavedFilterViewModel ToViewModel(BusinessExplorerSavedViewPreference view) => new()
    {
        Name = view.Name,
        SearchText = view.SearchText,
        City = view.City,
        Province = view.Province,
        Status = view.Status,
        Category = view.Category,
        Source = view.Source,
        RecordType = string.IsNullOrWhiteSpace(view.RecordType) ? AllRecordTypes : view.RecordType,
        DataQuality = view.DataQuality,
        Duplicates = string.IsNullOrWhiteSpace(view.Duplicates) ? "No duplicate check" : view.Duplicates
    };

    /// <summary>
    /// Blank or whitespace values display as an em dash, and other values are trimmed.
    /// </summary>
    private static string DisplayOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
}
