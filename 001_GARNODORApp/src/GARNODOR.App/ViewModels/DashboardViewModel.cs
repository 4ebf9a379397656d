/*
 * Backs the CRM dashboard. LoadAsync reads the saved forecast window, stalled threshold and
 * activity period, then runs four card loaders at once. Each loader pulls from the business,
 * opportunity and CRM services, sets its own loading flag and reports its own failure through the
 * dialog service. The pipeline loader keeps the open opportunities, business names and a snapshot
 * time in fields, so that changing either threshold re-derives the forecast and the at-risk list
 * from that cache without new service calls, and then writes the thresholds back to preferences.
 * Follow-up, activity and at-risk rows are held in full lists and copied one page at a time into
 * bound collections. The paging commands have their enabled state re-raised after every page
 * change. Navigation to a business is handed to the shell through two events, raised only after
 * the business id has been looked up.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.App.ViewModels.Dashboard;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels;

public sealed class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Choices offered to the view for the four page-size pickers. The page-size setters do not
    /// restrict values to this list; any value of 1 or more is accepted.
    /// </summary>
    private static readonly int[] DashboardPageSizeChoices = [5, 10, 20, 50, 100];

    private readonly IBusinessService businessService;
    private readonly IOpportunityService opportunityService;
    private readonly IBusinessCrmService crmService;
    private readonly IApplicationDialogService dialogService;
    private readonly IUserPreferencesService userPreferencesService;

    /// <summary>
    /// One flag per card. Each flag is true only while its loader runs, and IsRefreshing is true
    /// while any of them is set.
    /// </summary>
    private bool isLoadingPipeline;
    private bool isLoadingOverdueFollowUps;
    private bool isLoadingUpcomingFollowUps;
    private bool isLoadingRecentActivity;
    /// <summary>
    /// Stored in UTC and converted to local time only when LastRefreshedText formats it. It stays
    /// null until the first LoadAsync has finished.
    /// </summary>
    private DateTime? lastRefreshedAt;
    /// <summary>
    /// Stays 0 until LoadAsync normalizes the saved preference into it. Both the period label and
    /// the activity cutoff are computed from this value.
    /// </summary>
    private int recentActivityYears;
    private string statusText = "Ready";
    /// <summary>
    /// Filled by LoadPipelineCardAsync and read by RecalculateForecast and
    /// RecalculateStalledAndAtRisk. Before the first load it is empty, so both recalculations
    /// produce zero totals and an empty at-risk list.
    /// </summary>
    private Opportunity[] cachedOpenOpportunities = Array.Empty<Opportunity>();
    /// <summary>
    /// Names keyed by business id, taken from the last pipeline load. At-risk rows fall back to
    /// "Business #id" when an id is missing from this map.
    /// </summary>
    private Dictionary<int, string> cachedBusinessNames = new();
    /// <summary>
    /// The moment of the last pipeline load. Threshold changes measure staleness and the forecast
    /// window from this snapshot rather than from the current clock, so the results only move
    /// forward in time on the next refresh.
    /// </summary>
    private DateTime cachedNowUtc = DateTime.UtcNow;
    // Raw overdue-follow-up data and the currently-displayed page of it.
    private readonly List<DashboardFollowUpRow> allOverdueFollowUps = new();
    /// <summary>
    /// Defaults to 5, matching the smallest page-size choice. A new size resets this list's current
    /// page to 1.
    /// </summary>
    private int overdueFollowUpsPageSize = 5;
    private int overdueFollowUpsCurrentPage = 1;
    // Raw upcoming-follow-up data and the currently-displayed page of it.
    private readonly List<DashboardFollowUpRow> allUpcomingFollowUps = new();
    private int upcomingFollowUpsPageSize = 5;
    private int upcomingFollowUpsCurrentPage = 1;
    // Raw recent-activity data and the currently-displayed page of it.
    private readonly List<DashboardActivityRow> allRecentActivities = new();
    private int recentActivitiesPageSize = 5;
    private int recentActivitiesCurrentPage = 1;
    // Raw at-risk-opportunity data and the currently-displayed page of it.
    private readonly List<AtRiskOpportunityRow> allAtRiskOpportunities = new();
    private int atRiskOpportunitiesPageSize = 5;
    private int atRiskOpportunitiesCurrentPage = 1;
    /// <summary>
    /// Both thresholds start at these defaults but are overwritten from saved preferences on every
    /// LoadAsync.
    /// </summary>
    private int forecastWindowDays = 30;
    private int stalledDealsThresholdDays = 14;

    public DashboardViewModel(
        IBusinessService businessService,
        IOpportunityService opportunityService,
        IBusinessCrmService crmService,
        IApplicationDialogService dialogService,
        IUserPreferencesService userPreferencesService)
    {
        this.businessService = businessService;
        this.opportunityService = opportunityService;
        this.crmService = crmService;
        this.dialogService = dialogService;
        this.userPreferencesService = userPreferencesService;
        // Refresh is enabled only while no card is loading. RaiseIsRefreshingChanged asks the
        // command to re-check this whenever a loading flag flips.
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync(), _ => !IsRefreshing);
        // The paging commands below only move the current page through its setter, which clamps to
        // the valid range. Their can-execute checks grey out First and Previous on page 1, and
        // Next and Last on the final page.
        OverdueFollowUpsFirstPageCommand = new RelayCommand(_ => OverdueFollowUpsCurrentPage = 1, _ => OverdueFollowUpsCurrentPage > 1);
        // Previous reads the page and writes back one less. With the page at 1 the clamp keeps it
        // at 1, so nothing refreshes.
        OverdueFollowUpsPreviousPageCommand = new RelayCommand(_ => OverdueFollowUpsCurrentPage--, _ => OverdueFollowUpsCurrentPage > 1);
        OverdueFollowUpsNextPageCommand = new RelayCommand(_ => OverdueFollowUpsCurrentPage++, _ => OverdueFollowUpsCurrentPage < OverdueFollowUpsTotalPages);
        OverdueFollowUpsLastPageCommand = new RelayCommand(_ => OverdueFollowUpsCurrentPage = OverdueFollowUpsTotalPages, _ => OverdueFollowUpsCurrentPage < OverdueFollowUpsTotalPages);
        UpcomingFollowUpsFirstPageCommand = new RelayCommand(_ => UpcomingFollowUpsCurrentPage = 1, _ => UpcomingFollowUpsCurrentPage > 1);
        UpcomingFollowUpsPreviousPageCommand = new RelayCommand(_ => UpcomingFollowUpsCurrentPage--, _ => UpcomingFollowUpsCurrentPage > 1);
        UpcomingFollowUpsNextPageCommand = new RelayCommand(_ => UpcomingFollowUpsCurrentPage++, _ => UpcomingFollowUpsCurrentPage < UpcomingFollowUpsTotalPages);
        UpcomingFollowUpsLastPageCommand = new RelayCommand(_ => UpcomingFollowUpsCurrentPage = UpcomingFollowUpsTotalPages, _ => UpcomingFollowUpsCurrentPage < UpcomingFollowUpsTotalPages);
        RecentActivitiesFirstPageCommand = new RelayCommand(_ => RecentActivitiesCurrentPage = 1, _ => RecentActivitiesCurrentPage > 1);
        RecentActivitiesPreviousPageCommand = new RelayCommand(_ => RecentActivitiesCurrentPage--, _ => RecentActivitiesCurrentPage > 1);
        RecentActivitiesNextPageCommand = new RelayCommand(_ => RecentActivitiesCurrentPage++, _ => RecentActivitiesCurrentPage < RecentActivitiesTotalPages);
        RecentActivitiesLastPageCommand = new RelayCommand(_ => RecentActivitiesCurrentPage = RecentActivitiesTotalPages, _ => RecentActivitiesCurrentPage < RecentActivitiesTotalPages);
        // The at-risk list uses the same four-command scheme, but its total pages depend on the
        // cached opportunities and the stalled threshold rather than on a service fetch.
        AtRiskOpportunitiesFirstPageCommand = new RelayCommand(_ => AtRiskOpportunitiesCurrentPage = 1, _ => AtRiskOpportunitiesCurrentPage > 1);
        AtRiskOpportunitiesPreviousPageCommand = new RelayCommand(_ => AtRiskOpportunitiesCurrentPage--, _ => AtRiskOpportunitiesCurrentPage > 1);
        AtRiskOpportunitiesNextPageCommand = new RelayCommand(_ => AtRiskOpportunitiesCurrentPage++, _ => AtRiskOpportunitiesCurrentPage < AtRiskOpportunitiesTotalPages);
        AtRiskOpportunitiesLastPageCommand = new RelayCommand(_ => AtRiskOpportunitiesCurrentPage = AtRiskOpportunitiesTotalPages, _ => AtRiskOpportunitiesCurrentPage < AtRiskOpportunitiesTotalPages);
    }

    public DashboardStats BusinessStats { get; private set; } = new();
    public ObservableCollection<PipelineStageMetricRow> StageMetrics { get; } = new();
    public ObservableCollection<AtRiskOpportunityRow> AtRiskOpportunities { get; } = new();
    public ObservableCollection<DashboardActivityRow> RecentActivities { get; } = new();
    public ICommand RefreshCommand { get; }
    public IReadOnlyList<int> DashboardPageSizeOptions => DashboardPageSizeChoices;
    public ICommand OverdueFollowUpsFirstPageCommand { get; }
    public ICommand OverdueFollowUpsPreviousPageCommand { get; }
    public ICommand OverdueFollowUpsNextPageCommand { get; }
    public ICommand OverdueFollowUpsLastPageCommand { get; }
    public ICommand UpcomingFollowUpsFirstPageCommand { get; }
    public ICommand UpcomingFollowUpsPreviousPageCommand { get; }
    public ICommand UpcomingFollowUpsNextPageCommand { get; }
    public ICommand UpcomingFollowUpsLastPageCommand { get; }
    public ICommand RecentActivitiesFirstPageCommand { get; }
    public ICommand RecentActivitiesPreviousPageCommand { get; }
    public ICommand RecentActivitiesNextPageCommand { get; }
    public ICommand RecentActivitiesLastPageCommand { get; }
    public ICommand AtRiskOpportunitiesFirstPageCommand { get; }
    public ICommand AtRiskOpportunitiesPreviousPageCommand { get; }
    public ICommand AtRiskOpportunitiesNextPageCommand { get; }
    public ICommand AtRiskOpportunitiesLastPageCommand { get; }

    public ObservableCollection<DashboardFollowUpRow> OverdueFollowUps { get; } = new();
    public ObservableCollection<DashboardFollowUpRow> UpcomingFollowUps { get; } = new();
    /// <summary>
    /// Preset buttons only. ForecastWindowLabel also names 730, and any value from 1 to 3650 can
    /// still be set.
    /// </summary>
    public IReadOnlyList<int> ForecastWindowPresets { get; } = new[] { 30, 90, 365 };
    public IReadOnlyList<int> StalledThresholdPresets { get; } = new[] { 7, 14, 30, 60 };

    /// <summary>
    /// Raised when a dashboard card or quick action wants the shell to navigate to
    /// a specific business. The shell is responsible for the actual navigation.
    /// </summary>
    public event Action<Business>? OpenBusinessRequested;

    /// <summary>
    /// Resolves <paramref name="businessId"/> and raises <see cref="OpenBusinessRequested"/>.
    /// Used by the CRM Bulletin Board, which only has a business id.
    /// </summary>
    public async Task RequestOpenBusinessAsync(int businessId)
    {
        // The business is looked up again by id so that the event carries a current entity. If no
        // business is found, a warning is shown and the event is not raised. With no subscriber
        // attached, a found business leads to nothing further.
        var business = await businessService.GetByIdAsync(businessId);
        if (business is null)
        {
            await dialogService.ShowWarningAsync(
                "Business Not Found",
                "This business could not be found -- it may have been deleted.");
            return;
        }

        OpenBusinessRequested?.Invoke(business);
    }

    /// <summary>
    /// Raised when a dashboard card or quick action wants the shell to navigate to
    /// a specific business and open its follow-up log dialog.
    /// The shell is responsible for the actual navigation and dialog handling.
    /// </summary>
    public event Action<Business>? OpenBusinessFollowUpRequested;

    public async Task RequestOpenBusinessFollowUpAsync(int businessId)
    {
        // Same lookup and not-found warning as RequestOpenBusinessAsync. The only difference is
        // which event is raised, so the shell can open the follow-up log instead of just the
        // business.
        var business = await businessService.GetByIdAsync(businessId);
        if (business is null)
        {
            await dialogService.ShowWarningAsync(
                "Business Not Found",
                "This business could not be found -- it may have been deleted.");
            return;
        }

        OpenBusinessFollowUpRequested?.Invoke(business);
    }

    public int OpenOpportunityCount { get; private set; }

    public decimal PipelineValue { get; private set; }

    public decimal WeightedPipeline { get; private set; }

    public decimal WonValue { get; private set; }

    public decimal AverageDealSize { get; private set; }

    /// <summary>
    /// Despite its name, this holds the probability-weighted value of open deals closing within
    /// ForecastWindowDays, whatever that window is set to.
    /// </summary>
    public decimal Forecast30Days { get; private set; }

    /// <summary>
    /// A percentage from 0 to 100 rather than a fraction. It is set from won and lost counts in
    /// LoadPipelineCardAsync.
    /// </summary>
    public decimal WinRate { get; private set; }

    /// <summary>
    /// Open opportunities whose last update is at least StalledDealsThresholdDays old, measured
    /// against cachedNowUtc.
    /// </summary>
    public int StalledOpportunityCount { get; private set; }

    public int OverdueActivityCount { get; private set; }

    public int DueTodayCount { get; private set; }

    /// <summary>
    /// User-configurable forecast window (in days) for the headline "Forecast (30d)"
    /// KPI. Default 30.
    /// </summary>
    public int ForecastWindowDays
    {
        get => forecastWindowDays;
        set
        {
            // Out-of-range input is pulled into 1 to 3650, so 0 becomes 1 and 5000 becomes 3650.
            // SetProperty returning false (same value) skips the label update, the recalculation
            // and the save.
            var clamped = Math.Clamp(value, 1, 3650);
            if (SetProperty(ref forecastWindowDays, clamped))
            {
                OnPropertyChanged(nameof(ForecastWindowLabel));
                RecalculateForecast();
                // The save is started without being awaited, so the setter returns at once. Each
                // accepted change triggers its own load-then-save of preferences.
                _ = SaveThresholdPreferencesAsync();
            }
        }
    }

    /// <summary>
    /// User-configurable threshold (in days) after which an Open opportunity is
    /// considered "stalled" (no update for this many days). Default 14.
    /// </summary>
    public int StalledDealsThresholdDays
    {
        get => stalledDealsThresholdDays;
        set
        {
            // Same 1 to 3650 clamp as the forecast window. A change re-filters the at-risk list
            // from cache and resets that list to page 1.
            var clamped = Math.Clamp(value, 1, 3650);
            if (SetProperty(ref stalledDealsThresholdDays, clamped))
            {
                OnPropertyChanged(nameof(StalledDealsLabel));
                RecalculateStalledAndAtRisk();
                _ = SaveThresholdPreferencesAsync();
            }
        }
    }

    /// <summary>
    /// "C0" formats as currency in the current culture with no decimals, so 12345.67 shows as a
    /// whole amount.
    /// </summary>
    public string PipelineValueText => PipelineValue.ToString("C0");

    public string WeightedPipelineText => WeightedPipeline.ToString("C0");

    public string WonValueText => WonValue.ToString("C0");

    public string AverageDealSizeText => AverageDealSize.ToString("C0");

    public string Forecast30DaysText => Forecast30Days.ToString("C0");

    /// <summary>
    /// One decimal place, so a WinRate of 66.666 displays as "66.7%".
    /// </summary>
    public string WinRateText => $"{WinRate:0.0}%";

    public string LastRefreshedText => lastRefreshedAt.HasValue
        ? $"Updated {lastRefreshedAt.Value.ToLocalTime():MMM d, yyyy h:mm tt}"
        : "Not refreshed";

    /// <summary>
    /// Only 30, 90, 365 and 730 get named labels. Any other value, such as 45, produces "45-DAY
    /// FORECAST".
    /// </summary>
    public string ForecastWindowLabel => ForecastWindowDays switch
    {
        30 => "30-DAY FORECAST",
        90 => "QUARTERLY FORECAST",
        365 => "1-YEAR FORECAST",
        730 => "2-YEAR FORECAST",
        _ => $"{ForecastWindowDays}-DAY FORECAST",
    };

    /// <summary>
    /// The user-facing period label for the Recent Activity card, derived from the
    /// user's saved preference (e.g. "Last 1 Year", "Last 5 Years", "All Time").
    /// </summary>
    public string RecentActivityPeriodLabel => DashboardActivityPeriod.Describe(recentActivityYears);

    public string StalledDealsLabel => $"No update for {StalledDealsThresholdDays}+ days";

    /// <summary>
    /// IsRefreshing is re-raised only when the flag actually changes, which also re-evaluates the
    /// Refresh command's enabled state.
    /// </summary>
    public bool IsLoadingPipeline { get => isLoadingPipeline; private set { if (SetProperty(ref isLoadingPipeline, value)) RaiseIsRefreshingChanged(); } }

    public bool IsLoadingOverdueFollowUps { get => isLoadingOverdueFollowUps; private set { if (SetProperty(ref isLoadingOverdueFollowUps, value)) RaiseIsRefreshingChanged(); } }

    public bool IsLoadingUpcomingFollowUps { get => isLoadingUpcomingFollowUps; private set { if (SetProperty(ref isLoadingUpcomingFollowUps, value)) RaiseIsRefreshingChanged(); } }

    public bool IsLoadingRecentActivity { get => isLoadingRecentActivity; private set { if (SetProperty(ref isLoadingRecentActivity, value)) RaiseIsRefreshingChanged(); } }

    // Derived from the four card-level flags.
    public bool IsRefreshing => IsLoadingPipeline || IsLoadingOverdueFollowUps || IsLoadingUpcomingFollowUps || IsLoadingRecentActivity;

    /// <summary>
    /// IsRefreshing has no backing field, so every change to one of the four flags must come
    /// through here for bindings and the Refresh button to update.
    /// </summary>
    private void RaiseIsRefreshingChanged()
    {
        OnPropertyChanged(nameof(IsRefreshing));
        (RefreshCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    /// <summary>Rows shown per page of the overdue follow-ups list.</summary>
    public int OverdueFollowUpsPageSize
    {
        get => overdueFollowUpsPageSize;
        set
        {
            // Zero or negative sizes become 1. The field is then reset to page 1 directly,
            // bypassing the current-page setter's clamp and refresh, so the notifications are
            // raised by hand and the page is rebuilt exactly once.
            var clamped = Math.Max(1, value);
            if (!SetProperty(ref overdueFollowUpsPageSize, clamped))
            {
                return;
            }

            overdueFollowUpsCurrentPage = 1;
            OnPropertyChanged(nameof(OverdueFollowUpsCurrentPage));
            OnPropertyChanged(nameof(OverdueFollowUpsTotalPages));
            RefreshOverdueFollowUpsPage();
        }
    }

    /// <summary>One-based current page of the overdue follow-ups list.</summary>
    public int OverdueFollowUpsCurrentPage
    {
        get => overdueFollowUpsCurrentPage;
        set
        {
            // Clamped against the total for the current page size. With 3 pages, asking for 4
            // stores 3, and when the clamped value equals the stored one, no refresh happens.
            var clamped = Math.Clamp(value, 1, OverdueFollowUpsTotalPages);
            if (SetProperty(ref overdueFollowUpsCurrentPage, clamped))
            {
                RefreshOverdueFollowUpsPage();
            }
        }
    }

    /// <summary>
    /// An empty list still reports one page, so the 1..total clamp always has a valid range. For
    /// example, 12 rows at size 5 gives ceil(2.4) = 3 pages.
    /// </summary>
    public int OverdueFollowUpsTotalPages =>
        allOverdueFollowUps.Count == 0
            ? 1
            : (int)Math.Ceiling(allOverdueFollowUps.Count / (double)OverdueFollowUpsPageSize);

    public string OverdueFollowUpsPageRangeDisplay
    {
        get
        {
            if (allOverdueFollowUps.Count == 0)
            {
                return "No overdue follow-ups";
            }

            // For page 3, size 5 and 12 rows: start = 2*5 + 1 = 11 and end = min(15, 12) = 12, so
            // the display reads "Showing 11-12 of 12".
            var start = ((OverdueFollowUpsCurrentPage - 1) * OverdueFollowUpsPageSize) + 1;
            var end = Math.Min(OverdueFollowUpsCurrentPage * OverdueFollowUpsPageSize, allOverdueFollowUps.Count);
            return $"Showing {start:N0}-{end:N0} of {allOverdueFollowUps.Count:N0}";
        }
    }

    /// <summary>Rows shown per page of the upcoming follow-ups list.</summary>
    public int UpcomingFollowUpsPageSize
    {
        get => upcomingFollowUpsPageSize;
        set
        {
            // Same reset-to-page-1 pattern as the overdue list. Only the upcoming list is
            // affected.
            var clamped = Math.Max(1, value);
            if (!SetProperty(ref upcomingFollowUpsPageSize, clamped))
            {
                return;
            }

            upcomingFollowUpsCurrentPage = 1;
            OnPropertyChanged(nameof(UpcomingFollowUpsCurrentPage));
            OnPropertyChanged(nameof(UpcomingFollowUpsTotalPages));
            RefreshUpcomingFollowUpsPage();
        }
    }

    /// <summary>One-based current page of the upcoming follow-ups list.</summary>
    public int UpcomingFollowUpsCurrentPage
    {
        get => upcomingFollowUpsCurrentPage;
        set
        {
            // Clamped to 1..UpcomingFollowUpsTotalPages. An unchanged value skips the page
            // rebuild.
            var clamped = Math.Clamp(value, 1, UpcomingFollowUpsTotalPages);
            if (SetProperty(ref upcomingFollowUpsCurrentPage, clamped))
            {
                RefreshUpcomingFollowUpsPage();
            }
        }
    }

    /// <summary>
    /// For example, 7 upcoming rows at size 5 gives 2 pages, and 0 rows gives 1.
    /// </summary>
    public int UpcomingFollowUpsTotalPages =>
        allUpcomingFollowUps.Count == 0
            ? 1
            : (int)Math.Ceiling(allUpcomingFollowUps.Count / (double)UpcomingFollowUpsPageSize);

    public string UpcomingFollowUpsPageRangeDisplay
    {
        get
        {
            if (allUpcomingFollowUps.Count == 0)
            {
                return "No upcoming follow-ups";
            }

            // Page 2 at size 5 with 7 rows gives start 6 and end min(10, 7) = 7.
            var start = ((UpcomingFollowUpsCurrentPage - 1) * UpcomingFollowUpsPageSize) + 1;
            var end = Math.Min(UpcomingFollowUpsCurrentPage * UpcomingFollowUpsPageSize, allUpcomingFollowUps.Count);
            return $"Showing {start:N0}-{end:N0} of {allUpcomingFollowUps.Count:N0}";
        }
    }

    /// <summary>Rows shown per page of the recent activity list.</summary>
    public int RecentActivitiesPageSize
    {
        get => recentActivitiesPageSize;
        set
        {
            // Changing the size throws away the current position and returns to the first page.
            var clamped = Math.Max(1, value);
            if (!SetProperty(ref recentActivitiesPageSize, clamped))
            {
                return;
            }

            recentActivitiesCurrentPage = 1;
            OnPropertyChanged(nameof(RecentActivitiesCurrentPage));
            OnPropertyChanged(nameof(RecentActivitiesTotalPages));
            RefreshRecentActivitiesPage();
        }
    }

    /// <summary>One-based current page of the recent activity list.</summary>
    public int RecentActivitiesCurrentPage
    {
        get => recentActivitiesCurrentPage;
        set
        {
            // Clamped to the activity list's page count, which depends on how many activities
            // passed the period cutoff.
            var clamped = Math.Clamp(value, 1, RecentActivitiesTotalPages);
            if (SetProperty(ref recentActivitiesCurrentPage, clamped))
            {
                RefreshRecentActivitiesPage();
            }
        }
    }

    /// <summary>
    /// For example, 101 activities at size 20 gives ceil(5.05) = 6 pages.
    /// </summary>
    public int RecentActivitiesTotalPages =>
        allRecentActivities.Count == 0
            ? 1
            : (int)Math.Ceiling(allRecentActivities.Count / (double)RecentActivitiesPageSize);

    public string RecentActivitiesPageRangeDisplay
    {
        get
        {
            if (allRecentActivities.Count == 0)
            {
                return "No recent activity";
            }

            // Page 6 at size 20 with 101 rows gives start 101 and end min(120, 101) = 101.
            var start = ((RecentActivitiesCurrentPage - 1) * RecentActivitiesPageSize) + 1;
            var end = Math.Min(RecentActivitiesCurrentPage * RecentActivitiesPageSize, allRecentActivities.Count);
            return $"Showing {start:N0}-{end:N0} of {allRecentActivities.Count:N0}";
        }
    }

    /// <summary>Rows shown per page of the at-risk &amp; stalled opportunities list.</summary>
    public int AtRiskOpportunitiesPageSize
    {
        get => atRiskOpportunitiesPageSize;
        set
        {
            // The at-risk list is also reset to page 1 whenever the stalled threshold changes, not
            // only when its size changes.
            var clamped = Math.Max(1, value);
            if (!SetProperty(ref atRiskOpportunitiesPageSize, clamped))
            {
                return;
            }

            atRiskOpportunitiesCurrentPage = 1;
            OnPropertyChanged(nameof(AtRiskOpportunitiesCurrentPage));
            OnPropertyChanged(nameof(AtRiskOpportunitiesTotalPages));
            RefreshAtRiskOpportunitiesPage();
        }
    }

    /// <summary>One-based current page of the at-risk &amp; stalled opportunities list.</summary>
    public int AtRiskOpportunitiesCurrentPage
    {
        get => atRiskOpportunitiesCurrentPage;
        set
        {
            // Clamped against the count from the latest recalculation.
            var clamped = Math.Clamp(value, 1, AtRiskOpportunitiesTotalPages);
            if (SetProperty(ref atRiskOpportunitiesCurrentPage, clamped))
            {
                RefreshAtRiskOpportunitiesPage();
            }
        }
    }

    /// <summary>
    /// Counts rows that are stalled, past their expected close date, or both.
    /// </summary>
    public int AtRiskOpportunitiesTotalPages =>
        allAtRiskOpportunities.Count == 0
            ? 1
            : (int)Math.Ceiling(allAtRiskOpportunities.Count / (double)AtRiskOpportunitiesPageSize);

    public string AtRiskOpportunitiesPageRangeDisplay
    {
        get
        {
            if (allAtRiskOpportunities.Count == 0)
            {
                return "No at-risk or stalled opportunities";
            }

            // Page 1 at size 5 with 3 rows gives start 1 and end 3.
            var start = ((AtRiskOpportunitiesCurrentPage - 1) * AtRiskOpportunitiesPageSize) + 1;
            var end = Math.Min(AtRiskOpportunitiesCurrentPage * AtRiskOpportunitiesPageSize, allAtRiskOpportunities.Count);
            return $"Showing {start:N0}-{end:N0} of {allAtRiskOpportunities.Count:N0}";
        }
    }

    /// <summary>
    /// Loads all dashboard cards independently — each from its own service-layer
    /// workflow, with its own loading state and its own failure handling, so one
    /// service's failure doesn't blank the whole dashboard or hide which service
    /// failed. The Refresh command is disabled until every card has finished.
    /// </summary>
    public async Task LoadAsync()
    {
        // Returns without doing anything while any card from an earlier call is still loading.
        if (IsRefreshing)
        {
            return;
        }

        StatusText = "Loading CRM dashboard...";

        // Load thresholds from saved user preferences so the dashboard picks up any
        // value the user typed in Preferences or a previous session's dashboard
        // adjustments. Each card still uses its own cached value at filter time.
        var preferences = await userPreferencesService.LoadAsync();
        // Fields are assigned directly instead of through the setters, so loading preferences
        // neither re-saves them nor recalculates from a stale cache. The property notifications
        // are raised by hand, and the recalculation happens later in the pipeline loader.
        forecastWindowDays = Math.Clamp(preferences.DashboardForecastWindowDays, 1, 3650);
        stalledDealsThresholdDays = Math.Clamp(preferences.DashboardStalledDealsThresholdDays, 1, 3650);
        recentActivityYears = DashboardActivityPeriod.Normalize(preferences.DashboardRecentActivityYears);
        OnPropertyChanged(nameof(RecentActivityPeriodLabel));
        OnPropertyChanged(nameof(ForecastWindowDays));
        OnPropertyChanged(nameof(ForecastWindowLabel));
        OnPropertyChanged(nameof(StalledDealsThresholdDays));
        OnPropertyChanged(nameof(StalledDealsLabel));

        // The four loaders run concurrently. Because each one catches its own exceptions, this
        // await finishes normally even when a card failed, and the timestamp and status text are
        // still updated.
        await Task.WhenAll(
            LoadPipelineCardAsync(),
            LoadOverdueFollowUpsCardAsync(),
            LoadUpcomingFollowUpsCardAsync(),
            LoadRecentActivityCardAsync());

        lastRefreshedAt = DateTime.UtcNow;
        OnPropertyChanged(nameof(LastRefreshedText));
        StatusText = "CRM dashboard refreshed.";
    }

    private async Task LoadPipelineCardAsync()
    {
        // Set before the first await so that IsRefreshing turns true at once. The finally block
        // clears it whether the load succeeds or fails.
        IsLoadingPipeline = true;
        try
        {
            // Cache raw opportunities so threshold changes can re-filter without a
            // round-trip to the business / opportunity services.
            var nowUtc = DateTime.UtcNow;
            var stats = await businessService.GetDashboardStatsAsync();
            var businessNames = await businessService.GetBusinessNamesAsync();
            var opportunities = await opportunityService.GetAllAsync();
            // The same nowUtc is passed to the activity summary and later stored in cachedNowUtc,
            // so the counts and the threshold calculations share one reference time.
            var activitySummary = await crmService.GetActivitySummaryAsync(nowUtc);

            BusinessStats = stats;
            // Status matching ignores case. Opportunities with any status other than Open, Won or
            // Lost are left out of all three groups but still count in the stage metrics below.
            cachedOpenOpportunities = opportunities.Where(x => string.Equals(x.Status, "Open", StringComparison.OrdinalIgnoreCase)).ToArray();
            var wonOpportunities = opportunities.Where(x => string.Equals(x.Status, "Won", StringComparison.OrdinalIgnoreCase)).ToArray();
            var lostOpportunities = opportunities.Where(x => string.Equals(x.Status, "Lost", StringComparison.OrdinalIgnoreCase)).ToArray();
            // The caches are assigned before RecalculateForecast and RecalculateStalledAndAtRisk
            // run, because both read only these fields.
            cachedBusinessNames = businessNames;
            cachedNowUtc = nowUtc;

            OpenOpportunityCount = cachedOpenOpportunities.Length;
            PipelineValue = cachedOpenOpportunities.Sum(x => x.EstimatedValue);
            // Probability is a percentage, so a 10,000 deal at 25 contributes 10,000 * 25 / 100 =
            // 2,500.
            WeightedPipeline = cachedOpenOpportunities.Sum(x => x.EstimatedValue * x.Probability / 100m);
            WonValue = wonOpportunities.Sum(x => x.EstimatedValue);
            // Average throws on an empty sequence, hence the explicit zero when nothing has been
            // won.
            AverageDealSize = wonOpportunities.Length > 0
                ? wonOpportunities.Average(x => x.EstimatedValue)
                : 0m;

            // Open deals are excluded from the rate. For example, 3 won and 1 lost gives 300 / 4 =
            // 75.
            var decidedCount = wonOpportunities.Length + lostOpportunities.Length;
            WinRate = decidedCount > 0
                ? (wonOpportunities.Length * 100m) / decidedCount
                : 0m;

            OverdueActivityCount = activitySummary.OverdueCount;
            DueTodayCount = activitySummary.DueTodayCount;
            RecalculateForecast();
            RecalculateStalledAndAtRisk();

            // Rows follow the order of the visible stage list and cover opportunities of every
            // status. Opportunities whose stage is not in that list appear in no row.
            Replace(
                StageMetrics,
                OpportunityStageLabels.Current.VisibleStages.Select(stage =>
                {
                    // Stage names are matched case-insensitively, and a stage with no
                    // opportunities still gets a row with zero count and value.
                    var items = opportunities.Where(x => string.Equals(x.Stage, stage, StringComparison.OrdinalIgnoreCase)).ToArray();
                    return new PipelineStageMetricRow
                    {
                        Stage = stage,
                        Count = items.Length,
                        Value = items.Sum(x => x.EstimatedValue),
                        WeightedValue = items.Sum(x => x.EstimatedValue * x.Probability / 100m)
                    };
                }));

            // Raised after every value is set, so bindings read a consistent set of numbers.
            RaisePipelineChanged();
        }
        catch (Exception ex)
        {
            // On failure, the figures keep whatever they held before, including any assigned
            // earlier in this attempt, and only the error dialog is shown.
            await dialogService.ShowErrorAsync(
                "CRM Dashboard Error",
                "The pipeline summary could not be loaded.",
                ex);
        }
        finally
        {
            IsLoadingPipeline = false;
        }
    }

    private async Task LoadOverdueFollowUpsCardAsync()
    {
        IsLoadingOverdueFollowUps = true;
        try
        {
            var nowUtc = DateTime.UtcNow;
            var businessNames = await businessService.GetBusinessNamesAsync();
            // int.MaxValue asks for every overdue follow-up, because paging is done here in memory
            // rather than by the service.
            var overdue = await crmService.GetOverdueFollowUpsAsync(nowUtc, int.MaxValue);

            allOverdueFollowUps.Clear();
            allOverdueFollowUps.AddRange(overdue.Select(x => ToFollowUpRow(x, businessNames)));
            // Each reload returns the list to page 1. Setting the field directly avoids clamping
            // against the page count and a second page rebuild.
            overdueFollowUpsCurrentPage = 1;
            OnPropertyChanged(nameof(OverdueFollowUpsCurrentPage));
            OnPropertyChanged(nameof(OverdueFollowUpsTotalPages));
            RefreshOverdueFollowUpsPage();
        }
        catch (Exception ex)
        {
            await dialogService.ShowErrorAsync(
                "CRM Dashboard Error",
                "Overdue follow-ups could not be loaded.",
                ex);
        }
        finally
        {
            IsLoadingOverdueFollowUps = false;
        }
    }

    private void RefreshOverdueFollowUpsPage()
    {
        var offset = (OverdueFollowUpsCurrentPage - 1) * OverdueFollowUpsPageSize;
        Replace(OverdueFollowUps, allOverdueFollowUps.Skip(offset).Take(OverdueFollowUpsPageSize));
        OnPropertyChanged(nameof(OverdueFollowUpsPageRangeDisplay));
        (OverdueFollowUpsFirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OverdueFollowUpsPreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OverdueFollowUpsNextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OverdueFollowUpsLastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private async Task LoadUpcomingFollowUpsCardAsync()
    {
        IsLoadingUpcomingFollowUps = true;
        try
        {
            var nowUtc = DateTime.UtcNow;
            var businessNames = await businessService.GetBusinessNamesAsync();
            // The window runs from now to exactly seven days ahead, taken from the same nowUtc.
            var upcoming = await crmService.GetUpcomingFollowUpsAsync(nowUtc, nowUtc.AddDays(7), int.MaxValue);

            allUpcomingFollowUps.Clear();
            allUpcomingFollowUps.AddRange(upcoming.Select(x => ToFollowUpRow(x, businessNames)));
            upcomingFollowUpsCurrentPage = 1;
            OnPropertyChanged(nameof(UpcomingFollowUpsCurrentPage));
            OnPropertyChanged(nameof(UpcomingFollowUpsTotalPages));
            RefreshUpcomingFollowUpsPage();
        }
        catch (Exception ex)
        {
            await dialogService.ShowErrorAsync(
                "CRM Dashboard Error",
                "Upcoming follow-ups could not be loaded.",
                ex);
        }
        finally
        {
            IsLoadingUpcomingFollowUps = false;
        }
    }

    private void RefreshUpcomingFollowUpsPage()
    {
        var offset = (UpcomingFollowUpsCurrentPage - 1) * UpcomingFollowUpsPageSize;
        Replace(UpcomingFollowUps, allUpcomingFollowUps.Skip(offset).Take(UpcomingFollowUpsPageSize));
        OnPropertyChanged(nameof(UpcomingFollowUpsPageRangeDisplay));
        (UpcomingFollowUpsFirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (UpcomingFollowUpsPreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (UpcomingFollowUpsNextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (UpcomingFollowUpsLastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private async Task LoadRecentActivityCardAsync()
    {
        IsLoadingRecentActivity = true;
        try
        {
            var businessNames = await businessService.GetBusinessNamesAsync();
            // Fetch every activity, then keep only those inside the user's chosen period.
            var activities = await crmService.SearchActivitiesAsync(new ActivityQuery { Take = int.MaxValue });
            // A null cutoff means no period limit, and every fetched activity is kept.
            var cutoff = DashboardActivityPeriod.CutoffUtc(recentActivityYears, DateTime.UtcNow);
            if (cutoff.HasValue)
            {
                // Activities exactly at the cutoff are kept, since the comparison is inclusive.
                activities = activities.Where(x => x.ActivityAt >= cutoff.Value).ToList();
            }

            allRecentActivities.Clear();
            allRecentActivities.AddRange(activities.Select(x => new DashboardActivityRow
            {
                BusinessName = businessNames.GetValueOrDefault(x.BusinessId, $"Business #{x.BusinessId}"),
                Type = x.Type,
                Subject = x.Subject,
                Description = x.Description,
                ActivityAt = x.ActivityAt
            }));
            recentActivitiesCurrentPage = 1;
            OnPropertyChanged(nameof(RecentActivitiesCurrentPage));
            OnPropertyChanged(nameof(RecentActivitiesTotalPages));
            RefreshRecentActivitiesPage();
        }
        catch (Exception ex)
        {
            await dialogService.ShowErrorAsync(
                "CRM Dashboard Error",
                "Recent activity could not be loaded.",
                ex);
        }
        finally
        {
            IsLoadingRecentActivity = false;
        }
    }

    private void RefreshRecentActivitiesPage()
    {
        var offset = (RecentActivitiesCurrentPage - 1) * RecentActivitiesPageSize;
        Replace(RecentActivities, allRecentActivities.Skip(offset).Take(RecentActivitiesPageSize));
        OnPropertyChanged(nameof(RecentActivitiesPageRangeDisplay));
        (RecentActivitiesFirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RecentActivitiesPreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RecentActivitiesNextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RecentActivitiesLastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-sums only the forecast value from the cached opportunities — no DB round-trip.
    /// Called when <see cref="ForecastWindowDays"/> changes in the dashboard.
    /// </summary>
    private void RecalculateForecast()
    {
        // The window starts at midnight UTC of the snapshot day and ends N days later, exclusive.
        // With N = 30, close dates from day 0 through day 29 count. A null ExpectedCloseDate fails
        // both lifted comparisons and is left out.
        Forecast30Days = cachedOpenOpportunities
            .Where(x => x.ExpectedCloseDate >= cachedNowUtc.Date &&
                        x.ExpectedCloseDate < cachedNowUtc.Date.AddDays(ForecastWindowDays))
            .Sum(x => x.EstimatedValue * x.Probability / 100m);

        // RaisePipelineChanged covers these after a full load, but a window change calls only this
        // method, so it must raise its own notifications.
        OnPropertyChanged(nameof(Forecast30Days));
        OnPropertyChanged(nameof(Forecast30DaysText));
    }

    /// <summary>
    /// Re-derives <see cref="StalledOpportunityCount"/> and the At-Risk &amp;
    /// Stalled Deals card contents from the cached opportunities using the
    /// current threshold. Called when <see cref="StalledDealsThresholdDays"/>
    /// changes — no DB round-trip.
    /// </summary>
    private void RecalculateStalledAndAtRisk()
    {
        var now = cachedNowUtc;
        var thresholdDays = StalledDealsThresholdDays;

        // TotalDays is fractional, so with a threshold of 14 an opportunity updated 13.9 days ago
        // is not counted, while one updated 14.0 days ago is.
        StalledOpportunityCount = cachedOpenOpportunities.Count(
            x => (now - x.UpdatedAt).TotalDays >= thresholdDays);
        OnPropertyChanged(nameof(StalledOpportunityCount));

        allAtRiskOpportunities.Clear();
        // A row qualifies when it is stalled or its expected close date is before the snapshot
        // day. The longest-untouched rows come first, and ties are broken by earlier close date,
        // with null dates sorting ahead of any date.
        allAtRiskOpportunities.AddRange(cachedOpenOpportunities
            .Where(x => (now - x.UpdatedAt).TotalDays >= thresholdDays ||
                       (x.ExpectedCloseDate.HasValue && x.ExpectedCloseDate.Value < now.Date))
            .OrderByDescending(x => (now - x.UpdatedAt).TotalDays)
            .ThenBy(x => x.ExpectedCloseDate)
            .Select(x =>
            {
                var isStalled = (now - x.UpdatedAt).TotalDays >= thresholdDays;
                var hasOverdueAction = x.ExpectedCloseDate.HasValue && x.ExpectedCloseDate.Value < now.Date;
                // An overdue close date takes precedence in the label, and being stalled as well
                // adds "+ Stalled".
                var reason = hasOverdueAction
                    ? (isStalled ? "At-Risk + Stalled" : "At-Risk")
                    : isStalled ? "Stalled" : "";

                return new AtRiskOpportunityRow
                {
                    OpportunityId = x.Id,
                    OpportunityName = x.Name,
                    BusinessName = cachedBusinessNames.GetValueOrDefault(x.BusinessId, $"Business #{x.BusinessId}"),
                    Stage = x.Stage,
                    Owner = string.IsNullOrWhiteSpace(x.AssignedUser) ? "Unassigned" : x.AssignedUser,
                    Value = x.EstimatedValue,
                    DaysInStage = Math.Max(0, (int)(now - x.UpdatedAt).TotalDays),
                    ExpectedCloseDate = x.ExpectedCloseDate,
                    Reason = reason
                };
            }));
        // Runs after both full loads and threshold changes, so the list always reopens on its
        // first page.
        atRiskOpportunitiesCurrentPage = 1;
        OnPropertyChanged(nameof(AtRiskOpportunitiesCurrentPage));
        OnPropertyChanged(nameof(AtRiskOpportunitiesTotalPages));
        RefreshAtRiskOpportunitiesPage();
    }

    private void RefreshAtRiskOpportunitiesPage()
    {
        // Page 1 at size 5 skips 0 rows and takes 5, and page 3 skips 10.
        var offset = (AtRiskOpportunitiesCurrentPage - 1) * AtRiskOpportunitiesPageSize;
        Replace(AtRiskOpportunities, allAtRiskOpportunities.Skip(offset).Take(AtRiskOpportunitiesPageSize));
        OnPropertyChanged(nameof(AtRiskOpportunitiesPageRangeDisplay));
        (AtRiskOpportunitiesFirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AtRiskOpportunitiesPreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AtRiskOpportunitiesNextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AtRiskOpportunitiesLastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The current preferences are loaded first so that only the two thresholds are overwritten and
    /// other saved settings are written back unchanged.
    /// </summary>
    private async Task SaveThresholdPreferencesAsync()
    {
        var preferences = await userPreferencesService.LoadAsync();
        preferences.DashboardForecastWindowDays = ForecastWindowDays;
        preferences.DashboardStalledDealsThresholdDays = StalledDealsThresholdDays;
        await userPreferencesService.SaveAsync(preferences);
    }

    /// <summary>
    /// Maps a service-layer <see cref="BusinessFollowUp"/> to the grid row shape,
    /// resolving the business name and normalising the owner fallback.
    /// </summary>
    private static DashboardFollowUpRow ToFollowUpRow(
        BusinessFollowUp followUp,
        IReadOnlyDictionary<int, string> businessNames) =>
        new()
        {
            BusinessId = followUp.BusinessId,
            BusinessName = businessNames.GetValueOrDefault(followUp.BusinessId, $"Business #{followUp.BusinessId}"),
            Type = followUp.Type,
            Subject = followUp.Subject,
            Owner = string.IsNullOrWhiteSpace(followUp.AssignedTo) ? "Unassigned" : followUp.AssignedTo,
            DueAt = followUp.DueAt
        };

    /// <summary>
    /// Clears the collection and adds items one at a time, so bound views see a reset followed by
    /// one add per item. The items sequence is enumerated only at this point.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Besides the figures and their text forms, this also raises the threshold values and labels,
    /// so the view picks up preferences loaded at the start of LoadAsync once the pipeline card
    /// finishes.
    /// </summary>
    private void RaisePipelineChanged()
    {
        OnPropertyChanged(nameof(BusinessStats));
        OnPropertyChanged(nameof(OpenOpportunityCount));
        OnPropertyChanged(nameof(PipelineValue));
        OnPropertyChanged(nameof(WeightedPipeline));
        OnPropertyChanged(nameof(WonValue));
        OnPropertyChanged(nameof(AverageDealSize));
        OnPropertyChanged(nameof(Forecast30Days));
        OnPropertyChanged(nameof(WinRate));
        OnPropertyChanged(nameof(StalledOpportunityCount));
        OnPropertyChanged(nameof(OverdueActivityCount));
        OnPropertyChanged(nameof(DueTodayCount));
        OnPropertyChanged(nameof(PipelineValueText));
        OnPropertyChanged(nameof(WeightedPipelineText));
        OnPropertyChanged(nameof(WonValueText));
        OnPropertyChanged(nameof(AverageDealSizeText));
        OnPropertyChanged(nameof(Forecast30DaysText));
        OnPropertyChanged(nameof(WinRateText));
        OnPropertyChanged(nameof(ForecastWindowDays));
        OnPropertyChanged(nameof(ForecastWindowLabel));
        OnPropertyChanged(nameof(StalledDealsThresholdDays));
        OnPropertyChanged(nameof(StalledDealsLabel));
    }
}
