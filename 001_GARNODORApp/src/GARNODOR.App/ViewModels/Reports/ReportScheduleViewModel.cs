/*
 * Holds the editable delivery schedule and send history for one report type, keyed by the
 * reportType string. LoadAsync copies the stored schedule into the Selected properties, then fills
 * the recipients summary and the history. SaveAsync checks for recipients only when the schedule
 * is enabled, while SendNowAsync always checks; both then run their work through ExecuteBusyAsync.
 * History comes from one call of up to 500 records, and paging only slices that cached list into
 * SendHistoryPageItems ten at a time. The email itself is sent by the owning report through the
 * sendNow delegate.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Reports;

public sealed class ReportScheduleViewModel : AsyncOperationViewModel
{
    private readonly string reportType;
    private readonly IReportScheduleSettingsService scheduleService;
    private readonly IUserPreferencesService userPreferencesService;
    private readonly IReportSendHistoryService sendHistoryService;
    /// <summary>
    /// Supplied by the owning report to run the query and the email send. It is invoked only from
    /// SendNowAsync, after the recipient check passes.
    /// </summary>
    private readonly Func<Task> sendNow;
    private readonly IApplicationDialogService dialogs;
    private ScheduleFrequency selectedFrequency;
    private int selectedHour;
    private DayOfWeek selectedDayOfWeek;
    private int selectedDayOfMonth;
    private string selectedDateRangePreset;
    private string recipientsSummary;
    private string scheduleStatusMessage;
    //why: one full send history initially; the Pagination region pages over the cached list (no repeat query)
    private const int HistoryFetchCap = 500;
    private const int HistoryPageSize = 10;
    /// <summary>
    /// Result of the last history fetch. Paging reads only this list, and RefreshHistoryAsync
    /// replaces it as a whole.
    /// </summary>
    private List<ReportSendRecord> allHistory = [];
    private int currentHistoryPage = 1;

    public ReportScheduleViewModel(
        string reportType,
        string reportDisplayName,
        IReportScheduleSettingsService scheduleService,
        IUserPreferencesService userPreferencesService,
        IReportSendHistoryService sendHistoryService,
        Func<Task> sendNow,
        IApplicationDialogService dialogs)
        : base(dialogs)
    {
        this.reportType = reportType;
        ReportDisplayName = reportDisplayName;
        this.scheduleService = scheduleService;
        this.userPreferencesService = userPreferencesService;
        this.sendHistoryService = sendHistoryService;
        this.sendNow = sendNow;
        this.dialogs = dialogs;

        AvailableFrequencies = Enum.GetValues<ScheduleFrequency>();
        AvailableDaysOfWeek = Enum.GetValues<DayOfWeek>();
        AvailableDaysOfMonth = Enumerable.Range(ReportScheduleCalculator.MinDayOfMonth, ReportScheduleCalculator.MaxDayOfMonth).ToList();
        // One label per hour, so a label's index equals its hour of day, 0 to 23. For example, 13
        // formats as 1:00 PM in an English culture.
        HourOptions = Enumerable.Range(0, 24).Select(h =>
        {
            var time = DateTime.Today.AddHours(h);
            return time.ToString("h:mm tt");
        }).ToList();
        DateRangePresetOptions = ReportDateRangePresets.Options;
        SendHistoryPageItems = [];

        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        SendNowCommand = new RelayCommand(async _ => await SendNowAsync());
        // The predicates disable First and Previous on page 1, and Next and Last on the last page.
        // RefreshHistoryPageItems re-raises them after each rebuild.
        FirstHistoryPageCommand = new RelayCommand(_ => CurrentHistoryPage = 1, _ => CurrentHistoryPage > 1);
        PreviousHistoryPageCommand = new RelayCommand(_ => CurrentHistoryPage--, _ => CurrentHistoryPage > 1);
        NextHistoryPageCommand = new RelayCommand(_ => CurrentHistoryPage++, _ => CurrentHistoryPage < TotalHistoryPages);
        LastHistoryPageCommand = new RelayCommand(_ => CurrentHistoryPage = TotalHistoryPages, _ => CurrentHistoryPage < TotalHistoryPages);
    }

    public string ReportDisplayName { get; }

    public IReadOnlyList<ScheduleFrequency> AvailableFrequencies { get; }
    public IReadOnlyList<DayOfWeek> AvailableDaysOfWeek { get; }
    public IReadOnlyList<int> AvailableDaysOfMonth { get; }
    public IReadOnlyList<string> HourOptions { get; }

    public ScheduleFrequency SelectedFrequency
    {
        get => selectedFrequency;
        set
        {
            // SetProperty returns true only on a real change. IsWeekly and IsMonthly derive from
            // the frequency and have no setters, so their change is announced here.
            if (SetProperty(ref selectedFrequency, value))
            {
                OnPropertyChanged(nameof(IsWeekly));
                OnPropertyChanged(nameof(IsMonthly));
            }
        }
    }

    public bool IsWeekly => SelectedFrequency == ScheduleFrequency.Weekly;
    public bool IsMonthly => SelectedFrequency == ScheduleFrequency.Monthly;

    public int SelectedHour
    {
        get => selectedHour;
        set => SetProperty(ref selectedHour, value);
    }

    public DayOfWeek SelectedDayOfWeek
    {
        get => selectedDayOfWeek;
        set => SetProperty(ref selectedDayOfWeek, value);
    }

    public int SelectedDayOfMonth
    {
        get => selectedDayOfMonth;
        set => SetProperty(ref selectedDayOfMonth, value);
    }

    public IReadOnlyList<string> DateRangePresetOptions { get; }

    public string SelectedDateRangePreset
    {
        get => selectedDateRangePreset;
        set => SetProperty(ref selectedDateRangePreset, value);
    }

    public string RecipientsSummary
    {
        get => recipientsSummary;
        set => SetProperty(ref recipientsSummary, value);
    }

    public string ScheduleStatusMessage
    {
        get => scheduleStatusMessage;
        set => SetProperty(ref scheduleStatusMessage, value);
    }

    //why: the Pagination region binds to a single 10-row page of cached history (no extra query per page turn)
    public ObservableCollection<ReportSendRecord> SendHistoryPageItems { get; }

    public ICommand SaveCommand { get; }
    public ICommand SendNowCommand { get; }

    public ICommand FirstHistoryPageCommand { get; }
    public ICommand PreviousHistoryPageCommand { get; }
    public ICommand NextHistoryPageCommand { get; }
    public ICommand LastHistoryPageCommand { get; }

    //why: setting the page clamps it and rebuilds the 10 rows in SendHistoryPageItems
    public int CurrentHistoryPage
    {
        get => currentHistoryPage;
        set
        {
            // TotalHistoryPages is at least 1, so the clamp range is valid even with no history.
            // With 23 records (3 pages), setting 5 stores 3 and Previous from page 1 stores 1. If
            // the clamped value equals the current page, SetProperty reports no change and no
            // rebuild runs.
            var clamped = Math.Clamp(value, 1, TotalHistoryPages);
            if (SetProperty(ref currentHistoryPage, clamped))
            {
                RefreshHistoryPageItems();
            }
        }
    }

    /// <summary>
    /// Rounds up: 23 records / 10 = 2.3, so 3 pages. An empty history still counts as one page.
    /// </summary>
    public int TotalHistoryPages => allHistory.Count == 0
        ? 1
        : (int)Math.Ceiling(allHistory.Count / (double)HistoryPageSize);

    public string HistoryPageRangeDisplay
    {
        get
        {
            if (allHistory.Count == 0)
            {
                return "No sends recorded yet.";
            }

            // Page 3 of 23 records gives start 21 and end min(30, 23) = 23, so "Showing 21-23 of
            // 23".
            var start = ((CurrentHistoryPage - 1) * HistoryPageSize) + 1;
            var end = Math.Min(CurrentHistoryPage * HistoryPageSize, allHistory.Count);
            return $"Showing {start:N0}-{end:N0} of {allHistory.Count:N0}";
        }
    }

    public void RefreshHistoryIfVisible()
    {
        // Starts the refresh without awaiting it, so the caller returns before the history
        // arrives.
        _ = RefreshHistoryAsync(CancellationToken.None);
    }

    public async Task LoadAsync()
    {
        try
        {
            var settings = await scheduleService.LoadAsync().ConfigureAwait(true);
            var schedule = settings.GetOrCreate(reportType);

            SelectedFrequency = schedule.Frequency;
            SelectedHour = schedule.HourOfDay;
            SelectedDayOfWeek = schedule.DayOfWeek;
            SelectedDayOfMonth = schedule.DayOfMonth;
            SelectedDateRangePreset = schedule.DateRangePreset;
            ScheduleStatusMessage = ReportScheduleCalculator.Describe(schedule);

            // Recipients are summarized before history loads. If the settings load or either
            // refresh throws, the catch below swallows it and skips the later steps. Values
            // already assigned stay in place.
            await RefreshRecipientsSummaryAsync(CancellationToken.None).ConfigureAwait(true);
            await RefreshHistoryAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            // non-fatal: leave defaults showing if anything above fails
        }
    }

    public async Task SaveAsync()
    {
        // A Disabled schedule may be saved with no recipients. Any other frequency is refused
        // while the parsed list is empty, and nothing is written.
        if (SelectedFrequency != ScheduleFrequency.Disabled)
        {
            //why: an enabled schedule has no one to send to until recipients are configured; say so plainly here
            var siteSettings = await userPreferencesService.LoadAsync().ConfigureAwait(true);
            var recipients = ReportRecipientParser.Parse(siteSettings.ReportRecipientEmails);
            if (recipients.Count == 0)
            {
                RecipientsSummary = "No recipients configured yet -- add them under Settings > Report Email Recipients.";
                ScheduleStatusMessage = "Not saved: add report recipients under Settings > Report Email Recipients first, then click Save Schedule.";
                await dialogs.ShowWarningAsync(NoRecipientsTitle, NoRecipientsMessage).ConfigureAwait(true);
                return;
            }
        }

        // Settings are reloaded here and only this report's entry is changed before the whole
        // object is saved. Entries for other report types are written back as just read.
        await ExecuteBusyAsync(
            "Saving schedule...",
            async token =>
            {
                var settings = await scheduleService.LoadAsync(token).ConfigureAwait(true);
                var schedule = settings.GetOrCreate(reportType);
                schedule.Frequency = SelectedFrequency;
                schedule.HourOfDay = SelectedHour;
                schedule.DayOfWeek = SelectedDayOfWeek;
                schedule.DayOfMonth = SelectedDayOfMonth;
                schedule.DateRangePreset = SelectedDateRangePreset;
                await scheduleService.SaveAsync(settings, token).ConfigureAwait(true);

                // Runs only if SaveAsync returned, so a throw leaves the previous description
                // showing.
                ScheduleStatusMessage = ReportScheduleCalculator.Describe(schedule);
                await RefreshRecipientsSummaryAsync(token).ConfigureAwait(true);
            },
            reloadOnSuccess: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Used on the Save path. The Send Now path uses SendNowNoRecipientsMessage, which differs only
    /// in the button named in step 2.
    /// </summary>
    internal const string NoRecipientsTitle = "Add report recipients first";

    internal const string NoRecipientsMessage = "This schedule has no one to send the report to yet.\n\n"
        + "1. Go to Settings > Report Email Recipients and add at least one email address, then save.\n"
        + "2. Come back to this report and click Save Schedule again.\n\n"
        + "Settings is available to Admin users.";

    internal const string SendNowNoRecipientsMessage = "There is no one to send this report to yet.\n\n"
        + "1. Go to Settings > Report Email Recipients and add at least one email address, then save.\n"
        + "2. Come back to this report and click Send Now again.\n\n"
        + "Settings is available to Admin users.";

    /// <summary>
    /// Unlike SaveAsync, this check runs whatever frequency is selected, because a manual send
    /// needs addresses even while the schedule is disabled.
    /// </summary>
    private async Task SendNowAsync()
    {
        var siteSettings = await userPreferencesService.LoadAsync().ConfigureAwait(true);
        var recipients = ReportRecipientParser.Parse(siteSettings.ReportRecipientEmails);
        if (recipients.Count == 0)
        {
            RecipientsSummary = "No recipients configured yet -- add them under Settings > Report Email Recipients.";
            await dialogs.ShowWarningAsync(NoRecipientsTitle, SendNowNoRecipientsMessage).ConfigureAwait(true);
            return;
        }

        await ExecuteBusyAsync(
            "Sending report now...",
            async token =>
            {
                // The delegate queries rows, sends, and writes the outcome to
                // ScheduleStatusMessage. History is then refetched so a record from this send can
                // appear, and the pager returns to page 1.
                await sendNow().ConfigureAwait(true);
                await RefreshHistoryAsync(token).ConfigureAwait(true);
            },
            reloadOnSuccess: true).ConfigureAwait(true);
    }

    private async Task RefreshRecipientsSummaryAsync(CancellationToken cancellationToken)
    {
        var settings = await userPreferencesService.LoadAsync(cancellationToken).ConfigureAwait(true);
        var recipients = ReportRecipientParser.Parse(settings.ReportRecipientEmails);
        RecipientsSummary = recipients.Count == 0
            ? "No recipients configured yet -- add them under Settings > Report Email Recipients."
            : "Sends to: " + string.Join(", ", recipients);
    }

    private async Task RefreshHistoryAsync(CancellationToken cancellationToken)
    {
        var history = await sendHistoryService.GetHistoryAsync(reportType, HistoryFetchCap, cancellationToken).ConfigureAwait(true);
        // A List from the service is kept as the same instance; any other sequence is copied into
        // a new List.
        allHistory = history as List<ReportSendRecord> ?? [.. history];

        // The field is set directly and both notifications are raised by hand. The setter skips
        // the rebuild when the page is already 1, and TotalHistoryPages has no setter to announce
        // a new count.
        currentHistoryPage = 1;
        OnPropertyChanged(nameof(CurrentHistoryPage));
        OnPropertyChanged(nameof(TotalHistoryPages));
        RefreshHistoryPageItems();
    }

    private void RefreshHistoryPageItems()
    {
        SendHistoryPageItems.Clear();
        // Page 2 skips 10 records and takes up to 10, that is records 11 to 20; the last page may
        // hold fewer.
        foreach (var record in allHistory.Skip((CurrentHistoryPage - 1) * HistoryPageSize).Take(HistoryPageSize))
        {
            SendHistoryPageItems.Add(record);
        }

        // The range label and all four pager commands depend on the page and the count, so they
        // refresh after every rebuild.
        OnPropertyChanged(nameof(HistoryPageRangeDisplay));
        (FirstHistoryPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviousHistoryPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextHistoryPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LastHistoryPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
