/*
 * Acts as the shell view model for the main window: it builds every page view model once, wires
 * their events to one another, and swaps CurrentView as the user navigates. Startup runs through
 * LoadAsync. It applies the signed-in account's preferences, resumes the saved workspace, warms up
 * other pages in the background, then starts the background dispatchers. The update bar and
 * edition-message banner are painted from results cached in fields, so a settings change can
 * repaint them without a new server check. The command palette is rebuilt from fixed workspace
 * entries, Smart Lists and recently opened businesses, then filtered by the typed query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Helpers;
using GARNODOR.App.Navigation;
using GARNODOR.App.Services;
using GARNODOR.App.ViewModels.Businesses;
using GARNODOR.App.ViewModels.DataExport;
using GARNODOR.App.ViewModels.DataStudio;
using GARNODOR.App.ViewModels.DirectMail;
using GARNODOR.App.ViewModels.Help;
using GARNODOR.App.ViewModels.Identity;
using GARNODOR.App.ViewModels.Import;
using GARNODOR.App.ViewModels.Marketing;
using GARNODOR.App.ViewModels.Opportunities;
using GARNODOR.App.ViewModels.Reports;
using GARNODOR.App.ViewModels.Segmentation;
using GARNODOR.App.ViewModels.Shell;
using GARNODOR.App.Views.Identity;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;
using GARNODOR.Data;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Export;
using GARNODOR.Services.Importing.Mapping;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Marketing.DirectMail;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Licensing;
using GARNODOR.Services.Marketing;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Segmentation;
using GARNODOR.Services.Settings;
using GARNODOR.Services.Updates;

namespace GARNODOR.App.ViewModels;

/// <summary>
/// Page view models are long-lived: each is created once in the constructor and reused, so
/// switching pages never rebuilds their state. The exception is the import wizard, which gets a
/// fresh session each time.
/// </summary>
public class MainViewModel : ViewModelBase
{
    private readonly INavigationService navigationService;
    private object currentView;
    /// <summary>
    /// Remembers where the user came from when a business profile is opened, so the profile's Back
    /// can return there. It is null when there is nowhere to go back to.
    /// </summary>
    private object previousViewBeforeBusinessProfile;
    /// <summary>
    /// Page name paired with previousViewBeforeBusinessProfile; restored with it on Back and
    /// cleared with it afterwards.
    /// </summary>
    private string previousPageNameBeforeBusinessProfile;
    private readonly IApplicationDialogService applicationDialogService;
    private readonly IImportWizardSessionFactory importWizardSessionFactory;
    /// <summary>
    /// The import session whose wizard is currently shown. A finishing session clears it only if it
    /// is still this one, so a newer session is never dropped by an older one finishing.
    /// </summary>
    private ImportWizardSession activeImportSession;
    private readonly IUserPreferencesService userPreferencesService;
    private readonly IBusinessService businessService;
    private readonly IThemeService themeService;
    private readonly IScheduledCampaignDispatcherService scheduledCampaignDispatcherService;
    private readonly INotificationCenterService notificationCenterService;
    private readonly IScheduledReportDispatcherService scheduledReportDispatcherService;
    private readonly IBackupDispatcherService backupDispatcherService;
    private readonly IUserAccountService userAccountService;
    private readonly ICurrentUserService currentUserService;
    private readonly ILoginHistoryRepository loginHistoryRepository;
    private readonly IUpdateCheckService updateCheckService;
    private readonly ILicenseService licenseService;
    private readonly ITrackingAutoSyncService trackingAutoSyncService;
    private bool isUpdateAvailable;
    private bool isNewReleaseAvailable;
    private bool isUpgradeOfferAvailable;
    /// <summary>
    /// Last update-check and upgrade-offer results, with the licensed major version they were
    /// computed against. ApplyUpdateBar repaints from these, which lets a settings toggle redraw
    /// the bar without querying the server again.
    /// </summary>
    private Core.Updates.UpdateCheckResult lastUpdateCheck;
    private Core.Updates.UpgradeOfferInfo lastUpgradeOffer;
    private int? lastLicensedMajor;
    /// <summary>
    /// Set by the bar's close button and never reset in this class. ApplyUpdateBar keeps the bar
    /// hidden while it is true, even after later checks.
    /// </summary>
    private bool isUpdateBarDismissed;
    private bool isEditionMessageVisible;
    /// <summary>
    /// Whether the last fetch returned a message with both Id and text. The banner's visibility is
    /// this flag combined with the user's ShowMessages setting.
    /// </summary>
    private bool hasEditionMessage;
    private string editionMessageId;
    private string editionMessageLink;

    private string statusText = "Ready";
    private string currentPageName = "Dashboard";
    private string commandPaletteQuery = "";
    // Recently opened businesses, newest first. Backs the command palette's recent section.
    private readonly List<Business> recentBusinesses = new();
    /// <summary>
    /// Filled by ApplyPersonalPreferencesAsync. LoadAsync then reads CompanyLogoPath from it, so it
    /// must be loaded before the logo is applied.
    /// </summary>
    private UserPreferences preferences = new();

    private string updateBannerMessage = "";
    private bool hasCompanyLogo;
    private string editionMessageText = "";
    private string editionMessageStyle = "Info";
    private string editionMessageLinkText = "Learn more";
    private string updateReleaseNotesUrl;
    public ObservableCollection<CommandPaletteItemViewModel> CommandPaletteItems { get; } = new();
    public ObservableCollection<CommandPaletteItemViewModel> FilteredCommandPaletteItems { get; } = new();
    private CommandPaletteItemViewModel selectedCommandPaletteItem;
    private bool isCommandPaletteOpen;
    private bool isSidebarCollapsed;
    private string companyLogoPath = "";
    private string selectedTheme = "Light";

    public MainViewModel(
        IBusinessService businessService,
        IThemeService themeService,
        IBusinessDocumentService documentService,
        IDataStudioService dataStudioService,
        IColumnMappingService columnMappingService,
        IImportWizardSessionFactory importWizardSessionFactory,
        IDataExportService dataExportService,
        INavigationService navigationService,
        IBusinessCrmService businessCrmService,
        IOpportunityService opportunityService,
        ILeadScoringService leadScoringService,
        IUserPreferencesService userPreferencesService,
        ISmartListService smartListService,
        ISegmentationService segmentationService,
        IApplicationDialogService applicationDialogService,
        IBulkEmailService bulkEmailService,
        IEmailTemplateService emailTemplateService,
        IEmailSuppressionService emailSuppressionService,
        ISmtpSettingsService smtpSettingsService,
        IEmailDeliveryService emailDeliveryService,
        ITrackingSettingsService trackingSettingsService,
        ITrackingSyncService trackingSyncService,
        IScheduledCampaignDispatcherService scheduledCampaignDispatcherService,
        INotificationCenterService notificationCenterService,
        IPipelineVelocityReportService pipelineVelocityReportService,
        ISalesRepPerformanceReportService salesRepPerformanceReportService,
        IWonLostMonthlyTrendReportService wonLostMonthlyTrendReportService,
        ICampaignPerformanceReportService campaignPerformanceReportService,
        IRepProductivityReportService repProductivityReportService,
        IDataCompletenessReportService dataCompletenessReportService,
        ISourceChannelReportService sourceChannelReportService,
        IFollowUpComplianceReportService followUpComplianceReportService,
        IStaleBusinessesReportService staleBusinessesReportService,
        IReportScheduleSettingsService reportScheduleSettingsService,
        IReportSendHistoryService reportSendHistoryService,
        IReportEmailSenderService reportEmailSenderService,
        IScheduledReportDispatcherService scheduledReportDispatcherService,
        IBackupDispatcherService backupDispatcherService,
        IDatabaseBackupService databaseBackupService,
        IFullBackupService fullBackupService,
        IDialogService dialogService,
        IUserAccountService userAccountService,
        IDirectMailService directMailService,
        ICurrentUserService currentUserService,
        ILoginHistoryRepository loginHistoryRepository,
        ILicenseService licenseService,
        IUpdateCheckService updateCheckService,
        ITrackingAutoSyncService trackingAutoSyncService,
        IKeyDateService keyDateService)
    {
        // Only the services used after construction are kept in fields; the rest are passed
        // straight into the page view models built below.
        this.navigationService = navigationService;
        this.applicationDialogService = applicationDialogService;
        this.importWizardSessionFactory = importWizardSessionFactory;
        this.userPreferencesService = userPreferencesService;
        this.businessService = businessService;
        this.themeService = themeService;
        this.scheduledCampaignDispatcherService = scheduledCampaignDispatcherService;
        this.notificationCenterService = notificationCenterService;
        this.scheduledReportDispatcherService = scheduledReportDispatcherService;
        this.backupDispatcherService = backupDispatcherService;
        this.userAccountService = userAccountService;
        this.currentUserService = currentUserService;
        this.loginHistoryRepository = loginHistoryRepository;
        this.updateCheckService = updateCheckService;
        this.licenseService = licenseService;
        this.trackingAutoSyncService = trackingAutoSyncService;

        // The logo can change while the app runs, for example from Settings, and
        // RefreshCompanyLogo re-checks the file each time.
        AppBrandingContext.LogoChanged += RefreshCompanyLogo;

        // React promptly when the signed-in account changes.
        currentUserService.CurrentUserChanged += () =>
        {
            // These properties are all computed from currentUserService and have no setters, so
            // their change notifications must be raised by hand here.
            OnPropertyChanged(nameof(IsAdmin));
            OnPropertyChanged(nameof(SettingsNavLabel));
            OnPropertyChanged(nameof(SettingsNavToolTip));
            OnPropertyChanged(nameof(CurrentUserDisplayName));
            OnPropertyChanged(nameof(CurrentUserRoleDisplay));
        };

        // The Dashboard is built first because currentView is pointed at it further down, before
        // any navigation happens.
        Dashboard = new DashboardViewModel(
            businessService,
            opportunityService,
            businessCrmService,
            applicationDialogService,
            userPreferencesService);

        Settings = new SettingsViewModel(
            smtpSettingsService,
            emailDeliveryService,
            userPreferencesService,
            themeService,
            currentUserService,
            applicationDialogService,
            databaseBackupService,
            fullBackupService,
            dialogService,
            licenseService,
            updateCheckService,
            reportScheduleSettingsService);

        BusinessExplorer = new Businesses.BusinessExplorerViewModel(
            businessService,
            dataExportService,
            userPreferencesService,
            applicationDialogService,
            currentUserService);

        BulkEmail = new Marketing.BulkEmailComposerViewModel(
            bulkEmailService,
            smartListService,
            emailTemplateService,
            emailSuppressionService,
            smtpSettingsService,
            trackingSyncService,
            applicationDialogService,
            currentUserService);

        // NavigateAsync's task is not awaited inside these event lambdas, so the handler returns
        // once navigation starts.
        BusinessExplorer.BulkEmailRequested += businesses =>
        {
            // Pre-select whoever was ticked on the Businesses page as an adhoc audience,
            // instead of dropping the admin onto an empty Bulk Email page to redo it.
            BulkEmail.SeedManualRecipients(businesses);
            NavigateAsync("Bulk Email");
        };

        DirectMail = new DirectMail.DirectMailViewModel(
            directMailService,
            businessService,
            dataExportService,
            applicationDialogService,
            currentUserService,
            userPreferencesService);

        BusinessExplorer.BulkDirectMailRequested += businesses =>
        {
            // Same handoff as Bulk Email: pre-select the Businesses-page selection as an
            // adhoc audience instead of making the admin redo it on the Direct Mail page.
            DirectMail.SeedManualRecipients(businesses);
            NavigateAsync("Direct Mail");
        };

        BusinessProfile = new Businesses.BusinessProfileViewModel(
            navigationService,
            businessCrmService,
            leadScoringService,
            businessService,
            documentService,
            opportunityService,
            applicationDialogService,
            currentUserService,
            keyDateService);

        SmartLists = new Marketing.SmartListsViewModel(
            smartListService,
            dataExportService,
            applicationDialogService,
            currentUserService);

        // Every page that can open a business routes through OpenBusinessProfileAsync. That way
        // the recent-business list, Back target and saved last workspace are updated the same way
        // from each page.
        SmartLists.OpenBusinessRequested += business =>
        {
            OpenBusinessProfileAsync(business);
        };

        Dashboard.OpenBusinessRequested += business =>
        {
            OpenBusinessProfileAsync(business);
        };

        Dashboard.OpenBusinessFollowUpRequested += business =>
        {
            // Separate from OpenBusinessRequested so the profile can be switched to a particular
            // tab after it loads.
            OpenBusinessProfileOnFollowUpsTabAsync(business);
        };

        Segmentation = new Segmentation.SegmentationViewModel(
            segmentationService,
            dataExportService,
            applicationDialogService,
            currentUserService,
            userPreferencesService);

        Segmentation.OpenBusinessRequested += business =>
        {
            OpenBusinessProfileAsync(business);
        };

        SalesPipeline = new Opportunities.SalesPipelineViewModel(
            opportunityService,
            businessService,
            applicationDialogService,
            currentUserService);

        SalesPipeline.OpenBusinessRequested += business =>
        {
            OpenBusinessProfileAsync(business);
        };

        DataExport = new DataExport.DataExportViewModel(
            businessService,
            opportunityService,
            businessCrmService,
            dataExportService,
            applicationDialogService);

        Help = new Help.HelpViewModel();

        Reports = new ReportsViewModel(
            new PipelineVelocityViewModel(
                pipelineVelocityReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                businessService,
                applicationDialogService),
            new SalesRepPerformanceViewModel(
                salesRepPerformanceReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                applicationDialogService),
            new WonLostMonthlyTrendViewModel(
                wonLostMonthlyTrendReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                applicationDialogService),
            new CampaignPerformanceViewModel(
                campaignPerformanceReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                bulkEmailService,
                applicationDialogService),
            new RepProductivityViewModel(
                repProductivityReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                applicationDialogService),
            new DataCompletenessViewModel(
                dataCompletenessReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                applicationDialogService),
            new SourceChannelViewModel(
                sourceChannelReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                applicationDialogService),
            new FollowUpComplianceViewModel(
                followUpComplianceReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                applicationDialogService),
            new StaleBusinessesViewModel(
                staleBusinessesReportService,
                dataExportService,
                reportScheduleSettingsService,
                userPreferencesService,
                reportSendHistoryService,
                reportEmailSenderService,
                applicationDialogService));

        // Navigate to the business profile when a deal is clicked in the
        // pipeline velocity report.
        Reports.PipelineVelocity.OpenBusinessRequested += business =>
        {
            // Only the pipeline velocity report raises OpenBusinessRequested here; the other
            // report view models have no handler attached.
            OpenBusinessProfileAsync(business);
        };

        Users = new Identity.UsersViewModel(userAccountService, currentUserService, loginHistoryRepository, applicationDialogService);

        // Writes the field and raises the notification itself instead of using the SelectedTheme
        // setter. This way a theme chosen in Settings is not applied and saved a second time, and
        // is not written back into Settings.SelectedTheme.
        Settings.ThemeChanged += themeName =>
        {
            selectedTheme = themeName;
            OnPropertyChanged(nameof(SelectedTheme));
        };

        // The navigation service's only link back to the shell: whatever view model it navigates
        // to becomes the visible view.
        navigationService.Navigated += navigatedViewModel => CurrentView = navigatedViewModel;

        BusinessExplorer.OpenBusinessRequested += OnOpenBusinessRequested;
        BusinessExplorer.NewBusinessRequested += OnNewBusinessRequested;
        DirectMail.OpenBusinessRequested += OnOpenBusinessRequested;
        BusinessProfile.BusinessSaved += OnBusinessSaved;
        BusinessProfile.BusinessDeleted += OnBusinessDeleted;
        BusinessProfile.BackRequested += OnBusinessProfileBackRequested;

        // Data Studio hands off import starts to the shell, which owns the import wizard sessions.
        DataStudio = new DataStudio.DataStudioViewModel(dataStudioService, applicationDialogService, columnMappingService);
        DataStudio.StartImportRequested += OnStartImportRequested;

        // Assigned to the field, not the property, since no view is bound yet while the
        // constructor runs.
        currentView = Dashboard;

        // Commands that await work use AsyncRelayCommand; the ones below that change state
        // synchronously use RelayCommand.
        NavigateCommand = new AsyncRelayCommand(async param => await NavigateAsync(param));
        ExitApplicationCommand = new AsyncRelayCommand(async _ => await ExitApplicationAsync());
        SignOutCommand = new AsyncRelayCommand(async _ => await SignOutAsync());
        OpenCommandPaletteCommand = new RelayCommand(_ => OpenCommandPalette());
        CloseCommandPaletteCommand = new RelayCommand(_ => CloseCommandPalette());
        ExecuteCommandPaletteItemCommand =
            new AsyncRelayCommand(async parameter => await ExecuteCommandPaletteItemAsync(
                parameter as CommandPaletteItemViewModel));
        ToggleSidebarCommand = new RelayCommand(_ => IsSidebarCollapsed = !IsSidebarCollapsed);
        ClearNotificationsCommand = new RelayCommand(_ => notificationCenterService.Clear());
        OpenUpdateDownloadCommand = new RelayCommand(_ => OpenUpdateDownload());
        // Backs the update bar's close (x); the bar stays hidden for the rest of the session.
        DismissUpdateBannerCommand = new RelayCommand(_ =>
        {
            isUpdateBarDismissed = true;
            IsUpdateAvailable = false;
        });
        // Backs both the "Upgrade…" button and a click on the bar message when the bar is
        // showing an upgrade offer instead of a release.
        OpenUpgradeCommand = new AsyncRelayCommand(async _ => await OpenUpgradeAsync());
        DismissEditionMessageCommand = new RelayCommand(_ => DismissEditionMessage());
        OpenEditionMessageLinkCommand = new RelayCommand(_ => OpenEditionMessageLink());
        // Toggling an update-display setting in Settings re-evaluates the bar immediately,
        // without waiting for the next scheduled check.
        AppMessageSettings.Current.Changed += (_, _) => Application.Current?.Dispatcher.Invoke(() =>
        {
            UpdateEditionMessageVisibility();
            ApplyUpdateBar();
        });
        OpenUpdateReleaseNotesCommand = new RelayCommand(_ => OpenUpdateReleaseNotes());

        // Built here with whatever Smart Lists exist at construction. LoadAsync rebuilds it after
        // SmartLists.LoadAsync so the loaded lists appear.
        BuildCommandPaletteItems();
    }

    public DashboardViewModel Dashboard { get; }
    public SettingsViewModel Settings { get; }

    private ImportWizardViewModel importWizard;
    public ImportWizardViewModel ImportWizard
    {
        get => importWizard;
        private set
        {
            importWizard = value;
        }
    }

    /// <summary>
    /// Each call creates a new session from the factory and makes its wizard the visible view. The
    /// ImportFinished handler captures this exact session, so OnImportFinished can tell which one
    /// ended.
    /// </summary>
    private void OpenNewImportSession(string sourceType = "CSV")
    {
        ImportWizardSession newSession = importWizardSessionFactory.Create();
        ImportWizardViewModel newVm = newSession.ViewModel;
        newVm.ImportFinished += () => OnImportFinished(newSession);

        ImportWizardSession previousSession = activeImportSession;
        activeImportSession = newSession;
        ImportWizard = newVm;

        CurrentView = newVm;
        CurrentPageName = "Import";
        StatusText = $"New {sourceType} import session ready";

        // The replaced session is disposed at ContextIdle priority, after the dispatcher has
        // handled the switch to the new view. Its wizard is therefore no longer the bound view
        // when it is torn down.
        if (previousSession != null)
            Application.Current.Dispatcher.BeginInvoke(
                new Action(previousSession.Dispose),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// async void because it runs as an event handler. Any exception from NavigateAsync here is not
    /// caught by a caller.
    /// </summary>
    private async void OnImportFinished(ImportWizardSession session)
    {
        // If a newer session has already replaced this one, the active session and wizard are left
        // alone; only the finished session is disposed below.
        if (ReferenceEquals(activeImportSession, session))
        {
            activeImportSession = null;
            ImportWizard = null;
        }

        // A failed Data Studio refresh is logged and skipped, so the user is still taken back to
        // the Data Studio page.
        try { await DataStudio.LoadAsync(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "OnImportFinished: DataStudio.LoadAsync failed"); }
        await NavigateAsync("Import");

        // Disposal is deferred as in OpenNewImportSession, so the finished wizard stops being the
        // visible view before it is released.
        Application.Current.Dispatcher.BeginInvoke(
            new Action(session.Dispose),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    public DataStudioViewModel DataStudio { get; }

    public BusinessExplorerViewModel BusinessExplorer { get; }


    public BusinessProfileViewModel BusinessProfile { get; }

    public SmartListsViewModel SmartLists { get; }

    public SegmentationViewModel Segmentation { get; }

    public BulkEmailComposerViewModel BulkEmail { get; }

    public DirectMailViewModel DirectMail { get; }

    public SalesPipelineViewModel SalesPipeline { get; }

    public DataExportViewModel DataExport { get; }

    public HelpViewModel Help { get; }

    public ReportsViewModel Reports { get; }

    public UsersViewModel Users { get; }

    /// <summary>The session's notifications, newest first, listed beside the page.</summary>
    public ObservableCollection<AppNotification> Notifications => notificationCenterService.Notifications;

    public ICommand ClearNotificationsCommand { get; }

    public ICommand OpenCommandPaletteCommand { get; }
    public ICommand CloseCommandPaletteCommand { get; }
    public ICommand ExecuteCommandPaletteItemCommand { get; }
    public ICommand ToggleSidebarCommand { get; }
    public ICommand OpenUpdateDownloadCommand { get; }
    public ICommand DismissUpdateBannerCommand { get; }

    public bool IsCommandPaletteOpen
    {
        get => isCommandPaletteOpen;
        set => SetProperty(ref isCommandPaletteOpen, value);
    }

    /// <summary>
    /// Only an actual change of text re-filters the palette. Setting the same query again leaves
    /// FilteredCommandPaletteItems as it is.
    /// </summary>
    public string CommandPaletteQuery
    {
        get => commandPaletteQuery;
        set
        {
            if (SetProperty(ref commandPaletteQuery, value))
                RefreshCommandPaletteItems();
        }
    }

    public CommandPaletteItemViewModel SelectedCommandPaletteItem
    {
        get => selectedCommandPaletteItem;
        set => SetProperty(ref selectedCommandPaletteItem, value);
    }

    public object CurrentView
    {
        get => currentView;
        set => SetProperty(ref currentView, value);
    }

    /// <summary>
    /// The company logo file to show, or empty when there is none on disk.
    /// </summary>
    public string CompanyLogoPath
    {
        get => companyLogoPath;
        set => SetProperty(ref companyLogoPath, value);
    }

    /// <summary>True when the company's branding has a logo to show.</summary>
    public bool HasCompanyLogo
    {
        get => hasCompanyLogo;
        set => SetProperty(ref hasCompanyLogo, value);
    }

    /// <summary>
    /// Checks the file on disk, not just the path. A path set in branding whose file has been
    /// deleted gives an empty path and HasCompanyLogo false.
    /// </summary>
    private void RefreshCompanyLogo()
    {
        string path = AppBrandingContext.CompanyLogoPath;
        var exists = !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path);
        CompanyLogoPath = exists ? path : "";
        HasCompanyLogo = exists;
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    /// <summary>
    /// Reads the version of the entry assembly and falls back to "Unknown" when there is no entry
    /// assembly or it has no version.
    /// </summary>
    public string AppVersionLabel =>
        $"{Core.Licensing.AppEditionInfo.ProductName} " +
        (Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown");

    public bool IsUpdateAvailable
    {
        get => isUpdateAvailable;
        private set => SetProperty(ref isUpdateAvailable, value);
    }

    /// <summary>
    /// The update bar's message: the offered release and where it stands, or an upgrade
    /// offer for the bar to show instead.
    /// </summary>
    public string UpdateBannerMessage
    {
        get => updateBannerMessage;
        private set => SetProperty(ref updateBannerMessage, value);
    }

    /// <summary>
    /// True when the bar offers a real new release, showing "Download" — as opposed to an
    /// upgrade offer.
    /// </summary>
    public bool IsNewReleaseAvailable
    {
        get => isNewReleaseAvailable;
        private set => SetProperty(ref isNewReleaseAvailable, value);
    }

    public bool IsUpgradeOfferAvailable
    {
        get => isUpgradeOfferAvailable;
        private set => SetProperty(ref isUpgradeOfferAvailable, value);
    }

    /// <summary>Opens the upgrade page, carrying this install's license key across.</summary>
    public ICommand OpenUpgradeCommand { get; }

    // ----- Edition message banner -----

    public bool IsEditionMessageVisible
    {
        get => isEditionMessageVisible;
        private set => SetProperty(ref isEditionMessageVisible, value);
    }

    public string EditionMessageText
    {
        get => editionMessageText;
        private set => SetProperty(ref editionMessageText, value);
    }

    /// <summary>The publisher's severity/category for the message — drives its colour.</summary>
    public string EditionMessageStyle
    {
        get => editionMessageStyle;
        private set => SetProperty(ref editionMessageStyle, value);
    }

    public ICommand DismissEditionMessageCommand { get; }

    /// <summary>
    /// Computed from the field, so CheckEditionMessageAsync raises its change explicitly whenever
    /// it stores a new link.
    /// </summary>
    public bool HasEditionMessageLink =>
        !string.IsNullOrWhiteSpace(editionMessageLink);

    public string EditionMessageLinkText
    {
        get => editionMessageLinkText;
        private set => SetProperty(ref editionMessageLinkText, value);
    }

    public ICommand OpenEditionMessageLinkCommand { get; }

    /// <summary>
    /// True when the offered new release has a release-notes page — drives the
    /// update bar's "Notes" link.
    /// </summary>
    public bool HasUpdateReleaseNotes =>
        IsNewReleaseAvailable && !string.IsNullOrWhiteSpace(updateReleaseNotesUrl);

    /// <summary>Opens the update bar's release-notes page.</summary>
    public ICommand OpenUpdateReleaseNotesCommand { get; }

    public string CurrentPageName
    {
        get => currentPageName;
        set => SetProperty(ref currentPageName, value);
    }

    public ICommand NavigateCommand { get; }
    public ICommand ExitApplicationCommand { get; }
    public ICommand SignOutCommand { get; }

    /// <summary>
    /// Read live from currentUserService; every property derived from it must be re-notified when
    /// the account changes.
    /// </summary>
    public bool IsAdmin => currentUserService.IsAdmin;

    /// <summary>
    /// The sidebar's Settings button is the same Settings page for everyone, but an
    /// Administrator's covers the whole app -- a standard user's covers just their own
    /// preferences. The label and its hover tip say which.
    /// </summary>
    public string SettingsNavLabel => IsAdmin ? "Settings" : "My Settings";
    /// <summary>
    /// The label is reused so the tooltip follows the role, e.g. "My Settings (Ctrl+Shift+K)" for a
    /// standard user.
    /// </summary>
    public string SettingsNavToolTip => SettingsNavLabel + " (Ctrl+Shift+K)";

    public string CurrentUserDisplayName => currentUserService.DisplayName;
    /// <summary>
    /// Shows an empty role when no user is signed in.
    /// </summary>
    public string CurrentUserRoleDisplay => currentUserService.Current?.Role ?? "";

    public IReadOnlyList<string> AvailableThemes => themeService.AvailableThemes;
    public string SelectedTheme
    {
        get => selectedTheme;
        set
        {
            // Nothing is applied or saved when the same theme is selected again.
            if (!SetProperty(ref selectedTheme, value))
                return;

            themeService.ApplyTheme(value);
            // The save is started without awaiting, so the theme switch isn't held up by the
            // database round-trip.
            _ = PersistSelectedThemeAsync(value);
            // Mirror the theme onto the Settings page's own ComboBox so its
            // selection doesn't disagree with the sidebar's after a switch.
            Settings.SelectedTheme = value;
        }
    }

    public bool IsSidebarCollapsed
    {
        get => isSidebarCollapsed;
        set
        {
            if (!SetProperty(ref isSidebarCollapsed, value))
                return;

            // Saved without awaiting, like the theme, so the sidebar toggles at once.
            _ = PersistSidebarCollapsedAsync(value);
        }
    }

    /// <summary>
    /// Sets the field and notifies directly so that loading a saved value doesn't trigger the
    /// setter's save of that same value.
    /// </summary>
    private void ApplyLoadedSidebarCollapsed(bool collapsed)
    {
        isSidebarCollapsed = collapsed;
        OnPropertyChanged(nameof(IsSidebarCollapsed));
    }

    /// <summary>
    /// Bypasses the setter for the same reason as the sidebar: applying the loaded theme must not
    /// save it back or overwrite Settings.SelectedTheme.
    /// </summary>
    private void ApplyLoadedTheme(string themeName)
    {
        selectedTheme = themeName;
        OnPropertyChanged(nameof(SelectedTheme));
        themeService.ApplyTheme(themeName);
    }

    /// <summary>
    /// Loads the whole preferences record, changes the theme and saves it back. The value lands
    /// both in the signed-in user's personal entry and in the top-level ThemeName.
    /// </summary>
    private async Task PersistSelectedThemeAsync(string themeName)
    {
        UserPreferences preferences = await userPreferencesService.LoadAsync();
        preferences.GetPersonal(currentUserService.Username).ThemeName = themeName;

        // Keep the database-wide theme value in step as well.
        preferences.ThemeName = themeName;

        await userPreferencesService.SaveAsync(preferences);
    }

    private async Task PersistSidebarCollapsedAsync(bool collapsed)
    {
        // Same load-modify-save pattern as the theme, but only the personal entry is changed.
        UserPreferences preferences = await userPreferencesService.LoadAsync();
        preferences.GetPersonal(currentUserService.Username).IsSidebarCollapsed = collapsed;
        await userPreferencesService.SaveAsync(preferences);
    }

    /// <summary>
    /// Applies the signed-in account's own theme and sidebar state. Returns it, so the
    /// caller can read its startup-page choice without a second DB round-trip.
    /// </summary>
    private async Task<PersonalPreferences> ApplyPersonalPreferencesAsync()
    {
        // Stored in the field, not a local, because LoadAsync reads the company logo path from it
        // after this returns.
        preferences = await userPreferencesService.LoadAsync();
        PersonalPreferences personal = preferences.GetPersonal(currentUserService.Username);

        // The time zone is set before any page loads, so dates shown by the pages use the
        // configured zone.
        AppTimeZoneContext.Current = AppTimeZoneContext.Resolve(preferences.TimeZoneId);

        // Custom field labels are database-wide, not a personal preference.
        CustomFieldLabels.Current.Apply(
            preferences.Other1Label,
            preferences.Other2Label,
            preferences.Other3Label);

        // Opportunity stage setup is database-wide too.
        Core.Crm.OpportunityStageLabels.Current.Apply(
            preferences.StageLabels,
            preferences.HiddenStages);

        // The app-messages toggles are per account; they gate the update bar and the
        // edition-message banner, which both read AppMessageSettings.Current.
        AppMessageSettings.Current.ShowMessages = personal.ShowAppMessages;
        AppMessageSettings.Current.ShowUpdateNotices = personal.ShowUpdateNotices;
        AppMessageSettings.Current.ShowUpgradeOffers = personal.ShowUpgradeOffers;

        // Applied last, after the database-wide labels and message toggles, and through the
        // loaders that skip saving.
        ApplyLoadedTheme(personal.ThemeName);
        ApplyLoadedSidebarCollapsed(personal.IsSidebarCollapsed);
        return personal;
    }

    /// <summary>
    /// Opens the account's own startup page, falling back to the dashboard when the
    /// feature is off or the saved business can't be reopened.
    /// </summary>
    private async Task ResumeWorkspaceAsync(PersonalPreferences personal)
    {
        // Falls back to "Dashboard" unless resuming is switched on and a workspace was saved.
        string workspace = personal.ResumeLastWorkspaceOnStartup
            && !string.IsNullOrWhiteSpace(personal.LastWorkspace)
            ? personal.LastWorkspace
            : "Dashboard";

        // "Import" was renamed to "Data Studio" — remap a startup page still saved under
        // the old name.
        if (workspace == "Import")
            workspace = "Data Studio";

        // When no LastBusinessId is saved, control falls through to NavigateAsync("Business
        // Profile"), whose page switch has no such case and so shows the Dashboard view.
        if (workspace == "Business Profile")
        {
            // Reopen the exact business -- a deleted business falls back to the dashboard.
            if (personal.LastBusinessId is int lastBusinessId)
            {
                // A business that no longer exists comes back null, and the user lands on the
                // Dashboard instead.
                Business business = await businessService.GetByIdAsync(lastBusinessId);
                if (business != null)
                {
                    await OpenBusinessProfileAsync(business);
                    return;
                }

                await NavigateAsync("Dashboard");
                return;
            }
        }

        // The Dashboard path sets the view directly instead of calling NavigateAsync, so resuming
        // onto it doesn't save LastWorkspace again.
        if (workspace == "Dashboard")
        {
            CurrentPageName = "Dashboard";
            CurrentView = Dashboard;
            Serilog.Log.Information("MainViewModel.ResumeWorkspaceAsync: beginning Dashboard.LoadAsync()");
            await Dashboard.LoadAsync();
        }
        else
        {
            await NavigateAsync(workspace);
        }
    }

    public async Task LoadAsync()
    {
        // Preferences come first, so the theme, labels, time zone and message toggles are in place
        // before any page loads.
        PersonalPreferences personal = await ApplyPersonalPreferencesAsync();

        AppBrandingContext.CompanyLogoPath = preferences.CompanyLogoPath;
        RefreshCompanyLogo();

        // CurrentPageName starts as "Dashboard", so this resumes the workspace on first load only
        // while no other page has been opened.
        if (CurrentPageName == "Dashboard")
            await ResumeWorkspaceAsync(personal);

        // Whatever the startup page is, warm up the rest of the app in the background so
        // later nav-bar clicks switch to an already-loaded view. Fire-and-forget on purpose.
        if (CurrentPageName != "Dashboard")
            FireAndForgetBackgroundLoad(Dashboard.LoadAsync(), "Dashboard");

        if (CurrentPageName != "Data Studio" && CurrentPageName != "Import")
            FireAndForgetBackgroundLoad(DataStudio.LoadAsync(), "Data Studio");

        // Awaited rather than warmed in the background, because BuildCommandPaletteItems below
        // reads the loaded Smart Lists.
        if (CurrentPageName != "Smart Lists")
            await SmartLists.LoadAsync();

        FireAndForgetBackgroundLoad(CheckForUpdatesAsync(), "Update check");
        FireAndForgetBackgroundLoad(CheckEditionMessageAsync(), "Edition message");
        FireAndForgetBackgroundLoad(ShowWhatsNewAsync(), "What's new");
        // Rebuilt after the Smart Lists load so the palette lists them.
        BuildCommandPaletteItems();
        StatusText = "Database connected";

        // Each dispatcher's events are subscribed before Start, so an event raised right after
        // starting still reaches its handler.
        scheduledCampaignDispatcherService.CampaignDispatched += OnScheduledCampaignDispatched;
        scheduledCampaignDispatcherService.CampaignDispatchFailed += OnScheduledCampaignDispatchFailed;
        scheduledCampaignDispatcherService.Start();

        trackingAutoSyncService.SyncCompleted += OnTrackingAutoSyncCompleted;
        trackingAutoSyncService.Start();

        scheduledReportDispatcherService.ReportDispatched += OnScheduledReportDispatched;
        scheduledReportDispatcherService.ReportDispatchFailed += OnScheduledReportDispatchFailed;
        scheduledReportDispatcherService.Start();

        backupDispatcherService.BackupCompleted += OnAutoBackupCompleted;
        backupDispatcherService.BackupFailed += OnAutoBackupFailed;
        backupDispatcherService.Start();
    }

    /// <summary>
    /// Checks for a newer release and for an upgrade offer relative to the cached
    /// license's major version, then paints the update bar.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        // A licensed major of zero or less, or no cached license, becomes null. For example,
        // LicensedMajorVersion 3 gives 3, and 0 gives null.
        LicenseInfo license = await licenseService.GetCachedLicenseAsync();
        int? licensedMajor = license?.LicensedMajorVersion is > 0 ? license.LicensedMajorVersion : null;

        Core.Updates.UpdateCheckResult result = await updateCheckService.CheckAsync();
        Core.Updates.UpgradeOfferInfo offer =
            await updateCheckService.CheckUpgradeOfferAsync(licensedMajor);
        // All three are stored before the bar is painted, so ApplyUpdateBar and later
        // settings-change repaints read one consistent set.
        lastUpdateCheck = result;
        lastUpgradeOffer = offer;
        lastLicensedMajor = licensedMajor;

        Application.Current?.Dispatcher.Invoke(ApplyUpdateBar);
    }

    // Pure decision logic lives in Core; this only paints its result.
    private void ApplyUpdateBar()
    {
        Core.Updates.UpdateCheckResult res = lastUpdateCheck;
        Core.Updates.UpgradeOfferInfo offer = lastUpgradeOffer;
        // Nothing is drawn until both checks have returned. A settings toggle before the first
        // check completes leaves the bar untouched.
        if (res is null || offer is null)
            return;

        string productName = Core.Licensing.AppEditionInfo.ProductName;
        int? licensedMajor = lastLicensedMajor;
        // True when the newest release needs a higher major than the license covers. For example,
        // latest "4.1.0" against licensed major 3 gives 4 > 3, so true. A version string that
        // doesn't parse gives false.
        bool releaseCoveredByLicense = res.IsUpdateAvailable && licensedMajor is int majorValue
            && Version.TryParse(res.LatestVersion, out Version latest)
            && latest.Major > majorValue;
        // An upgrade offer can be shown when there is no new release, or when the new release lies
        // beyond the license. A release within the license takes precedence over the offer.
        bool upgradeAvailable = offer.Available && (!res.IsUpdateAvailable || releaseCoveredByLicense);

        AppMessageSettings display = AppMessageSettings.Current;
        // UpdateNoticeRules.Decide picks between release, upgrade offer or nothing from these
        // flags and the user's display toggles.
        Core.Updates.UpdateBarState state = Core.Updates.UpdateNoticeRules.Decide(
            res.IsUpdateAvailable,
            res.IsImportant,
            upgradeAvailable,
            display.ShowUpdateNotices,
            display.ShowUpgradeOffers);

        if (state.ShowRelease)
        {
            string prefix = res.IsImportant ? "Important update: " : "";
            // With licensed major 3 and latest 4.1.0, the message says the license covers 3.x and
            // must be upgraded before installing.
            UpdateBannerMessage = releaseCoveredByLicense
                ? $"{prefix}{productName} {res.LatestVersion} is available. Your license covers version {licensedMajor}.x -- upgrade your license before installing it."
                : $"{prefix}{productName} {res.LatestVersion} is available -- you're on {res.CurrentVersion}.";
            IsNewReleaseAvailable = true;
            updateReleaseNotesUrl = res.ReleaseNotesUrl;
        }
        else if (state.ShowUpgradeOffer)
        {
            UpdateBannerMessage = offer.TargetMajorVersion is int target
                ? $"An upgrade to {productName} {target}.x is available for your license (it covers version {licensedMajor}.x)."
                : $"An upgrade for {productName} is available for your license.";
            IsNewReleaseAvailable = false;
        }

        OnPropertyChanged(nameof(HasUpdateReleaseNotes));
        IsUpgradeOfferAvailable = state.ShowUpgradeOffer;
        // A dismissed bar stays hidden for the session even when a later evaluation would show it.
        IsUpdateAvailable = state.IsVisible && !isUpdateBarDismissed;
    }

    /// <summary>
    /// Re-fetches the publisher's dismissible edition-message banner between checks.
    /// Self-contained: only touches <see cref="IsEditionMessageVisible"/> and the
    /// message's display properties — never <see cref="IsUpdateAvailable"/>/<see cref="StatusText"/>.
    ///
    /// Checks immediately on startup, then sleeps up to an hour — capped to the message's own
    /// <c>EndsAt</c> when it has one, so a dated message disappears at roughly the right
    /// moment instead of lingering until the next hourly tick.
    /// </summary>
    private async Task CheckEditionMessageAsync()
    {
        // The loop never ends; it runs as a warm-up task started by LoadAsync for the life of the
        // app.
        TimeSpan recheckInterval = TimeSpan.FromHours(1);
        while (true)
        {
            Core.Updates.EditionMessageInfo message = await updateCheckService.GetEditionMessageAsync();
            TimeSpan sleepInterval = recheckInterval;
            // A missing Id or text hides the banner but leaves the old display properties as they
            // were; only the flag changes.
            if (message?.Message is null || message.Id is null)
            {
                hasEditionMessage = false;
                UpdateEditionMessageVisibility();
            }
            else
            {
                editionMessageId = message.Id;
                EditionMessageText = message.Message;
                EditionMessageStyle = message.Style;
                editionMessageLink = message.Link;
                EditionMessageLinkText = string.IsNullOrWhiteSpace(message.LinkText)
                    ? "Learn more"
                    : message.LinkText;
                OnPropertyChanged(nameof(HasEditionMessageLink));
                hasEditionMessage = true;
                UpdateEditionMessageVisibility();
                if (message.EndsAt is DateTime enEndsAt)
                {
                    // An already-passed EndsAt yields a non-positive remaining interval;
                    // floor it to a short re-check instead of spinning this loop.
                    TimeSpan remaining = enEndsAt.ToUniversalTime() - DateTime.UtcNow;
                    // Only an EndsAt sooner than the hour shortens the wait. For example, 20
                    // minutes left gives a 20 min 5 s sleep, 3 hours left keeps 1 hour, and a time
                    // already passed gives 1 minute.
                    if (remaining < sleepInterval)
                        sleepInterval = remaining > TimeSpan.Zero
                            ? remaining + TimeSpan.FromSeconds(5)
                            : TimeSpan.FromMinutes(1);
                }
            }
            // After the delay the message is fetched again. A message whose EndsAt has passed is
            // hidden only if that fetch no longer returns it.
            await Task.Delay(sleepInterval);
        }
    }

    /// <summary>
    /// Opens the offered release's release-notes page in the browser.
    /// </summary>
    private void OpenUpdateReleaseNotes()
    {
        // Failures to open the browser are reported in the notification center, not thrown.
        if (!ExternalLinkLauncher.TryOpenWebsite(updateReleaseNotesUrl, out string error))
            notificationCenterService.Warning("Couldn't open the release notes", error);
    }

    /// <summary>
    /// Shows the current release's notes in a "What's new" window, when there are any.
    /// </summary>
    private async Task ShowWhatsNewAsync()
    {
        Core.Updates.ReleaseNotesInfo notes = await updateCheckService.GetWhatsNewAsync();
        // No window is shown when the service returns nothing or a release with no notes text.
        if (notes?.Notes is null)
            return;

        string html = ReleaseNotesHtml(notes.Notes);
        string subtitle = notes.PublishedAt is DateTime when
            ? $"Released {when.ToLocalTime():MMMM d, yyyy}. The full history is on the Release notes page of our website."
            : "The full history is on the Release notes page of our website.";
        // The window is created on the UI thread, since this method can resume on another thread
        // after the await. With no Application.Current, nothing is shown.
        Application.Current?.Dispatcher.Invoke(() => Views.Dialogs.TextDetailWindow.Show(
            $"What's new in {Core.Licensing.AppEditionInfo.ProductName} {notes.Version}",
            html,
            subtitle,
            true,
            null,
            false));
    }

    // Minimal template text -> HTML: blank lines separate paragraphs, lines
    // starting with "- " / "* " / "• " become list items, "#" headings become
    // <h3>. Everything is HTML-encoded first -- it's publisher-supplied text,
    // so it's not trusted markup. Not a general markdown renderer, just enough
    // for release notes.
    private static string ReleaseNotesHtml(string text)
    {
        var sb = new System.Text.StringBuilder();
        var inList = false;
        // Windows line endings are normalised first so each split line carries no stray carriage
        // return. Example: "# Fixes", "- A", "- B", "", "Text" becomes an h3 "Fixes", a ul with
        // two li items, then p "Text".
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Each marker plus its space is two characters, which is why the item text is taken
            // from index 2 below. A line such as "-x" with no space becomes a paragraph.
            bool isBullet = line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("• ");

            // The list is closed before any non-bullet line, including a blank one, so a blank
            // line ends a list.
            if (inList && !isBullet)
            {
                sb.Append("</ul>");
                inList = false;
            }

            // Blank lines only close lists; they produce no paragraph of their own.
            if (line.Length == 0)
                continue;

            if (isBullet)
            {
                if (!inList)
                {
                    sb.Append("<ul style=\"margin:0 0 12px 0;padding-left:22px;\">");
                    inList = true;
                }
                sb.Append("<li style=\"margin:0 0 4px 0;\">").Append(System.Net.WebUtility.HtmlEncode(line[2..].Trim())).Append("</li>");
            }
            else if (line.StartsWith('#'))
            {
                // Any number of leading '#' gives the same h3; "## Notes" and "#Notes" both become
                // a heading "Notes".
                sb.Append("<h3 style=\"font-size:15px;margin:14px 0 6px 0;\">").Append(System.Net.WebUtility.HtmlEncode(line.TrimStart('#').Trim())).Append("</h3>");
            }
            else
            {
                sb.Append("<p>").Append(System.Net.WebUtility.HtmlEncode(line)).Append("</p>");
            }
        }

        // Closes a list that runs to the end of the text, so the markup is balanced.
        if (inList)
            sb.Append("</ul>");

        return sb.ToString();
    }

    private void OpenEditionMessageLink()
    {
        if (!ExternalLinkLauncher.TryOpenWebsite(editionMessageLink, out string error))
            notificationCenterService.Warning("Couldn't open the link", error);
    }

    /// <summary>Re-evaluates the banner's visibility from the two things that decide it.</summary>
    private void UpdateEditionMessageVisibility() =>
        IsEditionMessageVisible = hasEditionMessage && AppMessageSettings.Current.ShowMessages;

    /// <summary>
    /// Hides the banner at once. Whether the next hourly fetch returns this message again is
    /// decided by updateCheckService after DismissMessage.
    /// </summary>
    private void DismissEditionMessage()
    {
        hasEditionMessage = false;
        IsEditionMessageVisible = false;
        // Per-message (keyed by Id): a different announcement still shows.
        if (editionMessageId != null)
            updateCheckService.DismissMessage(editionMessageId);
    }

    /// <summary>
    /// Opens the store's upgrade page, passing along the current license key.
    /// </summary>
    private async Task OpenUpgradeAsync()
    {
        // The key is awaited before TryOpen runs. On failure a warning is shown and no key-copied
        // message follows.
        if (!UpgradeLauncher.TryOpen(
                await licenseService.GetActiveLicenseKeyAsync(),
                out bool keyCopied,
                out string error))
        {
            notificationCenterService.Warning("Couldn't open the upgrade page", error);
            return;
        }

        if (keyCopied)
            notificationCenterService.Success(
                "License key copied",
                "Paste it into the License key box on the upgrade page.");
    }

    private void OpenUpdateDownload()
    {
        if (!ExternalLinkLauncher.TryOpenWebsite(DownloadPageUrl, out string error))
            notificationCenterService.Warning("Couldn't open download page", error);
    }

    /// <summary>
    /// The public download page on the license/update server.
    /// </summary>
    private static string DownloadPageUrl => "https://updates.example/download";

    /// <summary>
    /// Awaits a page warm-up without blocking: any exception is logged rather than
    /// left as an unobserved task.
    /// </summary>
    private static async void FireAndForgetBackgroundLoad(Task task, string description)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "MainViewModel.LoadAsync: background {Description} warm-up failed", description);
        }
    }

    // Both dispatcher events may fire on a background thread, so hop to the UI thread
    // before touching the notification center or BulkEmail.
    private void OnScheduledCampaignDispatched(Core.Marketing.EmailCampaign campaign)
    {
        // BeginInvoke queues the work without blocking the dispatcher's thread. With no
        // Application.Current, the notification is dropped.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            notificationCenterService.Success(
                "Scheduled campaign sent",
                $"\"{campaign.Name}\" was sent to {campaign.SentCount:N0} recipient(s).");

            // Refreshes the Bulk Email history so the newly sent campaign shows up there.
            BulkEmail.RefreshHistoryIfVisible();
        });
    }

    // Failed syncs are only logged, not pushed to the notification center.
    private void OnTrackingAutoSyncCompleted(TrackingSyncResult result)
    {
        // Logging happens on the calling thread; only the Bulk Email refresh below is moved to the
        // UI thread.
        if (!result.Success)
        {
            Serilog.Log.Information(
                "Automatic email open sync did not complete: {Message}",
                result.Message);
            return;
        }

        Serilog.Log.Information(
            "Automatic email open sync: {NewOpens} new open(s), {NewUnsubscribes} unsubscribe(s) recorded",
            result.NewOpensRecorded,
            result.NewUnsubscribesRecorded);

        // Only a genuinely new open or unsubscribe warrants refreshing the campaigns shown.
        if (result.NewOpensRecorded == 0 && result.NewUnsubscribesRecorded == 0)
            return;

        // Queued on the UI thread because BulkEmail's state is bound to the view.
        Application.Current?.Dispatcher.BeginInvoke(() => BulkEmail.RefreshAfterOpensSynced());
    }

    private void OnScheduledCampaignDispatchFailed(Core.Marketing.EmailCampaign campaign, Exception exception)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
            notificationCenterService.Error(
                "Scheduled campaign failed",
                $"\"{campaign.Name}\" could not be sent: {exception.Message}"));
    }

    // Same thread hop as the campaign dispatcher handlers above.
    private void OnScheduledReportDispatched(string reportDisplayName)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            notificationCenterService.Success(
                "Scheduled report sent",
                $"\"{reportDisplayName}\" was generated and emailed to your configured recipients.");
            // Failures refresh the history too, like successes, so a failed send recorded by the
            // dispatcher can appear there.
            Reports.RefreshHistoryIfVisible();
        });
    }

    private void OnScheduledReportDispatchFailed(string reportDisplayName, Exception exception)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            notificationCenterService.Error(
                "Scheduled report failed",
                $"\"{reportDisplayName}\" could not be sent: {exception.Message}");
            Reports.RefreshHistoryIfVisible();
        });
    }

    // Same thread hop as the report-dispatcher handlers above.
    private void OnAutoBackupCompleted(string backupPath) =>
        Application.Current?.Dispatcher.BeginInvoke(() =>
            notificationCenterService.Success(
                "Automatic backup complete",
                $"Database backed up to {backupPath}."));

    private void OnAutoBackupFailed(Exception exception) =>
        Application.Current?.Dispatcher.BeginInvoke(() =>
            notificationCenterService.Error(
                "Automatic backup failed",
                $"The scheduled database backup could not be completed: {exception.Message}"));

    private void OnStartImportRequested(string sourceType) => OpenNewImportSession(sourceType);

    /// <summary>
    /// A null parameter means the Dashboard. An unknown name shows the Dashboard view, but
    /// CurrentPageName and the saved LastWorkspace keep the unknown name.
    /// </summary>
    private async Task NavigateAsync(object parameter)
    {
        string page = parameter?.ToString() ?? "Dashboard";

        // Users, Reports, Data Export and Direct Mail are blocked for standard users before
        // anything changes. Settings is open to everyone and shows their own preferences.
        if ((page == "Users" || page == "Reports" || page == "Data Export" || page == "Direct Mail") && !IsAdmin)
        {
            await applicationDialogService.ShowWarningAsync(
                "Access Restricted",
                "Only Administrators can access this page.");
            return;
        }

        // The page name is set before the view, so the header already shows the target while the
        // view switches.
        CurrentPageName = page;

        // Every page is a long-lived instance created in the constructor, so revisiting
        // one switches straight to its view.
        CurrentView = page switch
        {
            "Dashboard" => Dashboard,
            "Import" => DataStudio,
            "Data Studio" => DataStudio,
            "Businesses" => BusinessExplorer,
            "Sales Pipeline" => SalesPipeline,
            "Settings" => Settings,
            "Smart Lists" => SmartLists,
            "Segments" => Segmentation,
            "Bulk Email" => BulkEmail,
            "Direct Mail" => DirectMail,
            "Data Export" => DataExport,
            "Help" => Help,
            "Reports" => Reports,
            "Users" => Users,
            _ => Dashboard
        };

        // Remember whichever workspace was last opened, so the next startup can resume here.
        UserPreferences workspacePrefs = await userPreferencesService.LoadAsync();
        workspacePrefs.GetPersonal(currentUserService.Username).LastWorkspace = page;
        await userPreferencesService.SaveAsync(workspacePrefs);

        // Each page reloads its data on every visit, after the view has switched. Help, Settings
        // and unknown pages have no load step.
        if (page == "Dashboard")
            await Dashboard.LoadAsync();

        if (page == "Smart Lists")
            await SmartLists.LoadAsync();

        if (page == "Businesses")
            await BusinessExplorer.LoadAsync();

        if (page == "Segments")
            await Segmentation.LoadAsync();

        if (page == "Sales Pipeline")
            await SalesPipeline.LoadAsync();

        if (page == "Bulk Email")
            await BulkEmail.LoadAsync();

        if (page == "Direct Mail")
            await DirectMail.LoadAsync();

        if (page == "Import" || page == "Data Studio")
            await DataStudio.LoadAsync();

        if (page == "Data Export")
            await DataExport.LoadAsync();

        if (page == "Reports")
            await Reports.LoadAsync();

        if (page == "Users")
            await Users.LoadAsync();

        StatusText = $"{page} loaded";
    }

    /// <summary>
    /// async void as an event handler. Any failure reading the preference leaves the record type as
    /// "Business".
    /// </summary>
    private async void OnNewBusinessRequested()
    {
        // The profile's type picker follows the preference but the user may pick either way.
        string recordType = "Business";
        try { recordType = RecordTypes.Normalize((await userPreferencesService.LoadAsync()).NewRecordType, "Business"); }
        catch { /* fall back to business */ }

        // The profile is reset for a new record before the current view is remembered, so Back
        // returns to the page the request came from.
        BusinessProfile.BeginNewBusiness(recordType);
        previousViewBeforeBusinessProfile = CurrentView;
        previousPageNameBeforeBusinessProfile = CurrentPageName;
        // The record type decides the page name and status text, e.g. a person type gives "New
        // Person".
        bool person = RecordTypes.IsPerson(recordType);
        CurrentPageName = person ? "New Person" : "New Business";
        CurrentView = BusinessProfile;
        StatusText = person ? "Enter a new person manually." : "Enter a new business manually.";
    }

    private async void OnBusinessSaved(Business business)
    {
        // The explorer is reloaded so the saved record shows there when the user goes back.
        await BusinessExplorer.LoadAsync();
        StatusText = "Saved business: " + business.BusinessName;
    }

    private async void OnBusinessDeleted(int businessId)
    {
        await BusinessExplorer.LoadAsync();
    }

    private async void OnOpenBusinessRequested(Business business)
    {
        await OpenBusinessProfileAsync(business);
    }

    private void OnBusinessProfileBackRequested()
    {
        // With no remembered view, Back does nothing.
        if (previousViewBeforeBusinessProfile == null)
            return;

        CurrentView = previousViewBeforeBusinessProfile;
        CurrentPageName = previousPageNameBeforeBusinessProfile ?? CurrentPageName;
        // Cleared after use, so a second Back with nothing new remembered has no effect.
        previousViewBeforeBusinessProfile = null;
        previousPageNameBeforeBusinessProfile = null;
        StatusText = "Ready.";
    }

    private async Task OpenBusinessProfileAsync(Business business)
    {
        // Tracked before loading, so the business joins the palette's recent list even if its CRM
        // data fails to load.
        TrackRecentBusiness(business);
        try
        {
            BusinessProfile.SetBusiness(business);

            // Captured before the view switches, so Back returns to the page the profile was
            // opened from.
            previousViewBeforeBusinessProfile = CurrentView;
            previousPageNameBeforeBusinessProfile = CurrentPageName;

            CurrentPageName = "Business Profile";
            StatusText = "Loading business profile: " + business.BusinessName;
            CurrentView = BusinessProfile;

            // The business Id is saved so the next startup can reopen this exact profile through
            // ResumeWorkspaceAsync.
            UserPreferences profilePrefs = await userPreferencesService.LoadAsync();
            PersonalPreferences profilePersonal = profilePrefs.GetPersonal(currentUserService.Username);
            profilePersonal.LastWorkspace = "Business Profile";
            profilePersonal.LastBusinessId = business.Id;
            await userPreferencesService.SaveAsync(profilePrefs);

            // Loaded after the view switch and the preference save. A failure here, or in the
            // save, lands in the catch with the profile still visible.
            await BusinessProfile.LoadBusinessAsync(business);
            StatusText = "Opened business profile: " + business.BusinessName;
        }
        catch (Exception ex)
        {
            // The profile view stays shown, with whatever loaded, and the error goes into both the
            // status bar and a dialog.
            CurrentView = BusinessProfile;
            CurrentPageName = "Business Profile";
            StatusText = "Profile opened, but CRM data could not load: " + ex.Message;

            await applicationDialogService.ShowErrorAsync(
                "Business Profile Load Error",
                "The business profile opened, but its CRM data could not be loaded.",
                ex);
        }
    }

    private async Task OpenBusinessProfileOnFollowUpsTabAsync(Business business)
    {
        // The tab is selected only after the open, including its load, has finished.
        await OpenBusinessProfileAsync(business);
        BusinessProfile.SelectedTabIndex = 4;
    }

    private async Task ExitApplicationAsync()
    {
        bool confirmed = await applicationDialogService.ConfirmAsync(
            $"Exit {Core.Licensing.AppEditionInfo.ProductName}",
            $"Are you sure you want to close {Core.Licensing.AppEditionInfo.ProductName}?");
        // Declining the prompt leaves the app running as it was.
        if (confirmed)
            System.Windows.Application.Current.Shutdown();
    }

    private async Task SignOutAsync()
    {
        bool confirmed = await applicationDialogService.ConfirmAsync(
            "Sign Out",
            $"Sign out of {Core.Licensing.AppEditionInfo.ProductName}?");
        if (!confirmed)
            return;

        // Read before SignOut, since the history entry needs the account that is leaving.
        string signedOutUsername = currentUserService.Username;
        string signedOutDisplayName = currentUserService.DisplayName;
        currentUserService.SignOut();

        // A failed history write is logged, and sign-out still goes on to the login prompt.
        try
        {
            await loginHistoryRepository.RecordAsync(signedOutUsername, signedOutDisplayName, "SignedOut");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "MainViewModel: failed to record sign-out history for {Username}", signedOutUsername);
        }

        LoginViewModel loginViewModel = new(userAccountService, currentUserService, loginHistoryRepository);
        await loginViewModel.InitializeAsync();

        LoginWindow loginWindow = new(loginViewModel);
        // The login window is modal. Anything other than a successful sign-in shuts the app down
        // instead of leaving it signed out.
        bool? loginResult = loginWindow.ShowDialog();

        if (loginResult != true)
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // Raised again for the new account, and the palette is rebuilt so admin-only entries match
        // the new role.
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(SettingsNavLabel));
        OnPropertyChanged(nameof(SettingsNavToolTip));
        OnPropertyChanged(nameof(CurrentUserDisplayName));
        OnPropertyChanged(nameof(CurrentUserRoleDisplay));
        BuildCommandPaletteItems();
        // The new account's own theme, sidebar and startup page replace the previous user's.
        PersonalPreferences personal = await ApplyPersonalPreferencesAsync();
        await ResumeWorkspaceAsync(personal);
    }

    private void OpenCommandPalette()
    {
        // Rebuilt on each opening so the role, Smart Lists and recent businesses are current. The
        // rebuild ends by refreshing the filtered list, which matters when the query is already
        // empty and the setter below therefore does no refresh.
        BuildCommandPaletteItems();
        CommandPaletteQuery = "";
        IsCommandPaletteOpen = true;
        SelectedCommandPaletteItem = FilteredCommandPaletteItems.FirstOrDefault();
    }

    private void CloseCommandPalette()
    {
        IsCommandPaletteOpen = false;
        CommandPaletteQuery = "";
        SelectedCommandPaletteItem = null;
    }

    private async Task ExecuteCommandPaletteItemAsync(CommandPaletteItemViewModel item)
    {
        // A null parameter, e.g. from pressing Enter, falls back to the highlighted item. Nothing
        // runs when the palette is already closed.
        item ??= SelectedCommandPaletteItem;
        if (!IsCommandPaletteOpen || item is null)
            return;

        // The palette closes before the item runs, so navigation happens with it out of the way.
        IsCommandPaletteOpen = false;
        SelectedCommandPaletteItem = null;

        await item.ExecuteAsync();
        // Cleared only after the item runs, because "Search businesses" reads CommandPaletteQuery
        // while it executes.
        CommandPaletteQuery = "";
    }

    private void BuildCommandPaletteItems()
    {
        // Rebuilt from scratch each time, so entries for a changed role, deleted Smart List or
        // evicted business disappear.
        CommandPaletteItems.Clear();

        AddWorkspaceCommand("Dashboard", "Overview", "Open the main GARNODOR dashboard.", "home overview metrics", "Dashboard");

        AddWorkspaceCommand("Business Explorer", "Businesses", "Search, filter and open business records.", "business company search contacts", "Businesses");
        // basePriority values here rank entries relative to each other. New business (110) and
        // Search businesses (100) sit above Smart Lists (80 pinned, 35 otherwise), recent
        // businesses (70) and plain workspace entries (20).
        CommandPaletteItems.Add(new CommandPaletteItemViewModel(
            "New business",
            "Businesses",
            "Create a business record manually.",
            "new add create manual business company",
            async () =>
            {
                // Navigates first so the new-record form opens with Businesses as the page Back
                // returns to.
                await NavigateAsync("Businesses");
                OnNewBusinessRequested();
            },
            basePriority: 110));

        CommandPaletteItems.Add(new CommandPaletteItemViewModel(
            "Search businesses",
            "Businesses",
            "Open Business Explorer and search using the palette text.",
            "business company phone email website postal",
            async () =>
            {
                // The query is trimmed and captured before navigation, and the palette clears it
                // only after this action completes.
                string query = CommandPaletteQuery.Trim();
                await NavigateAsync("Businesses");
                BusinessExplorer.SearchText = query;
                // Runs the explorer's own search only when its command allows it.
                if (BusinessExplorer.SearchCommand.CanExecute(null))
                    BusinessExplorer.SearchCommand.Execute(null);
            },
            basePriority: 100));

        AddWorkspaceCommand("Sales Pipeline", "CRM", "Manage opportunities on the sales Kanban board.", "crm opportunity deals pipeline kanban sales", "Sales Pipeline");

        AddWorkspaceCommand("Data Studio", "Data", "Open import sessions, mapping and validation.", "import csv excel mapping validation", "Import");
        AddWorkspaceCommand("Smart Lists", "Marketing", "Create and run dynamic business lists.", "segments saved filters marketing lists", "Smart Lists");
        AddWorkspaceCommand("Advanced Segmentation", "Marketing", "Build grouped AND/OR business segments.", "segment rules groups filter builder advanced", "Segments");
        AddWorkspaceCommand("Email Center", "Marketing", "Send a personalized email campaign to a Smart List or selection.", "email campaign bulk send blast newsletter smtp", "Bulk Email");

        // Admin-only pages appear only for admins, matching the access check in NavigateAsync.
        // Settings is listed under a different title for each role.
        if (IsAdmin)
        {
            AddWorkspaceCommand("Direct Mail", "Marketing", "Target a mailing list by location or postal code, export it, or print address labels.", "direct mail postal fsa labels print export mailing list", "Direct Mail");
            AddWorkspaceCommand("Data Export", "Reporting", "Export Businesses, Opportunities, or Activities to CSV or Excel.", "export csv excel download report", "Data Export");
            AddWorkspaceCommand("Settings", "System", "Open GARNODOR application settings.", "preferences configuration system", "Settings");
            AddWorkspaceCommand("Users", "System", $"Manage who can sign in to {Core.Licensing.AppEditionInfo.ProductName} and their roles.", "users admin accounts roles permissions", "Users");
        }

        if (!IsAdmin)
            AddWorkspaceCommand("My Settings", "System", "Your own settings: theme, the page GARNODOR-Pro opens on, and app messages.", "settings preferences my personal theme startup messages updates", "Settings");
        AddWorkspaceCommand("Help", "System", $"Keyboard shortcuts and a feature guide for every part of {Core.Licensing.AppEditionInfo.ProductName}.", "help shortcuts guide documentation support how to", "Help");

        // Pinned lists come first, then the rest in name order.
        foreach (SmartList smartList in SmartLists.SmartLists
                     .OrderByDescending(x => x.IsPinned)
                     .ThenBy(x => x.Name))
        {
            // Each action keeps its own copy, so every palette entry opens the list it was built
            // for.
            SmartList captured = smartList;
            CommandPaletteItems.Add(new CommandPaletteItemViewModel(
                captured.Name,
                captured.IsPinned ? "Pinned Smart List" : "Smart List",
                string.IsNullOrWhiteSpace(captured.Description) ? "Open and run this Smart List." : captured.Description,
                "smart list marketing " + captured.Name,
                async () =>
                {
                    await NavigateAsync("Smart Lists");
                    // The list is looked up again by Id after navigation reloads Smart Lists,
                    // instead of selecting the captured object. It is run only if it is still
                    // there.
                    SmartLists.SelectedSmartList = SmartLists.SmartLists.FirstOrDefault(x => x.Id == captured.Id);
                    if (SmartLists.SelectedSmartList != null)
                        SmartLists.RunCommand.Execute(null);
                },
                basePriority: captured.IsPinned ? 80 : 35));
        }

        foreach (Business recent in recentBusinesses)
        {
            Business capturedBusiness = recent;
            CommandPaletteItems.Add(new CommandPaletteItemViewModel(
                capturedBusiness.BusinessName,
                "Recent Business",
                string.Join(", ", new[] { capturedBusiness.City, capturedBusiness.Province, capturedBusiness.PostalCode }
                    .Where(x => !string.IsNullOrWhiteSpace(x))),
                $"recent business {capturedBusiness.BusinessName} {capturedBusiness.Phone} {capturedBusiness.Email} {capturedBusiness.Website}",
                () => OpenBusinessProfileAsync(capturedBusiness),
                basePriority: 70));
        }

        RefreshCommandPaletteItems();
    }

    /// <summary>
    /// Every workspace entry simply navigates to its page, at the lowest base priority.
    /// </summary>
    private void AddWorkspaceCommand(
        string title,
        string category,
        string description,
        string keywords,
        string workspace) =>
        CommandPaletteItems.Add(new CommandPaletteItemViewModel(
            title,
            category,
            description,
            keywords,
            () => NavigateAsync(workspace),
            basePriority: 20));

    private void RefreshCommandPaletteItems()
    {
        FilteredCommandPaletteItems.Clear();

        string query = CommandPaletteQuery.Trim();

        // Items scoring below zero are dropped; the rest are ordered by score, with ties broken
        // alphabetically by title.
        List<CommandPaletteItemViewModel> ranked = CommandPaletteItems
            .Select(item => new { Item = item, Score = item.Score(query) })
            .Where(x => x.Score >= 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Item.Title)
            .Select(x => x.Item)
            .ToList();

        // With any text typed, "Search businesses" is moved to the top. If it was filtered out it
        // is inserted anyway, so a search on the typed text is always offered first.
        if (!string.IsNullOrWhiteSpace(query))
        {
            CommandPaletteItemViewModel searchCommand = CommandPaletteItems.FirstOrDefault(x =>
                x.Title.Equals("Search businesses", StringComparison.OrdinalIgnoreCase));

            if (searchCommand != null)
            {
                ranked.Remove(searchCommand);
                ranked.Insert(0, searchCommand);
            }
        }

        // At most 30 entries are shown, and the first is highlighted so Enter runs it.
        foreach (CommandPaletteItemViewModel item in ranked.Take(30))
            FilteredCommandPaletteItems.Add(item);

        SelectedCommandPaletteItem = FilteredCommandPaletteItems.FirstOrDefault();
    }

    private void TrackRecentBusiness(Business business)
    {
        // Matched by Id, so reopening a business moves it to the front instead of listing it
        // twice.
        recentBusinesses.RemoveAll(x => x.Id == business.Id);
        recentBusinesses.Insert(0, business);

        // Keeps only the 8 most recent. Opening a ninth distinct business drops the oldest one.
        if (recentBusinesses.Count > 8)
            recentBusinesses.RemoveRange(8, recentBusinesses.Count - 8);

        // The palette is rebuilt right away so the recent entries are current the next time it
        // opens.
        BuildCommandPaletteItems();
    }
}
