/*
 * Backs a direct mail workspace. Users filter businesses, search up to a limit taken from user
 * preferences, page in further matches, and edit a recipient list. The list can be checked through
 * the direct mail service, or turned into a named campaign that is exported as a CSV or Excel
 * mailing list or printed as label sheets. A second area lists past campaigns with a text filter
 * and a date filter, shows a chosen campaign's recipients, and supports re-export, reprint and
 * delete. Search and "load more" share the last criteria and a running offset. Every change to the
 * recipient list clears the last preview, and every export or print path reloads campaign history
 * at the end.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Export;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Marketing.DirectMail;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.DirectMail;

/// <summary>
/// View model for the Direct Mail screen. Long operations run through ExecuteBusyAsync from the
/// base class, with a cancellation token passed into each service call.
/// </summary>
public class DirectMailViewModel : AsyncOperationViewModel
{
    private readonly IDirectMailService directMailService;
    private readonly IBusinessService businessService;
    private readonly IDataExportService dataExportService;
    private readonly IApplicationDialogService dialogs;
    private readonly ICurrentUserService currentUserService;
    private readonly IUserPreferencesService userPreferencesService;

    /// <summary>
    /// Filter values entered by the user. SearchAsync copies all of them into a
    /// DirectMailFilterCriteria at search time.
    /// </summary>
    private string province = "";
    private string city = "";
    private string postalCodePrefix = "";
    private string status = "";
    private string crmStatus = "";
    private string industry = "";
    private string category = "";
    /// <summary>
    /// Full lists of distinct categories and industries, filled by LoadFieldSuggestionsAsync.
    /// CategorySuggestions and IndustrySuggestions hold only the subset that matches the typed
    /// text.
    /// </summary>
    private readonly List<string> allCategorySuggestions = new();
    private readonly List<string> allIndustrySuggestions = new();
    /// <summary>
    /// Text the user last typed through the Category or Industry setter. Previewing a suggestion
    /// bypasses the setter, so this value survives, and RevertCategoryPreview or
    /// RevertIndustryPreview can restore it.
    /// </summary>
    private string categoryTextBeforePreview = "";
    private string industryTextBeforePreview = "";
    private bool missingPostalCodeOnly;
    private bool isCategoryDropDownOpen;
    private bool isIndustryDropDownOpen;
    private string campaignName = "";
    /// <summary>
    /// Label layout used when creating a campaign and when building and recording printed sheets;
    /// the default is Avery5160.
    /// </summary>
    private LabelSheetLayout selectedLabelSheetLayout = LabelSheetLayout.Avery5160;
    private string statusMessage = "Set your filters, search, then check recipients before exporting or printing.";
    private string previewSummary = "";
    private Business? selectedRecipient;
    /// <summary>
    /// Result of the last recipient check. It is cleared whenever the recipient list changes.
    /// </summary>
    private DirectMailPrepareResult? lastPrepareResult;
    private DirectMailCampaign? selectedHistoryCampaign;
    private bool includeAlreadyMailed;
    /// <summary>
    /// Set when a search filled its result limit. LastMatchingTotal then holds the server-side
    /// count of all matches.
    /// </summary>
    private bool searchWasTruncated;
    private int lastMatchingTotal;
    /// <summary>
    /// Criteria of the last search, and the number of rows fetched with them so far.
    /// LoadMoreMatchingAsync uses these as its filter and its offset. NewSearch resets both.
    /// </summary>
    private DirectMailFilterCriteria? lastSearchCriteria;
    private int loadedFromFilterCount;
    private bool isRunning;
    private double runProgressPercent;
    private string runProgressText = "";
    private string historySearchText = "";
    /// <summary>
    /// Incremented at the start of each ApplyHistoryFilterAsync call. A call that finds the number
    /// changed after its await stops, so an older, slower recipient lookup cannot overwrite a newer
    /// filter's results.
    /// </summary>
    private int historyFilterVersion;
    private DateTime? historyDateFrom;
    private DateTime? historyDateTo;
    private string recipientSearchText = "";
    private int selectedTabIndex;

    public ObservableCollection<Business> Recipients { get; } = new();
    public ObservableCollection<DirectMailCampaign> CampaignHistory { get; } = new();
    public ObservableCollection<DirectMailCampaign> FilteredCampaignHistory { get; } = new();
    public ObservableCollection<DirectMailCampaignRecipient> SelectedCampaignRecipients { get; } = new();
    public ObservableCollection<DirectMailCampaignRecipient> FilteredCampaignRecipients { get; } = new();
    public IReadOnlyList<LabelSheetLayout> LabelSheetLayouts { get; } = LabelSheetLayout.BuiltIn;

    /// <summary>
    /// The leading empty string offers a blank choice in these lists.
    /// </summary>
    public IReadOnlyList<string> StatusOptions { get; } =
        new[] { "", "Active", "Inactive", "Closed", "Unknown" };

    public IReadOnlyList<string> CrmStatusOptions { get; } =
        new[] { "", "New", "Prospect", "Contacted", "Qualified", "Customer", "Not Interested", "Archived" };

    public ObservableCollection<string> CategorySuggestions { get; } = new();
    public ObservableCollection<string> IndustrySuggestions { get; } = new();

    public DirectMailViewModel(
        IDirectMailService directMailService,
        IBusinessService businessService,
        IDataExportService dataExportService,
        IApplicationDialogService dialogs,
        ICurrentUserService currentUserService,
        IUserPreferencesService userPreferencesService)
        : base(dialogs)
    {
        this.directMailService = directMailService;
        this.businessService = businessService;
        this.dataExportService = dataExportService;
        this.dialogs = dialogs;
        this.currentUserService = currentUserService;
        this.userPreferencesService = userPreferencesService;

        LoadCommand = new AsyncRelayCommand(async _ => await LoadAsync());
        SearchCommand = new AsyncRelayCommand(async _ => await SearchAsync());
        LoadMoreMatchingCommand = new AsyncRelayCommand(async _ => await LoadMoreMatchingAsync());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        RemoveRecipientCommand = new RelayCommand(param => RemoveRecipient(param as Business));
        ClearRecipientsCommand = new RelayCommand(_ => ClearRecipients());
        PreviewCommand = new AsyncRelayCommand(async _ => await PreviewAsync());
        // The command parameter selects the format. A missing or non-string parameter falls back
        // to "csv".
        ExportMailingListCommand = new AsyncRelayCommand(async param => await ExportMailingListAsync(param as string ?? "csv"));
        PrintLabelsCommand = new AsyncRelayCommand(async _ => await PrintLabelsAsync());
        LoadHistoryCommand = new AsyncRelayCommand(async _ => await LoadHistoryAsync());
        LoadCampaignRecipientsCommand = new AsyncRelayCommand(async _ => await LoadCampaignRecipientsAsync());
        ReexportAllCommand = new AsyncRelayCommand(async _ => await ReexportAllAsync());
        ReprintAllCommand = new AsyncRelayCommand(async _ => await ReprintAllAsync());
        DeleteCampaignCommand = new AsyncRelayCommand(async param => await DeleteCampaignAsync(param as DirectMailCampaign));
        NewSearchCommand = new RelayCommand(_ => NewSearch());
        OpenBusinessCommand = new RelayCommand(_ => OpenSelectedRecipient());

        // ShowLoadingOverlay is computed from IsBusy and IsRunning, so a change to either one must
        // also raise a change for the overlay.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsBusy) or nameof(IsRunning))
                OnPropertyChanged(nameof(ShowLoadingOverlay));
        };
    }

    /// <summary>
    /// Paged views are created on first access over the backing collections, showing 10 recipients,
    /// 10 campaigns or 25 campaign recipients per page.
    /// </summary>
    public PagedCollection<Business> RecipientsPage => recipientsPage ??= new PagedCollection<Business>(Recipients, 10);
    private PagedCollection<Business>? recipientsPage;

    public PagedCollection<DirectMailCampaign> CampaignHistoryPage => campaignHistoryPage ??= new PagedCollection<DirectMailCampaign>(FilteredCampaignHistory, 10);
    private PagedCollection<DirectMailCampaign>? campaignHistoryPage;

    public PagedCollection<DirectMailCampaignRecipient> CampaignRecipientsPage => campaignRecipientsPage ??= new PagedCollection<DirectMailCampaignRecipient>(FilteredCampaignRecipients, 25);
    private PagedCollection<DirectMailCampaignRecipient>? campaignRecipientsPage;

    public ICommand LoadCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand LoadMoreMatchingCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand RemoveRecipientCommand { get; }
    public ICommand ClearRecipientsCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand ExportMailingListCommand { get; }
    public ICommand PrintLabelsCommand { get; }
    public ICommand LoadHistoryCommand { get; }
    public ICommand LoadCampaignRecipientsCommand { get; }
    public ICommand ReexportAllCommand { get; }
    public ICommand ReprintAllCommand { get; }
    public ICommand DeleteCampaignCommand { get; }
    public ICommand NewSearchCommand { get; }
    public ICommand OpenBusinessCommand { get; }

    /// <summary>
    /// Raised with the selected recipient so that a subscriber can open that business.
    /// </summary>
    public event Action<Business>? OpenBusinessRequested;

    public string Province
    {
        get => province;
        set => SetProperty(ref province, value);
    }

    public string City
    {
        get => city;
        set => SetProperty(ref city, value);
    }

    public string PostalCodePrefix
    {
        get => postalCodePrefix;
        set => SetProperty(ref postalCodePrefix, value);
    }

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public string CrmStatus
    {
        get => crmStatus;
        set => SetProperty(ref crmStatus, value);
    }

    public string Industry
    {
        get => industry;
        set
        {
            // Only a real change proceeds. The new text becomes the revert point, and the
            // drop-down opens only when ApplyFieldSuggestionFilter reports partial matches.
            if (!SetProperty(ref industry, value))
                return;
            industryTextBeforePreview = value;
            IsIndustryDropDownOpen = ApplyFieldSuggestionFilter(allIndustrySuggestions, IndustrySuggestions, value);
        }
    }

    public string Category
    {
        get => category;
        set
        {
            // Same flow as Industry: on a change, the typed text becomes the revert point and the
            // suggestions are refiltered.
            if (!SetProperty(ref category, value))
                return;
            categoryTextBeforePreview = value;
            IsCategoryDropDownOpen = ApplyFieldSuggestionFilter(allCategorySuggestions, CategorySuggestions, value);
        }
    }

    public bool MissingPostalCodeOnly
    {
        get => missingPostalCodeOnly;
        set => SetProperty(ref missingPostalCodeOnly, value);
    }

    public bool IsCategoryDropDownOpen
    {
        get => isCategoryDropDownOpen;
        set => SetProperty(ref isCategoryDropDownOpen, value);
    }

    public bool IsIndustryDropDownOpen
    {
        get => isIndustryDropDownOpen;
        set => SetProperty(ref isIndustryDropDownOpen, value);
    }

    /// <summary>
    /// Writes the field directly and raises Category. This skips the setter, so the saved
    /// pre-preview text and the suggestion list stay untouched while the user scrolls through
    /// suggestions.
    /// </summary>
    public void PreviewCategorySuggestion(string value) => SetProperty(ref category, value, nameof(Category));

    public void PreviewIndustrySuggestion(string value) => SetProperty(ref industry, value, nameof(Industry));

    /// <summary>
    /// Assigning through the property refilters the suggestions, which can reopen the drop-down. It
    /// is therefore closed explicitly afterwards.
    /// </summary>
    public void RevertCategoryPreview()
    {
        Category = categoryTextBeforePreview;
        IsCategoryDropDownOpen = false;
    }

    public void RevertIndustryPreview()
    {
        Industry = industryTextBeforePreview;
        IsIndustryDropDownOpen = false;
    }

    public Business? SelectedRecipient
    {
        get => selectedRecipient;
        set => SetProperty(ref selectedRecipient, value);
    }

    public bool IncludeAlreadyMailed
    {
        get => includeAlreadyMailed;
        set => SetProperty(ref includeAlreadyMailed, value);
    }

    public bool SearchWasTruncated
    {
        get => searchWasTruncated;
        // Set only by SearchAsync, LoadMoreMatchingAsync and NewSearch.
        private set => SetProperty(ref searchWasTruncated, value);
    }

    public int LastMatchingTotal
    {
        get => lastMatchingTotal;
        private set => SetProperty(ref lastMatchingTotal, value);
    }

    public string CampaignName
    {
        get => campaignName;
        set => SetProperty(ref campaignName, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public string PreviewSummary
    {
        get => previewSummary;
        set => SetProperty(ref previewSummary, value);
    }

    public LabelSheetLayout SelectedLabelSheetLayout
    {
        get => selectedLabelSheetLayout;
        set => SetProperty(ref selectedLabelSheetLayout, value);
    }

    /// <summary>
    /// Not stored. Each method that changes Recipients raises its change by hand.
    /// </summary>
    public int RecipientCount => Recipients.Count;

    public bool IsRunning
    {
        get => isRunning;
        set => SetProperty(ref isRunning, value);
    }

    /// <summary>
    /// The overlay covers busy work that has no inline progress bar. While IsRunning is set, the
    /// run's own progress display is shown instead.
    /// </summary>
    public bool ShowLoadingOverlay => IsBusy && !IsRunning;

    public double RunProgressPercent
    {
        get => runProgressPercent;
        set => SetProperty(ref runProgressPercent, value);
    }

    public string RunProgressText
    {
        get => runProgressText;
        set => SetProperty(ref runProgressText, value);
    }

    public string HistorySearchText
    {
        get => historySearchText;
        set
        {
            // The filter call is not awaited. Overlapping calls are resolved by the
            // historyFilterVersion check.
            if (SetProperty(ref historySearchText, value))
                ApplyHistoryFilterAsync();
        }
    }

    public DateTime? HistoryDateFrom
    {
        get => historyDateFrom;
        set
        {
            if (SetProperty(ref historyDateFrom, value))
                ApplyHistoryFilterAsync();
        }
    }

    public DateTime? HistoryDateTo
    {
        get => historyDateTo;
        set
        {
            if (SetProperty(ref historyDateTo, value))
                ApplyHistoryFilterAsync();
        }
    }

    public string RecipientSearchText
    {
        get => recipientSearchText;
        set
        {
            // Runs synchronously, because it filters only recipients already loaded in memory.
            if (SetProperty(ref recipientSearchText, value))
                ApplyRecipientFilter();
        }
    }

    public DirectMailCampaign? SelectedHistoryCampaign
    {
        get => selectedHistoryCampaign;
        set
        {
            // Choosing a campaign starts a recipient load without awaiting it. Clearing the
            // selection does not empty the recipient lists; DeleteCampaignAsync does that itself.
            if (SetProperty(ref selectedHistoryCampaign, value) && value is not null)
                LoadCampaignRecipientsAsync();
        }
    }

    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set => SetProperty(ref selectedTabIndex, value);
    }

    /// <summary>
    /// Loads history first, then field suggestions, under one busy scope.
    /// </summary>
    public Task LoadAsync()
    {
        return ExecuteBusyAsync("Loading Direct Mail workspace...", async token =>
        {
            await LoadHistoryCoreAsync(token);
            await LoadFieldSuggestionsAsync();
        });
    }

    /// <summary>
    /// Both lists are fetched before either one is replaced. If a fetch fails, the exception is
    /// ignored, and both suggestion lists keep their previous contents.
    /// </summary>
    private async Task LoadFieldSuggestionsAsync()
    {
        try
        {
            var categories = await businessService.GetDistinctCategoriesAsync();
            var industries = await businessService.GetDistinctIndustriesAsync();

            allCategorySuggestions.Clear();
            allCategorySuggestions.AddRange(categories);
            allIndustrySuggestions.Clear();
            allIndustrySuggestions.AddRange(industries);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Refills target with the source entries that contain the trimmed text, ignoring case, and
    /// returns whether a drop-down is worth showing. With source {"Retail", "Retail Food"}: "ret"
    /// matches both and returns true; "retail food" matches one entry exactly and returns false;
    /// blank text clears target and returns false.
    /// </summary>
    private static bool ApplyFieldSuggestionFilter(List<string> source, ObservableCollection<string> target, string filterText)
    {
        string filter = (filterText ?? "").Trim();
        var matches = filter.Length == 0
            ? new List<string>()
            : source.Where(x => x.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        target.Clear();
        foreach (var item in matches)
            target.Add(item);

        bool exactSingleMatch = matches.Count == 1 &&
                                string.Equals(matches[0], filter, StringComparison.OrdinalIgnoreCase);
        return matches.Count > 0 && !exactSingleMatch;
    }

    /// <summary>
    /// Adds businesses chosen elsewhere. Ids already present are skipped, and the message reports
    /// the new total, not the number added.
    /// </summary>
    public void SeedManualRecipients(IEnumerable<Business> businesses)
    {
        AddRecipients(businesses);
        StatusMessage = $"Added {Recipients.Count:N0} recipient(s) from Business Explorer.";
    }

    /// <summary>
    /// Resetting Industry and Category through their setters also empties their suggestions and
    /// closes their drop-downs.
    /// </summary>
    private void ClearFilters()
    {
        Province = "";
        City = "";
        PostalCodePrefix = "";
        Status = "";
        CrmStatus = "";
        Industry = "";
        Category = "";
        MissingPostalCodeOnly = false;
    }

    /// <summary>
    /// Returns the screen to its initial state: filters, recipients, campaign name, first tab, and
    /// the paging state used by "Load More Matching".
    /// </summary>
    private void NewSearch()
    {
        ClearFilters();
        ClearRecipients();
        CampaignName = "";
        SelectedTabIndex = 0;
        SearchWasTruncated = false;
        LastMatchingTotal = 0;
        lastSearchCriteria = null;
        loadedFromFilterCount = 0;
        StatusMessage = "Set your filters, search, then check recipients before exporting or printing.";
    }

    private async Task SearchAsync()
    {
        await ExecuteBusyAsync("Searching...", async token =>
        {
            // Result limit: a positive preference is clamped to 1..25000, and zero or a negative
            // value gives 1000. For example, 50000 becomes 25000 and 0 becomes 1000.
            UserPreferences preferences = await userPreferencesService.LoadAsync();
            int maxResults = preferences.MaxDirectMailResults > 0
                ? Math.Clamp(preferences.MaxDirectMailResults, 1, 25000)
                : 1000;

            var criteria = new DirectMailFilterCriteria
            {
                Province = Province,
                City = City,
                PostalCodePrefix = PostalCodePrefix,
                Status = Status,
                CrmStatus = CrmStatus,
                Industry = Industry,
                Category = Category,
                MissingPostalCodeOnly = MissingPostalCodeOnly,
                MaxResults = maxResults
            };

            // Offset 0 fetches from the first match. The list is cleared first, so a search
            // replaces every current recipient, including ones added by hand.
            var results = await businessService.SearchForDirectMailAsync(criteria, 0);
            Recipients.Clear();
            AddRecipients(results);
            lastSearchCriteria = criteria;
            loadedFromFilterCount = results.Count;

            // Filling the limit exactly counts as truncated. A separate count query then gives the
            // true total, which can equal the number shown.
            SearchWasTruncated = results.Count >= maxResults;
            if (SearchWasTruncated)
            {
                LastMatchingTotal = await businessService.CountForDirectMailAsync(criteria);
                StatusMessage =
                    $"Found {LastMatchingTotal:N0} matching business(es) total (showing the first {results.Count:N0} below). " +
                    "Use \"Load More Matching\" to page in the rest before exporting or printing, " +
                    "or narrow your filters, or raise the limit in Settings.";
            }
            else
            {
                LastMatchingTotal = results.Count;
                StatusMessage = $"Found {results.Count:N0} matching business(es).";
            }
        });
    }

    private async Task LoadMoreMatchingAsync()
    {
        // Without a prior search there is nothing to continue, so the command does nothing.
        var sourceCriteria = lastSearchCriteria;
        if (sourceCriteria is null)
            return;

        await ExecuteBusyAsync("Loading more matching businesses...", async token =>
        {
            // Reuses the last filters with a limit of 25000, so one click usually fetches the
            // rest. Example: a search showed 1000 of 3200. This call asks for matches starting at
            // offset 1000 and gets up to 2200, which raises loadedFromFilterCount to 3200.
            var criteria = new DirectMailFilterCriteria
            {
                Province = sourceCriteria.Province,
                City = sourceCriteria.City,
                PostalCodePrefix = sourceCriteria.PostalCodePrefix,
                Status = sourceCriteria.Status,
                CrmStatus = sourceCriteria.CrmStatus,
                Industry = sourceCriteria.Industry,
                Category = sourceCriteria.Category,
                MissingPostalCodeOnly = sourceCriteria.MissingPostalCodeOnly,
                MaxResults = 25000
            };

            var additional = await businessService.SearchForDirectMailAsync(criteria, loadedFromFilterCount);
            AddRecipients(additional);
            // Counts rows returned by the service, not rows kept after de-duplication, so the
            // value stays a valid offset into the filtered result set.
            loadedFromFilterCount += additional.Count;
            lastSearchCriteria = criteria;

            // Compares against the total counted at search time. Rows added or removed since then
            // are not reflected in it.
            SearchWasTruncated = loadedFromFilterCount < LastMatchingTotal;
            StatusMessage = SearchWasTruncated
                ? $"Loaded {loadedFromFilterCount:N0} of {LastMatchingTotal:N0} matching business(es) so far -- use \"Load More Matching\" again to keep going."
                : $"Loaded all {loadedFromFilterCount:N0} matching business(es).";
        });
    }

    /// <summary>
    /// Appends businesses whose Id is not yet in the list, keeping the incoming order. Duplicates
    /// within the incoming batch are also dropped, because the set grows as items are added.
    /// </summary>
    private void AddRecipients(IEnumerable<Business> businesses)
    {
        var existingIds = Recipients.Select(x => x.Id).ToHashSet();

        foreach (var business in businesses)
        {
            if (existingIds.Add(business.Id))
                Recipients.Add(business);
        }

        OnPropertyChanged(nameof(RecipientCount));
        // Any change to the list invalidates the last check, so the stored result and the summary
        // line are cleared.
        lastPrepareResult = null;
        PreviewSummary = "";
    }

    private void RemoveRecipient(Business? business)
    {
        if (business is null)
            return;

        // Removal goes through the collection's own equality. The remaining steps match
        // AddRecipients.
        Recipients.Remove(business);
        OnPropertyChanged(nameof(RecipientCount));
        lastPrepareResult = null;
        PreviewSummary = "";
    }

    private void ClearRecipients()
    {
        Recipients.Clear();
        OnPropertyChanged(nameof(RecipientCount));
        lastPrepareResult = null;
        PreviewSummary = "";
    }

    private void OpenSelectedRecipient()
    {
        if (SelectedRecipient is null)
        {
            StatusMessage = "Select a recipient first.";
            return;
        }

        OpenBusinessRequested?.Invoke(SelectedRecipient);
    }

    /// <summary>
    /// One-line summary of the check counts. It is shown in the preview dialog and in the warning
    /// when nothing is mailable.
    /// </summary>
    private static string BuildBreakdownSummary(DirectMailPrepareResult result)
    {
        return $"{result.Mailable.Count:N0} mailable  •  {result.MissingAddressCount:N0} missing address  •  {result.MissingPostalCodeCount:N0} missing postal code  •  {result.DuplicateAddressCount:N0} duplicate address  •  {result.AlreadyMailedThisRunCount:N0} already mailed on another campaign";
    }

    private async Task PreviewAsync()
    {
        // The empty-list warning appears before any busy state starts.
        if (Recipients.Count == 0)
        {
            await dialogs.ShowWarningAsync("Direct Mail", "Add at least one recipient first.");
            return;
        }

        await ExecuteBusyAsync("Checking recipients...", async token =>
        {
            // The IncludeAlreadyMailed flag is passed through, so the service decides how earlier
            // mailings affect the counts.
            var prepared = await directMailService.PrepareRecipientsAsync(Recipients, IncludeAlreadyMailed, token);
            lastPrepareResult = prepared;
            PreviewSummary = BuildBreakdownSummary(prepared);
            StatusMessage = "Preview ready. Review the summary, then export or print.";
            await dialogs.ShowInformationAsync("Check Recipients", PreviewSummary);
        });
    }

    /// <summary>
    /// Gate shared by export and print. The checks run in this order: a non-blank name, a name not
    /// already used, at least one recipient, a fresh check of the current list with at least one
    /// mailable result, and user confirmation. Only then is the campaign created from that check.
    /// Any failure or refusal returns null, and the caller stops.
    /// </summary>
    private async Task<DirectMailCampaign?> EnsureCampaignAsync(string actionVerb, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(CampaignName))
        {
            await dialogs.ShowWarningAsync("Direct Mail", "Enter a campaign name.");
            return null;
        }

        if (await directMailService.CampaignNameExistsAsync(CampaignName, token))
        {
            // The trimmed name is shown here, while the existence check and creation receive
            // CampaignName as typed.
            await dialogs.ShowWarningAsync("Direct Mail", $"A campaign named \"{CampaignName.Trim()}\" already exists. Choose a different name.");
            return null;
        }

        if (Recipients.Count == 0)
        {
            await dialogs.ShowWarningAsync("Direct Mail", "Add at least one recipient first.");
            return null;
        }

        var prepared = await directMailService.PrepareRecipientsAsync(Recipients, IncludeAlreadyMailed, token);
        if (prepared.Mailable.Count == 0)
        {
            await dialogs.ShowWarningAsync("Direct Mail", "None of the current recipients can be mailed.\n\n" + BuildBreakdownSummary(prepared));
            return null;
        }

        if (!await dialogs.ConfirmAsync("Direct Mail", $"{actionVerb} for \"{CampaignName}\" -- {prepared.Mailable.Count:N0} recipient(s)?"))
            return null;

        return await directMailService.CreateCampaignAsync(
            CampaignName,
            SelectedLabelSheetLayout.Name,
            prepared,
            currentUserService.Username,
            token);
    }

    private async Task ExportMailingListAsync(string formatParam)
    {
        // Only "excel", in any case, selects Excel. Every other value exports CSV.
        ExportFormat format = string.Equals(formatParam, "excel", StringComparison.OrdinalIgnoreCase)
            ? ExportFormat.Excel
            : ExportFormat.Csv;

        await ExecuteBusyAsync("Preparing campaign...", async token =>
        {
            var campaign = await EnsureCampaignAsync("Export a mailing list", token);
            if (campaign is null)
                return;

            // Switches from the overlay to the inline progress display for the rest of the export.
            IsRunning = true;
            RunProgressText = "Exporting...";
            await YieldUntilRenderedAsync();
            try
            {
                string exportFolder = await dataExportService.ResolveExportFolderAsync();
                string safeName = SanitizeFileNamePart(campaign.Name);
                string extension = format == ExportFormat.Excel ? "xlsx" : "csv";
                // File name is the sanitized campaign name, a local timestamp and an extension,
                // placed in the resolved export folder. For example, "Spring/Promo" becomes
                // "Spring-Promo-" followed by the timestamp and ".csv".
                string fileName = Path.Combine(exportFolder, $"{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}");

                var progress = new Progress<DirectMailProgress>(p =>
                {
                    // Converts progress to a percentage. For example, 50 processed of 200 gives
                    // 25. A total of zero gives 0 and avoids dividing by zero.
                    RunProgressPercent = p.TotalRecipients == 0 ? 0 : (double)p.Processed / p.TotalRecipients * 100;
                    RunProgressText = $"Exporting {p.Processed:N0} / {p.TotalRecipients:N0} ({p.CurrentRecipient})";
                });

                // This call passes false in the position where the re-export path, whose
                // confirmation covers recipients already exported or printed, passes true.
                await directMailService.GenerateExportAsync(campaign.Id, fileName, format, false, progress, currentUserService.Username, token);
                StatusMessage = $"Exported mailing list for \"{campaign.Name}\" to {fileName}.";
                await dialogs.ShowInformationAsync("Export Complete", $"Saved to:\n{fileName}");
            }
            finally
            {
                IsRunning = false;
                await LoadHistoryCoreAsync(token);
            }
        });
    }

    private async Task PrintLabelsAsync()
    {
        await ExecuteBusyAsync("Preparing campaign...", async token =>
        {
            var campaign = await EnsureCampaignAsync("Print labels", token);
            if (campaign is null)
                return;

            await PrintCampaignLabelsAsync(campaign.Id, includeAlreadyCompleted: false, token, showInlineProgress: true);
        });
    }

    /// <summary>
    /// Fetches a campaign's printable recipients, prints them on the selected layout, and records
    /// the result. An empty fetch or a cancelled print dialog returns before the try block, so
    /// nothing is recorded and history is not reloaded in those cases.
    /// </summary>
    private async Task PrintCampaignLabelsAsync(int campaignId, bool includeAlreadyCompleted, CancellationToken token, bool showInlineProgress)
    {
        var recipients = await directMailService.GetRecipientsForPrintAsync(campaignId, includeAlreadyCompleted, token);
        if (recipients.Count == 0)
        {
            await dialogs.ShowInformationAsync("Direct Mail", "Nothing left to print for this campaign.");
            return;
        }

        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() != true)
            return;

        if (showInlineProgress)
        {
            IsRunning = true;
            RunProgressText = $"Printing {recipients.Count:N0} label(s)...";
            await YieldUntilRenderedAsync();
        }

        try
        {
            // Recipients are marked printed only after PrintDocument returns without throwing. Any
            // exception from building, printing or recording shows a warning instead, and is not
            // rethrown.
            FixedDocument document = LabelSheetDocumentBuilder.BuildDocument(recipients, SelectedLabelSheetLayout);
            printDialog.PrintDocument(document.DocumentPaginator, "Direct Mail Labels");

            await directMailService.RecordPrintResultAsync(
                campaignId,
                recipients.Select(x => x.Id).ToList(),
                SelectedLabelSheetLayout.Name,
                currentUserService.Username,
                token);

            StatusMessage = $"Printed {recipients.Count:N0} label(s).";
        }
        catch (Exception ex)
        {
            await dialogs.ShowWarningAsync(
                "Print Failed",
                $"The label sheet could not be printed: {ex.Message}\n\nNo recipients were marked as printed.");
        }
        finally
        {
            // Only a caller that turned on inline progress turns it off. History is refreshed
            // after both success and failure.
            if (showInlineProgress)
                IsRunning = false;

            await LoadHistoryCoreAsync(token);
        }
    }

    /// <summary>
    /// A blank name becomes "direct-mail". Every character the platform disallows in file names
    /// becomes '-', so "A/B" becomes "A-B".
    /// </summary>
    private static string SanitizeFileNamePart(string value)
    {
        string safe = string.IsNullOrWhiteSpace(value) ? "direct-mail" : value;
        foreach (char invalid in Path.GetInvalidFileNameChars())
            safe = safe.Replace(invalid, '-');
        return safe;
    }

    private Task LoadHistoryAsync()
    {
        return ExecuteBusyAsync("Loading campaign history...", token => LoadHistoryCoreAsync(token), false);
    }

    /// <summary>
    /// Replaces the whole history list, then reapplies the current text and date filters to it.
    /// </summary>
    private async Task LoadHistoryCoreAsync(CancellationToken token)
    {
        var campaigns = await directMailService.GetCampaignHistoryAsync(token);
        CampaignHistory.Clear();
        foreach (var campaign in campaigns)
            CampaignHistory.Add(campaign);

        await ApplyHistoryFilterAsync();
    }

    /// <summary>
    /// Date used for history filtering: the start time if one is set, otherwise the creation time.
    /// It is compared against the UTC bounds built in ApplyHistoryFilterAsync.
    /// </summary>
    private static DateTime RunAtUtc(DirectMailCampaign campaign) => campaign.StartedAt ?? campaign.CreatedAt;

    private async Task ApplyHistoryFilterAsync()
    {
        int version = ++historyFilterVersion;
        IEnumerable<DirectMailCampaign> query = CampaignHistory;

        // A text search matches campaigns by name, or by any recipient the service links to a
        // campaign id.
        if (!string.IsNullOrWhiteSpace(HistorySearchText))
        {
            string search = HistorySearchText.Trim();
            HashSet<int> recipientMatchIds;
            try
            {
                recipientMatchIds = await directMailService.GetCampaignIdsMatchingRecipientAsync(search);
            }
            catch
            {
                recipientMatchIds = new HashSet<int>();
            }

            // A newer filter call started while this one was awaiting, so this call stops and lets
            // the newer call fill the list.
            if (version != historyFilterVersion)
                return;

            query = query.Where(c =>
                c.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                recipientMatchIds.Contains(c.Id));
        }

        if (HistoryDateFrom.HasValue)
        {
            // Lower bound is the start of the chosen day in the app time zone, converted to UTC.
            // The Kind is cleared first so that the conversion treats the value as a time in that
            // zone.
            DateTime fromLocal = DateTime.SpecifyKind(HistoryDateFrom.Value.Date, DateTimeKind.Unspecified);
            DateTime fromUtc = TimeZoneInfo.ConvertTimeToUtc(fromLocal, AppTimeZoneContext.Current);
            query = query.Where(c => RunAtUtc(c) >= fromUtc);
        }

        if (HistoryDateTo.HasValue)
        {
            // Upper bound is the last tick of the chosen day in the app time zone, so the whole
            // day is included. For example, a "to" date of the 10th covers up to 23:59:59.9999999
            // local on the 10th, converted to UTC.
            DateTime toLocal = DateTime.SpecifyKind(HistoryDateTo.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified);
            DateTime toUtc = TimeZoneInfo.ConvertTimeToUtc(toLocal, AppTimeZoneContext.Current);
            query = query.Where(c => RunAtUtc(c) <= toUtc);
        }

        // The query runs lazily here, after every filter has been chained onto it.
        FilteredCampaignHistory.Clear();
        foreach (var campaign in query)
            FilteredCampaignHistory.Add(campaign);
    }

    private Task LoadCampaignRecipientsAsync()
    {
        if (SelectedHistoryCampaign is null)
            return Task.CompletedTask;

        // Exits early when no campaign is selected, so no busy state starts for nothing.
        return ExecuteBusyAsync("Loading recipients...", token => LoadCampaignRecipientsCoreAsync(token), false);
    }

    private async Task LoadCampaignRecipientsCoreAsync(CancellationToken token)
    {
        // Reads the current selection, not a saved campaign, so callers reload whichever campaign
        // is selected when this call runs.
        if (SelectedHistoryCampaign is null)
            return;

        var recipients = await directMailService.GetRecipientsAsync(SelectedHistoryCampaign.Id, token);
        SelectedCampaignRecipients.Clear();
        foreach (var recipient in recipients)
            SelectedCampaignRecipients.Add(recipient);

        ApplyRecipientFilter();
    }

    /// <summary>
    /// Rebuilds the visible recipients from the loaded ones, keeping those whose business name,
    /// address line, city or postal code contains the trimmed text, ignoring case. Blank text keeps
    /// all of them.
    /// </summary>
    private void ApplyRecipientFilter()
    {
        IEnumerable<DirectMailCampaignRecipient> query = SelectedCampaignRecipients;

        if (!string.IsNullOrWhiteSpace(RecipientSearchText))
        {
            string search = RecipientSearchText.Trim();
            query = query.Where(r =>
                r.BusinessName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                r.AddressLine.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                r.City.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                r.PostalCode.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        FilteredCampaignRecipients.Clear();
        foreach (var recipient in query)
            FilteredCampaignRecipients.Add(recipient);
    }

    private async Task ReexportAllAsync()
    {
        if (SelectedHistoryCampaign is null)
            return;

        // The campaign is captured before confirming, so a later change of selection does not
        // redirect this export.
        var campaign = SelectedHistoryCampaign;
        if (!await dialogs.ConfirmAsync("Re-export Mailing List", $"Re-export every mailable recipient of \"{campaign.Name}\", including ones already exported or printed?"))
            return;

        // Re-export always writes CSV, with "-reexport-" in the name so it is easy to tell apart
        // from the first export. The finally block refreshes history and the recipient list even
        // if the export fails.
        await ExecuteBusyAsync("Re-exporting...", async token =>
        {
            try
            {
                string exportFolder = await dataExportService.ResolveExportFolderAsync();
                string safeName = SanitizeFileNamePart(campaign.Name);
                string fileName = Path.Combine(exportFolder, $"{safeName}-reexport-{DateTime.Now:yyyyMMdd-HHmmss}.csv");

                var progress = new Progress<DirectMailProgress>(p =>
                {
                    RunProgressPercent = p.TotalRecipients == 0 ? 0 : (double)p.Processed / p.TotalRecipients * 100;
                    RunProgressText = $"Exporting {p.Processed:N0} / {p.TotalRecipients:N0} ({p.CurrentRecipient})";
                });

                await directMailService.GenerateExportAsync(campaign.Id, fileName, ExportFormat.Csv, true, progress, currentUserService.Username, token);
                StatusMessage = $"Re-exported \"{campaign.Name}\" to {fileName}.";
                await dialogs.ShowInformationAsync("Export Complete", $"Saved to:\n{fileName}");
            }
            finally
            {
                await LoadHistoryCoreAsync(token);
                await LoadCampaignRecipientsCoreAsync(token);
            }
        });
    }

    /// <summary>
    /// Prints every recipient of the selected campaign, including ones already printed.
    /// </summary>
    private async Task ReprintAllAsync()
    {
        if (SelectedHistoryCampaign is null)
            return;

        var campaign = SelectedHistoryCampaign;
        if (!await dialogs.ConfirmAsync("Reprint Labels", $"Reprint every mailable recipient of \"{campaign.Name}\", including ones already printed?"))
            return;

        await ExecuteBusyAsync("Reprinting...", async token =>
        {
            // No inline progress is shown, so the busy overlay stays visible while printing.
            await PrintCampaignLabelsAsync(campaign.Id, includeAlreadyCompleted: true, token, showInlineProgress: false);
            await LoadCampaignRecipientsCoreAsync(token);
        });
    }

    /// <summary>
    /// Deletes a campaign record after confirmation. The confirmation text warns that printed or
    /// exported output is not affected.
    /// </summary>
    private async Task DeleteCampaignAsync(DirectMailCampaign? campaign)
    {
        if (campaign is null)
            return;

        if (!await dialogs.ConfirmAsync(
                "Delete Campaign",
                $"Permanently delete \"{campaign.Name}\" and its {campaign.TotalRecipients:N0} recipient record(s)? " +
                "This does not undo anything already printed or exported -- it only removes this record from Direct Mail history. This cannot be undone."))
        {
            return;
        }

        await ExecuteBusyAsync("Deleting campaign...", async token =>
        {
            await directMailService.DeleteCampaignAsync(campaign.Id, token);
            // The recipient lists are cleared only if the deleted campaign is the one shown.
            // Setting the selection to null does not start a recipient load.
            if (SelectedHistoryCampaign?.Id == campaign.Id)
            {
                SelectedHistoryCampaign = null;
                SelectedCampaignRecipients.Clear();
                FilteredCampaignRecipients.Clear();
            }

            StatusMessage = $"Deleted \"{campaign.Name}\".";
            await LoadHistoryCoreAsync(token);
        });
    }
}
