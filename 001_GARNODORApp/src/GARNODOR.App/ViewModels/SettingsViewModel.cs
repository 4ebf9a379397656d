/*
 * Loads and saves the settings page's sections: outgoing email with Microsoft sign-in, personal
 * and shared preferences, labels, backup and restore, diagnostics, and license and update status.
 * Most sections pair a Load method, which reads a service into bindable properties, with a Save
 * method. The Save method validates or clamps those properties, reloads the stored record, changes
 * only its own fields and saves the whole record back, so one section's save does not overwrite
 * another section's stored values with stale copies. Most work runs inside the base class's
 * ExecuteBusyAsync and is exposed through the commands built in the constructor. After a
 * successful save, several methods push the new value into a shared static context so the rest of
 * the app follows without a restart. Both restores stage a marker and relaunch the executable.
 */
using System.Collections.ObjectModel;
using System.IO;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Reporting;
using GARNODOR.Core.Settings;
using GARNODOR.Core.Updates;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Settings;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace GARNODOR.App.ViewModels
{
    /// <summary>
    /// Backing for the Settings page: outgoing email (with the "Test Connection" action),
    /// personal and shared preferences, backup/restore, diagnostics and the license.
    /// </summary>
    public class SettingsViewModel : AsyncOperationViewModel
    {
        /// <summary>
        /// Injected services, held for the view model's lifetime and stored exactly as the
        /// constructor receives them.
        /// </summary>
        private readonly GARNODOR.Services.Settings.ISmtpSettingsService smtpSettingsService;
        private readonly GARNODOR.Services.Marketing.Email.IEmailDeliveryService emailDeliveryService;
        private readonly GARNODOR.Services.Settings.IUserPreferencesService userPreferencesService;
        private readonly GARNODOR.App.Services.IThemeService themeService;
        private readonly GARNODOR.Services.Identity.ICurrentUserService currentUserService;
        /// <summary>
        /// The asynchronous dialog service, used for warnings, errors, information boxes and
        /// ConfirmAsync. The constructor also hands this same instance to the base class.
        /// </summary>
        private readonly GARNODOR.App.Services.IApplicationDialogService dialogs;
        private readonly GARNODOR.Data.IDatabaseBackupService databaseBackupService;
        private readonly GARNODOR.Services.Settings.IFullBackupService fullBackupService;
        /// <summary>
        /// The synchronous dialog service. It is used only where an answer is needed without
        /// awaiting: the Confirm before signing out and the OpenFile pickers of both restores.
        /// </summary>
        private readonly GARNODOR.App.Services.IDialogService dialogService;
        private readonly GARNODOR.Services.Licensing.ILicenseService licenseService;
        private readonly GARNODOR.Services.Updates.IUpdateCheckService updateCheckService;
        private readonly GARNODOR.Services.Reporting.IReportScheduleSettingsService reportScheduleSettingsService;

        public SettingsViewModel(
            GARNODOR.Services.Settings.ISmtpSettingsService smtpSettingsService,
            GARNODOR.Services.Marketing.Email.IEmailDeliveryService emailDeliveryService,
            GARNODOR.Services.Settings.IUserPreferencesService userPreferencesService,
            GARNODOR.App.Services.IThemeService themeService,
            GARNODOR.Services.Identity.ICurrentUserService currentUserService,
            GARNODOR.App.Services.IApplicationDialogService dialogs,
            GARNODOR.Data.IDatabaseBackupService databaseBackupService,
            GARNODOR.Services.Settings.IFullBackupService fullBackupService,
            GARNODOR.App.Services.IDialogService dialogService,
            GARNODOR.Services.Licensing.ILicenseService licenseService,
            GARNODOR.Services.Updates.IUpdateCheckService updateCheckService,
            GARNODOR.Services.Reporting.IReportScheduleSettingsService reportScheduleSettingsService) : base(dialogs)
        {
            this.smtpSettingsService = smtpSettingsService;
            this.emailDeliveryService = emailDeliveryService;
            this.userPreferencesService = userPreferencesService;
            this.themeService = themeService;
            this.currentUserService = currentUserService;
            this.dialogs = dialogs;
            this.databaseBackupService = databaseBackupService;
            this.fullBackupService = fullBackupService;
            this.dialogService = dialogService;
            this.licenseService = licenseService;
            this.updateCheckService = updateCheckService;
            this.reportScheduleSettingsService = reportScheduleSettingsService;

            // Copied into a list once, at construction, so the theme picker offers whatever the
            // theme service listed at that moment.
            AvailableThemes = themeService.AvailableThemes.ToList();

            // Each async command wraps one method of this class and ignores its command parameter,
            // so every method reads what it needs from the bound properties instead.
            LoadThemeSettingCommand = new AsyncRelayCommand(async _ => await LoadThemeSettingAsync());
            SaveThemeSettingCommand = new AsyncRelayCommand(async _ => await SaveThemeSettingAsync());
            LoadSmtpSettingsCommand = new AsyncRelayCommand(async _ => await LoadSmtpSettingsAsync());
            SaveSmtpSettingsCommand = new AsyncRelayCommand(async _ => await SaveSmtpSettingsAsync());
            TestSmtpConnectionCommand = new AsyncRelayCommand(async _ => await TestSmtpConnectionAsync());
            SignInWithMicrosoftCommand = new AsyncRelayCommand(async _ => await SignInWithMicrosoftAsync());
            // Cancelling needs no await, so this is a plain RelayCommand. It cancels the token
            // source that SignInWithMicrosoftAsync stores for the length of one sign-in. The
            // null-conditional makes it do nothing when no sign-in is running.
            CancelMicrosoftSignInCommand = new RelayCommand(_ => microsoftSignInCancellation?.Cancel());
            SignOutMicrosoftCommand = new AsyncRelayCommand(async _ => await SignOutMicrosoftAsync());
            // Also a plain RelayCommand, because UseMicrosoftServer only fills in form fields and
            // saves nothing.
            UseMicrosoftServerCommand = new RelayCommand(_ => UseMicrosoftServer());
            LoadTimeZoneSettingCommand = new AsyncRelayCommand(async _ => await LoadTimeZoneSettingAsync());
            SaveTimeZoneSettingCommand = new AsyncRelayCommand(async _ => await SaveTimeZoneSettingAsync());
            LoadStartupSettingCommand = new AsyncRelayCommand(async _ => await LoadStartupSettingAsync());
            SaveStartupSettingCommand = new AsyncRelayCommand(async _ => await SaveStartupSettingAsync());
            SaveAppMessagesSettingCommand = new AsyncRelayCommand(async _ => await SaveAppMessagesSettingAsync());
            LoadImportSettingCommand = new AsyncRelayCommand(async _ => await LoadImportSettingAsync());
            SaveImportSettingCommand = new AsyncRelayCommand(async _ => await SaveImportSettingAsync());
            LoadSearchResultsSettingCommand = new AsyncRelayCommand(async _ => await LoadSearchResultsSettingAsync());
            SaveSearchResultsSettingCommand = new AsyncRelayCommand(async _ => await SaveSearchResultsSettingAsync());
            SaveNewRecordTypeCommand = new AsyncRelayCommand(async _ => await SaveNewRecordTypeAsync());
            SaveRecentActivityPeriodCommand = new AsyncRelayCommand(async _ => await SaveRecentActivityPeriodAsync());
            LoadSmartListResultsSettingCommand = new AsyncRelayCommand(async _ => await LoadSmartListResultsSettingAsync());
            SaveSmartListResultsSettingCommand = new AsyncRelayCommand(async _ => await SaveSmartListResultsSettingAsync());
            SaveSegmentationResultsSettingCommand = new AsyncRelayCommand(async _ => await SaveSegmentationResultsSettingAsync());
            SaveDirectMailResultsSettingCommand = new AsyncRelayCommand(async _ => await SaveDirectMailResultsSettingAsync());
            LoadCompanyLogoCommand = new AsyncRelayCommand(async _ => await LoadCompanyLogoAsync());
            ChooseCompanyLogoCommand = new AsyncRelayCommand(async _ => await ChooseCompanyLogoAsync());
            RemoveCompanyLogoCommand = new AsyncRelayCommand(async _ => await RemoveCompanyLogoAsync());
            ChooseExportFolderCommand = new AsyncRelayCommand(async _ => await ChooseExportFolderAsync());
            ResetExportFolderCommand = new AsyncRelayCommand(async _ => await ResetExportFolderAsync());
            LoadReportRecipientsCommand = new AsyncRelayCommand(async _ => await LoadReportRecipientsAsync());
            SaveReportRecipientsCommand = new AsyncRelayCommand(async _ => await SaveReportRecipientsAsync());
            SaveCustomFieldLabelsCommand = new AsyncRelayCommand(async _ => await SaveCustomFieldLabelsAsync());
            ResetCustomFieldLabelsCommand = new AsyncRelayCommand(async _ => await ResetCustomFieldLabelsAsync());
            SaveStageLabelsCommand = new AsyncRelayCommand(async _ => await SaveStageLabelsAsync());
            ResetStageLabelsCommand = new AsyncRelayCommand(async _ => await ResetStageLabelsAsync());
            LoadBackupSettingsCommand = new AsyncRelayCommand(async _ => await LoadBackupSettingsAsync());
            ChooseBackupFolderCommand = new AsyncRelayCommand(async _ => await ChooseBackupFolderAsync());
            ResetBackupFolderCommand = new AsyncRelayCommand(async _ => await ResetBackupFolderAsync());
            SaveBackupScheduleCommand = new AsyncRelayCommand(async _ => await SaveBackupScheduleAsync());
            BackupNowCommand = new AsyncRelayCommand(async _ => await BackupNowAsync());
            RestoreFromBackupCommand = new AsyncRelayCommand(async _ => await RestoreFromBackupAsync());
            FullBackupCommand = new AsyncRelayCommand(async _ => await FullBackupNowAsync());
            RestoreFullBackupCommand = new AsyncRelayCommand(async _ => await RestoreFullBackupAsync());
            SendDiagnosticsCommand = new AsyncRelayCommand(async _ => await SendDiagnosticsAsync());
            LoadLicenseStatusCommand = new AsyncRelayCommand(async _ => await LoadLicenseStatusAsync());
            ChangeLicenseKeyCommand = new AsyncRelayCommand(async _ => await ChangeLicenseKeyAsync());
            MoveLicenseCommand = new AsyncRelayCommand(async _ => await MoveLicenseToAnotherComputerAsync());
            UpgradeLicenseCommand = new AsyncRelayCommand(async _ => await UpgradeLicenseAsync());
            // Opens the fixed download page; a failure is shown as a warning under the given
            // title.
            DownloadUpdateCommand = new AsyncRelayCommand(async _ => await OpenLinkAsync(DownloadPageUrl, "Couldn't open the download page"));
            // The lambda reads updateNotesUrl when the command runs, not when it is built, so it
            // opens whatever release-notes address the last update check stored. HasUpdateNotes
            // tells the page whether there is one.
            OpenUpdateNotesCommand = new AsyncRelayCommand(async _ => await OpenLinkAsync(updateNotesUrl, "Couldn't open the release notes"));
            OpenReleaseNotesCommand = new AsyncRelayCommand(async _ => await OpenWebsitePageAsync($"release-notes#v{Version}"));
            OpenEulaCommand = new AsyncRelayCommand(async _ => await OpenWebsitePageAsync("eula"));
        }

        public string CompanyName { get; set; } = "RalnoNix";
        /// <summary>
        /// Computed once, when the view model is created, and not refreshed afterwards.
        /// </summary>
        public string DatabasePath { get; } = GARNODOR.Data.AppDbContext.GetDatabasePath();
        public string Version { get; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown";
        public string Edition { get; } = AppEditionInfo.Edition;

        /// <summary>
        /// A placeholder until LoadThemeSettingAsync replaces it with the current user's personal
        /// theme name.
        /// </summary>
        private string selectedTheme = "Light";
        public string SelectedTheme
        {
            get => selectedTheme;
            set => SetProperty(ref selectedTheme, value);
        }

        private string themeStatusMessage = string.Empty;
        /// <summary>
        /// Shown right next to the Save Theme button, kept separate from every other
        /// section's status message.
        /// </summary>
        public string ThemeStatusMessage
        {
            get => themeStatusMessage;
            set => SetProperty(ref themeStatusMessage, value);
        }

        /// <summary>
        /// A placeholder until LoadLicenseStatusAsync, or a successful ChangeLicenseKeyAsync,
        /// replaces it with the text built by DescribeStatus.
        /// </summary>
        private string licenseStatusText = "Checking license...";
        public string LicenseStatusText
        {
            get => licenseStatusText;
            set => SetProperty(ref licenseStatusText, value);
        }

        /// <summary>
        /// Shown read-only on the License card. Both license loaders put "Not licensed yet" here
        /// when the service returns a blank key, so after either loader runs this does not hold an
        /// empty string.
        /// </summary>
        private string activeLicenseKey = string.Empty;
        public string ActiveLicenseKey
        {
            get => activeLicenseKey;
            set => SetProperty(ref activeLicenseKey, value);
        }

        /// <summary>
        /// The key the user types. ChangeLicenseKeyAsync trims it before activating and clears it
        /// only when activation succeeds, so a rejected key stays in the box for correction.
        /// </summary>
        private string licenseKeyInput = string.Empty;
        public string LicenseKeyInput
        {
            get => licenseKeyInput;
            set => SetProperty(ref licenseKeyInput, value);
        }

        /// <summary>
        /// Filled in by RefreshUpdateStatusAsync and reset to empty at the start of every update
        /// check.
        /// </summary>
        private string newVersionText = string.Empty;
        public string NewVersionText
        {
            get => newVersionText;
            set => SetProperty(ref newVersionText, value);
        }

        private string newVersionTitle = "New version available";
        /// <summary>
        /// "New version available" normally, "Important update available" when the update
        /// check flags the release as important.
        /// </summary>
        public string NewVersionTitle
        {
            get => newVersionTitle;
            set => SetProperty(ref newVersionTitle, value);
        }

        /// <summary>
        /// True when the update check found a newer version than the one running.
        /// </summary>
        private bool isNewVersionAvailable;
        public bool IsNewVersionAvailable
        {
            get => isNewVersionAvailable;
            set => SetProperty(ref isNewVersionAvailable, value);
        }

        /// <summary>
        /// This is not a bindable property. RefreshUpdateStatusAsync writes the field and then
        /// raises HasUpdateNotes by hand, which is the only way the page learns that it changed.
        /// </summary>
        private string? updateNotesUrl;

        /// <summary>
        /// A blank or whitespace-only address counts as no notes. Being computed, its value reaches
        /// the page only when HasUpdateNotes is raised explicitly.
        /// </summary>
        public bool HasUpdateNotes => !string.IsNullOrWhiteSpace(updateNotesUrl);

        public ICommand DownloadUpdateCommand { get; }
        public ICommand OpenUpdateNotesCommand { get; }
        /// <summary>The download page address.</summary>
        private static string DownloadPageUrl => "https://garnodor-license.example/download";

        public ICommand OpenReleaseNotesCommand { get; }
        public ICommand OpenEulaCommand { get; }

        private const string WebsiteUrl = "https://garnodor-pro.example";

        /// <summary>
        /// Opens a page on the product website -- the public information pages (release
        /// notes, EULA).
        /// </summary>
        private async Task OpenWebsitePageAsync(string page)
        {
            // The address is WebsiteUrl, a slash, and then the page, so "eula" is appended after
            // the slash. On failure the launcher's error text is shown as a warning; success shows
            // nothing.
            if (!GARNODOR.App.Helpers.ExternalLinkLauncher.TryOpenWebsite($"{WebsiteUrl}/{page}", out string error))
            {
                await dialogs.ShowWarningAsync("Couldn't open the page", error);
            }
        }

        /// <summary>
        /// What the activated license covers -- e.g. "Covers GARNODOR-Pro version 3.x (and
        /// earlier)." From the license's own LicensedMajorVersion, when it has one.
        /// </summary>
        private string licensedVersionText = "";
        public string LicensedVersionText
        {
            get => licensedVersionText;
            set => SetProperty(ref licensedVersionText, value);
        }

        /// <summary>
        /// True when the update check reports an upgrade available for this license
        /// (see UpgradeOfferInfo). Drives the "Upgrade available" notice on the License card.
        /// </summary>
        private bool isUpgradeAvailable;
        public bool IsUpgradeAvailable
        {
            get => isUpgradeAvailable;
            set => SetProperty(ref isUpgradeAvailable, value);
        }

        private string upgradeOfferText = string.Empty;
        public string UpgradeOfferText
        {
            get => upgradeOfferText;
            set => SetProperty(ref upgradeOfferText, value);
        }

        private string licenseStatusMessage = string.Empty;
        /// <summary>
        /// Always shown below the License action buttons -- covers validation messages,
        /// errors, and the result of the last change-key / upgrade / move action.
        /// </summary>
        public string LicenseStatusMessage
        {
            get => licenseStatusMessage;
            set => SetProperty(ref licenseStatusMessage, value);
        }

        private bool isLicenseError;
        /// <summary>True when LicenseStatusMessage reports a problem; drives its error color.</summary>
        public bool IsLicenseError
        {
            get => isLicenseError;
            set => SetProperty(ref isLicenseError, value);
        }

        private string smtpHost = string.Empty;
        public string SmtpHost
        {
            get => smtpHost;
            set
            {
                // The dependent flag is raised again only when SetProperty reports a change. Every
                // dependent notification in this class follows the same pattern.
                if (SetProperty(ref smtpHost, value))
                {
                    OnPropertyChanged(nameof(SmtpMicrosoftSettingsMismatch));
                }
            }
        }

        /// <summary>
        /// Defaults to 587. SaveSmtpSettingsAsync and TestSmtpConnectionAsync both substitute 587
        /// when the port is zero or negative.
        /// </summary>
        private int smtpPort = 587;
        public int SmtpPort
        {
            get => smtpPort;
            set => SetProperty(ref smtpPort, value);
        }

        /// <summary>
        /// Defaults to on. ApplyMicrosoftServer and UseMicrosoftServer both force it on.
        /// </summary>
        private bool smtpUseSsl = true;
        public bool SmtpUseSsl
        {
            get => smtpUseSsl;
            set => SetProperty(ref smtpUseSsl, value);
        }

        /// <summary>
        /// Trimmed before it is saved or tested.
        /// </summary>
        private string smtpUsername = string.Empty;
        public string SmtpUsername
        {
            get => smtpUsername;
            set => SetProperty(ref smtpUsername, value);
        }

        private string smtpPassword = string.Empty;
        /// <summary>
        /// Bound to the PasswordBox on the Settings page. Never loaded back from storage;
        /// cleared again once the settings are saved.
        /// </summary>
        public string SmtpPassword
        {
            get => smtpPassword;
            set => SetProperty(ref smtpPassword, value);
        }

        /// <summary>
        /// Lets the page say that a password is stored without ever holding it. ApplySettings sets
        /// it from whether the stored encrypted password is non-empty, and a save can turn it on
        /// but not off.
        /// </summary>
        private bool smtpHasStoredPassword;
        public bool SmtpHasStoredPassword
        {
            get => smtpHasStoredPassword;
            set => SetProperty(ref smtpHasStoredPassword, value);
        }

        /// <summary>
        /// The From address, trimmed on save. Its setter raises the From mismatch flag and the
        /// combined flag again, because both compare this value with the signed-in account.
        /// </summary>
        private string smtpFromEmail = string.Empty;
        public string SmtpFromEmail
        {
            get => smtpFromEmail;
            set
            {
                if (SetProperty(ref smtpFromEmail, value))
                {
                    OnPropertyChanged(nameof(SmtpMicrosoftFromMismatch));
                    OnPropertyChanged(nameof(SmtpMicrosoftSettingsMismatch));
                }
            }
        }

        private string smtpFromName = string.Empty;
        public string SmtpFromName
        {
            get => smtpFromName;
            set => SetProperty(ref smtpFromName, value);
        }

        /// <summary>
        /// Trimmed and stored with the other email settings, but not copied into the settings
        /// object built for Test Connection.
        /// </summary>
        private string smtpMailingAddress = string.Empty;
        public string SmtpMailingAddress
        {
            get => smtpMailingAddress;
            set => SetProperty(ref smtpMailingAddress, value);
        }

        /// <summary>
        /// Used in place of a missing first name. A blank value is replaced by "there" both when
        /// loading and when saving, so storage does not receive a blank fallback from this page.
        /// </summary>
        private string smtpFirstNameFallback = "there";
        public string SmtpFirstNameFallback
        {
            get => smtpFirstNameFallback;
            set => SetProperty(ref smtpFirstNameFallback, value);
        }

        /// <summary>
        /// Milliseconds between sends. A negative entry is saved as 0, so -100 becomes 0 while 750
        /// stays 750.
        /// </summary>
        private int smtpThrottleMs = 750;
        public int SmtpThrottleMs
        {
            get => smtpThrottleMs;
            set => SetProperty(ref smtpThrottleMs, value);
        }

        /// <summary>
        /// One shared status line for the whole outgoing-email section. Load, save, test, sign-in,
        /// sign-out and Use Microsoft's Server all write to it.
        /// </summary>
        private string smtpStatusMessage = string.Empty;
        public string SmtpStatusMessage
        {
            get => smtpStatusMessage;
            set => SetProperty(ref smtpStatusMessage, value);
        }

        /// <summary>
        /// When true, outgoing email signs in with the Microsoft account the user signs into
        /// (see MicrosoftMailSignInService) and the password boxes below do nothing.
        /// </summary>
        private bool smtpUseMicrosoftSignIn;
        public bool SmtpUseMicrosoftSignIn
        {
            get => smtpUseMicrosoftSignIn;
            set
            {
                if (SetProperty(ref smtpUseMicrosoftSignIn, value))
                {
                    // The radio pair and the host check both read this flag, so all three
                    // dependents are raised again together.
                    OnPropertyChanged(nameof(SmtpUsePasswordSignIn));
                    OnPropertyChanged(nameof(SmtpMicrosoftHostMismatch));
                    OnPropertyChanged(nameof(SmtpMicrosoftSettingsMismatch));
                }
            }
        }

        /// <summary>
        /// The inverse of SmtpUseMicrosoftSignIn, used by the second radio button. Setting it
        /// writes the opposite value through the Microsoft property, so every notification,
        /// including this one, fires from a single place; setting true here turns Microsoft sign-in
        /// off.
        /// </summary>
        public bool SmtpUsePasswordSignIn
        {
            get => !smtpUseMicrosoftSignIn;
            set => SmtpUseMicrosoftSignIn = !value;
        }

        /// <summary>
        /// Set only from storage, through ApplySettings, and never typed by the user.
        /// UseMicrosoftServer copies it into the From field.
        /// </summary>
        private string smtpMicrosoftAccount = string.Empty;
        public string SmtpMicrosoftAccount
        {
            get => smtpMicrosoftAccount;
            set
            {
                if (SetProperty(ref smtpMicrosoftAccount, value))
                {
                    OnPropertyChanged(nameof(SmtpMicrosoftFromMismatch));
                    OnPropertyChanged(nameof(SmtpMicrosoftSettingsMismatch));
                }
            }
        }

        /// <summary>
        /// True once the user has signed into a Microsoft account for sending (a token is
        /// stored). Drives the sign-in/sign-out text and the mismatch warning.
        /// </summary>
        private bool smtpMicrosoftSignedIn;
        public bool SmtpMicrosoftSignedIn
        {
            get => smtpMicrosoftSignedIn;
            set
            {
                if (SetProperty(ref smtpMicrosoftSignedIn, value))
                {
                    OnPropertyChanged(nameof(SmtpMicrosoftFromMismatch));
                    OnPropertyChanged(nameof(SmtpMicrosoftSettingsMismatch));
                }
            }
        }

        private bool isMicrosoftSigningIn;
        /// <summary>True while the Microsoft sign-in page is waiting on the user; disables Sign in.</summary>
        public bool IsMicrosoftSigningIn
        {
            get => isMicrosoftSigningIn;
            set => SetProperty(ref isMicrosoftSigningIn, value);
        }

        /// <summary>
        /// Holds the token source only while SignInWithMicrosoftAsync runs. That method's finally
        /// block clears this field before the using declaration disposes the source, so the cancel
        /// command stops seeing it before it is disposed.
        /// </summary>
        private System.Threading.CancellationTokenSource? microsoftSignInCancellation;
        public ICommand CancelMicrosoftSignInCommand { get; }

        /// <summary>
        /// False in a copy of GARNODOR-Pro that wasn't set up for Microsoft sign-in -- the button
        /// tells the user plainly instead of failing mysteriously.
        /// </summary>
        public bool MicrosoftSignInAvailable => MicrosoftSignInConfig.IsAvailable;

        /// <summary>
        /// True when the signed-in Microsoft account and the "From email address" say
        /// different things -- warned about, never "fixed" silently.
        /// </summary>
        public bool SmtpMicrosoftFromMismatch =>
            SmtpMicrosoftSignedIn
            && !string.IsNullOrWhiteSpace(SmtpFromEmail)
            && !string.Equals(SmtpFromEmail.Trim(), SmtpMicrosoftAccount.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when Sign in with Microsoft is on and the SMTP host isn't one of Microsoft's.
        /// Offers Use Microsoft's Server as the fix.
        /// </summary>
        public bool SmtpMicrosoftHostMismatch =>
            SmtpUseMicrosoftSignIn
            && SmtpMicrosoftSignedIn
            && !MicrosoftSignInConfig.IsMicrosoftSmtpHost(SmtpHost);

        /// <summary>True when either outgoing-email check fails -- drives the one shared warning.</summary>
        public bool SmtpMicrosoftSettingsMismatch => SmtpMicrosoftHostMismatch || SmtpMicrosoftFromMismatch;

        /// <summary>
        /// Fetched from the app's host on every read instead of being injected. GetRequiredService
        /// throws InvalidOperationException when the service is not registered; inside
        /// SignInWithMicrosoftAsync that lands in the handler that shows the exception's message as
        /// a warning.
        /// </summary>
        private static GARNODOR.Services.Settings.IMicrosoftMailSignInService MicrosoftSignIn =>
            GARNODOR.App.App.Host.Services.GetRequiredService<GARNODOR.Services.Settings.IMicrosoftMailSignInService>();

        /// <summary>
        /// Runs the sign in -> save flow. Fills in the account and the server fields, switches
        /// to Sign in with Microsoft, and saves -- the user's only remaining step is Test
        /// Connection.
        /// </summary>
        public async Task SignInWithMicrosoftAsync()
        {
            // A second click while the browser page is still waiting returns at once, so a second
            // sign-in is not started alongside the first.
            if (IsMicrosoftSigningIn)
            {
                return;
            }

            // Checked before anything is created, so a copy without sign-in configuration gets a
            // plain warning and no token source is made.
            if (!MicrosoftSignInConfig.IsAvailable)
            {
                await dialogs.ShowWarningAsync("Sign in with Microsoft", "Sign in with Microsoft isn't set up in this copy of GARNODOR-Pro yet. Use username and password for now.");
                return;
            }

            // One token covers all four awaited steps below, so Cancel stops whichever of them is
            // running.
            using var cancellation = new System.Threading.CancellationTokenSource();
            microsoftSignInCancellation = cancellation;
            IsMicrosoftSigningIn = true;
            SmtpStatusMessage = "Finish signing in on the Microsoft page that opened in your browser...";

            try
            {
                // The order matters. First the account and refresh token are stored. Then the
                // settings are reloaded so the record already contains them, the server fields are
                // overwritten in that record, and it is saved with a null password, the same value
                // SaveSmtpSettingsAsync passes when no new password is typed.
                var result = await MicrosoftSignIn.SignInAsync(cancellation.Token);
                await smtpSettingsService.SaveMicrosoftSignInAsync(result.Account, result.RefreshToken, cancellation.Token);

                var settings = await smtpSettingsService.LoadAsync(cancellation.Token);
                ApplyMicrosoftServer(settings, result.Account);
                await smtpSettingsService.SaveAsync(settings, null, cancellation.Token);
                // The form is refilled from the saved record, so any unsaved field edits made
                // before signing in are replaced by the stored values.
                ApplySettings(settings);

                // settings.Host here is the host that ApplyMicrosoftServer derived from the
                // signed-in account.
                SmtpStatusMessage = $"Signed in with Microsoft as {result.Account}. Outgoing email now uses this account and {settings.Host}.";
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including its TaskCanceledException subclass, only updates the
                // status line. Catch blocks are tried in order, so this one has to stay ahead of
                // the general Exception catch.
                SmtpStatusMessage = "Microsoft sign-in cancelled.";
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException is shown as a warning carrying its own message
                // rather than as an error report.
                SmtpStatusMessage = "Microsoft sign-in didn't finish.";
                await dialogs.ShowWarningAsync("Sign in with Microsoft", exception.Message);
            }
            catch (Exception exception)
            {
                SmtpStatusMessage = "Microsoft sign-in didn't finish.";
                // Any other failure gets the full error dialog with the exception attached.
                await dialogs.ShowErrorAsync("Sign in with Microsoft", "The Microsoft sign-in failed.", exception);
            }
            finally
            {
                // Runs on every path (success, cancel or failure) and re-enables the Sign in
                // button.
                microsoftSignInCancellation = null;
                IsMicrosoftSigningIn = false;
            }
        }

        /// <summary>
        /// Host, port, SSL and the "from" address for Microsoft sign-in, derived from the
        /// signed-in account (see MicrosoftSignInConfig.SmtpHostFor).
        /// </summary>
        internal static void ApplyMicrosoftServer(GARNODOR.Core.Settings.SmtpSettings settings, string account)
        {
            // Changes the passed record in place and saves nothing; the caller does the saving.
            // UseMicrosoftServer sets the same four values on the form properties, so the two stay
            // equal only if both are changed together.
            settings.Host = MicrosoftSignInConfig.SmtpHostFor(account);
            settings.Port = MicrosoftSignInConfig.SmtpPort;
            settings.UseSsl = true;
            settings.FromEmail = account;
        }

        /// <summary>
        /// The "Use Microsoft's Server" action -- fills the three server fields out as
        /// Microsoft's so the user doesn't have to know them. Doesn't save; the whole
        /// form saves at once.
        /// </summary>
        public void UseMicrosoftServer()
        {
            // Does nothing until a Microsoft sign-in is recorded, because both the host and the
            // From address are derived from the signed-in account.
            if (!SmtpMicrosoftSignedIn)
            {
                return;
            }

            // Assigned through the properties so the mismatch warnings are evaluated again.
            // Afterwards From equals the account, which clears the From mismatch.
            SmtpHost = MicrosoftSignInConfig.SmtpHostFor(SmtpMicrosoftAccount);
            SmtpPort = MicrosoftSignInConfig.SmtpPort;
            SmtpUseSsl = true;
            SmtpFromEmail = SmtpMicrosoftAccount;
            SmtpStatusMessage = "Microsoft's server and your signed-in address are filled in. Click Save.";
        }

        /// <summary>Forgets the sign-in and switches back to username and password.</summary>
        public Task SignOutMicrosoftAsync()
        {
            // Asked synchronously, before any busy work starts. Declining returns a completed task
            // and leaves both storage and the form untouched.
            if (!dialogService.Confirm(
                    "Sign out of Microsoft",
                    $"GARNODOR-Pro will forget the Microsoft sign-in for {SmtpMicrosoftAccount} and stop sending email from it until you sign in again or enter a username and password."))
            {
                return Task.CompletedTask;
            }

            return ExecuteBusyAsync(
                "Signing out...",
                async token =>
                {
                    // The stored sign-in is cleared first, then the in-memory token. The record is
                    // then reloaded and applied, so the form shows exactly what storage holds
                    // after signing out.
                    await smtpSettingsService.ClearMicrosoftSignInAsync(token);
                    MicrosoftSignIn.ForgetCachedToken();
                    var settings = await smtpSettingsService.LoadAsync(token);
                    ApplySettings(settings);
                    SmtpStatusMessage = "Signed out of Microsoft. Outgoing email uses username and password again.";
                },
                showBusyMessage: true);
        }

        /// <summary>
        /// Null until LoadTimeZoneSettingAsync runs, and SaveTimeZoneSettingAsync refuses to save
        /// while it is null.
        /// </summary>
        private System.TimeZoneInfo? selectedTimeZone;
        /// <summary>Every time zone this computer knows about, for the Time Zone picker.</summary>
        public ObservableCollection<System.TimeZoneInfo> TimeZoneOptions { get; } =
            new(System.TimeZoneInfo.GetSystemTimeZones());

        public System.TimeZoneInfo? SelectedTimeZone
        {
            get => selectedTimeZone;
            set => SetProperty(ref selectedTimeZone, value);
        }

        private string timeZoneStatusMessage = string.Empty;
        public string TimeZoneStatusMessage
        {
            get => timeZoneStatusMessage;
            set => SetProperty(ref timeZoneStatusMessage, value);
        }

        /// <summary>
        /// Loads the saved SMTP settings into the properties above; the stored password is
        /// never surfaced.
        /// </summary>
        public Task LoadSmtpSettingsAsync() => ExecuteBusyAsync(
            "Loading email settings...",
            async token =>
            {
                // The status wording comes from the stored record's IsConfigured, not from the
                // form fields.
                var settings = await smtpSettingsService.LoadAsync(token);
                ApplySettings(settings);
                SmtpStatusMessage = settings.IsConfigured ? "Outgoing email is configured." : "Outgoing email is not configured yet.";
            },
            showBusyMessage: true);

        public Task SaveSmtpSettingsAsync() => ExecuteBusyAsync(
            "Saving email settings...",
            async token =>
            {
                // The two required fields are checked in this order before storage is read.
                // Returning here ends the busy operation with nothing saved.
                if (string.IsNullOrWhiteSpace(SmtpHost))
                {
                    await dialogs.ShowWarningAsync("Outgoing Email", "Enter an SMTP host.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(SmtpFromEmail))
                {
                    await dialogs.ShowWarningAsync("Outgoing Email", "Enter a \"from\" email address.");
                    return;
                }

                // The stored record is loaded and edited rather than built fresh, so fields this
                // form does not edit (Microsoft account, refresh token, encrypted password)
                // survive the save. The sign-in check also reads storage, not the form.
                var settings = await smtpSettingsService.LoadAsync(token);
                if (SmtpUseMicrosoftSignIn && !settings.HasMicrosoftSignIn)
                {
                    await dialogs.ShowWarningAsync("Outgoing Email", "Click Sign in with Microsoft first, or choose Username and password.");
                    return;
                }

                // Stored as the text "Microsoft" or "Password".
                settings.AuthMethod = SmtpUseMicrosoftSignIn ? "Microsoft" : "Password";
                settings.Host = SmtpHost.Trim();
                // A port of 0 or -25 becomes 587, while 465 is kept as typed.
                settings.Port = SmtpPort <= 0 ? 587 : SmtpPort;
                settings.UseSsl = SmtpUseSsl;
                settings.Username = SmtpUsername.Trim();
                settings.FromEmail = SmtpFromEmail.Trim();
                settings.FromName = SmtpFromName.Trim();
                settings.MailingAddress = SmtpMailingAddress.Trim();
                // A blank fallback is stored as "there", and "  Friend " is stored as "Friend".
                settings.FirstNameFallback = string.IsNullOrWhiteSpace(SmtpFirstNameFallback) ? "there" : SmtpFirstNameFallback.Trim();
                settings.ThrottleMillisecondsBetweenSends = SmtpThrottleMs < 0 ? 0 : SmtpThrottleMs;

                // An empty box means keep the stored password and is passed as null. The check is
                // IsNullOrEmpty, so a password made only of spaces is still sent as a new
                // password.
                string? newPassword = string.IsNullOrEmpty(SmtpPassword) ? null : SmtpPassword;

                await smtpSettingsService.SaveAsync(settings, newPassword, token);

                SmtpPassword = string.Empty;
                // Becomes true when a new password was just saved and otherwise keeps its earlier
                // value, so a save does not turn it off.
                SmtpHasStoredPassword = !string.IsNullOrEmpty(newPassword) || SmtpHasStoredPassword;
                // The Microsoft wording names the account from the stored record, not the From
                // field.
                SmtpStatusMessage = SmtpUseMicrosoftSignIn
                    ? $"Email settings saved. Sending as {settings.MicrosoftAccount} with Sign in with Microsoft."
                    : "Email settings saved.";
            },
            showBusyMessage: true);

        public Task TestSmtpConnectionAsync() => ExecuteBusyAsync(
            "Testing SMTP connection...",
            async token =>
            {
                // Build a settings object from the current form fields (not just what's
                // saved yet) so the user can test unsaved changes. Password: prefer what's
                // typed, fall back to the already-stored blob so testing a previously-saved
                // config doesn't require retyping it.
                var stored = await smtpSettingsService.LoadAsync(token);
                // Nothing is written to storage here. The test object leaves out MailingAddress,
                // FirstNameFallback and the throttle. EncryptedPassword is left empty when a
                // password is typed, and the encrypted form of the typed one replaces it below.
                var settings = new SmtpSettings
                {
                    Host = SmtpHost.Trim(),
                    Port = SmtpPort <= 0 ? 587 : SmtpPort,
                    UseSsl = SmtpUseSsl,
                    Username = SmtpUsername.Trim(),
                    FromEmail = SmtpFromEmail.Trim(),
                    FromName = SmtpFromName.Trim(),
                    AuthMethod = SmtpUseMicrosoftSignIn ? "Microsoft" : "Password",
                    MicrosoftAccount = stored.MicrosoftAccount,
                    EncryptedMicrosoftRefreshToken = stored.EncryptedMicrosoftRefreshToken,
                    EncryptedPassword = string.IsNullOrEmpty(SmtpPassword) ? stored.EncryptedPassword : string.Empty
                };

                // Checked against storage after the object is built but before any connection is
                // attempted.
                if (SmtpUseMicrosoftSignIn && !stored.HasMicrosoftSignIn)
                {
                    await dialogs.ShowWarningAsync("Outgoing Email", "Click Sign in with Microsoft first.");
                    return;
                }

                // A typed password is encrypted the same way a saved one is before testing.
                if (!string.IsNullOrEmpty(SmtpPassword))
                {
                    // With "abc" typed, the test uses the service's encryption of "abc". With the
                    // box empty, the stored blob copied above is used unchanged.
                    settings.EncryptedPassword = smtpSettingsService.EncryptPassword(SmtpPassword);
                }

                // A failed test throws out of the delegate here, so the success status and dialog
                // below are reached only when connecting and authenticating succeed.
                await emailDeliveryService.TestConnectionAsync(settings, token);
                SmtpStatusMessage = "Connection succeeded.";
                await dialogs.ShowInformationAsync(
                    "Outgoing Email",
                    SmtpUseMicrosoftSignIn
                        ? $"Connected and signed in as {stored.MicrosoftAccount} successfully."
                        : "Connected and authenticated successfully.");
            },
            showBusyMessage: true);

        /// <summary>
        /// Pushes one stored record into every form property. The password box is emptied, and only
        /// the stored-password flag is derived from the record.
        /// </summary>
        private void ApplySettings(GARNODOR.Core.Settings.SmtpSettings settings)
        {
            SmtpHost = settings.Host;
            SmtpPort = settings.Port;
            SmtpUseSsl = settings.UseSsl;
            SmtpUsername = settings.Username;
            SmtpFromEmail = settings.FromEmail;
            SmtpFromName = settings.FromName;
            SmtpMailingAddress = settings.MailingAddress;
            // The same blank-to-"there" rule that the save applies.
            SmtpFirstNameFallback = string.IsNullOrWhiteSpace(settings.FirstNameFallback) ? "there" : settings.FirstNameFallback;
            SmtpThrottleMs = settings.ThrottleMillisecondsBetweenSends;
            SmtpHasStoredPassword = !string.IsNullOrEmpty(settings.EncryptedPassword);
            SmtpPassword = string.Empty;
            // The three sign-in properties are set after From, so each dependent notification sees
            // the final From value.
            SmtpUseMicrosoftSignIn = settings.UsesMicrosoftSignIn;
            SmtpMicrosoftSignedIn = settings.HasMicrosoftSignIn;
            SmtpMicrosoftAccount = settings.MicrosoftAccount;
            // The three mismatch flags are raised once more, unconditionally, after every input
            // they read has been set. The warning therefore reflects the complete loaded state
            // even when no individual setter reported a change.
            OnPropertyChanged(nameof(SmtpMicrosoftFromMismatch));
            OnPropertyChanged(nameof(SmtpMicrosoftHostMismatch));
            OnPropertyChanged(nameof(SmtpMicrosoftSettingsMismatch));
        }

        public Task LoadTimeZoneSettingAsync() => ExecuteBusyAsync(
            "Loading time zone...",
            async token =>
            {
                // A blank stored id resolves to the machine's local zone, as the status wording
                // below reflects.
                var preferences = await userPreferencesService.LoadAsync(token);
                var resolved = AppTimeZoneContext.Resolve(preferences.TimeZoneId);
                // Matching by Id selects the entry from the picker's own list. If the resolved
                // zone is not in that list, the resolved object is used directly.
                SelectedTimeZone = TimeZoneOptions.FirstOrDefault(z => z.Id == resolved.Id) ?? resolved;
                TimeZoneStatusMessage = string.IsNullOrWhiteSpace(preferences.TimeZoneId)
                    ? $"Using your machine's local time zone ({resolved.DisplayName})."
                    : $"Timestamps are shown in {resolved.DisplayName}.";
            });

        private bool resumeLastWorkspaceOnStartup = true;
        /// <summary>
        /// True (default): GARNODOR-Pro reopens on whatever workspace was showing last time it
        /// closed. False: it always opens on the Dashboard.
        /// </summary>
        public bool ResumeLastWorkspaceOnStartup
        {
            get => resumeLastWorkspaceOnStartup;
            set => SetProperty(ref resumeLastWorkspaceOnStartup, value);
        }

        private string startupStatusMessage = string.Empty;
        public string StartupStatusMessage
        {
            get => startupStatusMessage;
            set => SetProperty(ref startupStatusMessage, value);
        }

        /// <summary>Whether to show announcements from the publisher along the top of the app.</summary>
        private bool showAppMessages = true;
        public bool ShowAppMessages
        {
            get => showAppMessages;
            set => SetProperty(ref showAppMessages, value);
        }

        /// <summary>Whether to show the bar when a new version is out.</summary>
        private bool showUpdateNotices = true;
        public bool ShowUpdateNotices
        {
            get => showUpdateNotices;
            set => SetProperty(ref showUpdateNotices, value);
        }

        /// <summary>Whether to show the bar when a paid major upgrade is on offer.</summary>
        private bool showUpgradeOffers = true;
        public bool ShowUpgradeOffers
        {
            get => showUpgradeOffers;
            set => SetProperty(ref showUpgradeOffers, value);
        }

        private string appMessagesStatusMessage = string.Empty;
        public string AppMessagesStatusMessage
        {
            get => appMessagesStatusMessage;
            set => SetProperty(ref appMessagesStatusMessage, value);
        }

        /// <summary>
        /// Defaults to 10000 until loaded. The save keeps it at 1 or above, with no upper bound.
        /// </summary>
        private int maxRecordsPerImport = 10000;
        /// <summary>Per-file cap applied at the very start of every CSV import; see UserPreferences.</summary>
        public int MaxRecordsPerImport
        {
            get => maxRecordsPerImport;
            set => SetProperty(ref maxRecordsPerImport, value);
        }

        private string importSettingStatusMessage = string.Empty;
        public string ImportSettingStatusMessage
        {
            get => importSettingStatusMessage;
            set => SetProperty(ref importSettingStatusMessage, value);
        }

        /// <summary>
        /// Defaults to false, meaning Business, until LoadSearchResultsSettingAsync reads the
        /// stored type.
        /// </summary>
        private bool newRecordIsPerson;
        /// <summary>
        /// True: the New button starts each record as a Person. False: as a Business.
        /// </summary>
        public bool NewRecordIsPerson
        {
            get => newRecordIsPerson;
            set
            {
                if (SetProperty(ref newRecordIsPerson, value))
                {
                    OnPropertyChanged(nameof(NewRecordIsBusiness));
                }
            }
        }

        /// <summary>
        /// The Business half of the radio pair. Setting it to true switches to Business; false is
        /// ignored, because moving back to Person happens through NewRecordIsPerson.
        /// </summary>
        public bool NewRecordIsBusiness
        {
            get => !newRecordIsPerson;
            set
            {
                if (value)
                {
                    NewRecordIsPerson = false;
                }
            }
        }

        private string newRecordTypeStatusMessage = string.Empty;
        public string NewRecordTypeStatusMessage
        {
            get => newRecordTypeStatusMessage;
            set => SetProperty(ref newRecordTypeStatusMessage, value);
        }

        public ICommand SaveNewRecordTypeCommand { get; }

        /// <summary>
        /// The choices the Dashboard's "Recent CRM Activity" period picker offers.
        /// </summary>
        public IReadOnlyList<string> RecentActivityPeriodOptions { get; } =
            DashboardActivityPeriod.Labels;

        /// <summary>
        /// Defaults to "All" until LoadSearchResultsSettingAsync converts the stored number of
        /// years into its label.
        /// </summary>
        private string recentActivityPeriod = "All";
        /// <summary>
        /// The chosen period's label, so the dropdown can display it directly; see
        /// UserPreferences.DashboardRecentActivityYears for the stored number behind it.
        /// </summary>
        public string RecentActivityPeriod
        {
            get => recentActivityPeriod;
            set => SetProperty(ref recentActivityPeriod, value);
        }

        private string recentActivityPeriodStatusMessage = string.Empty;
        public string RecentActivityPeriodStatusMessage
        {
            get => recentActivityPeriodStatusMessage;
            set => SetProperty(ref recentActivityPeriodStatusMessage, value);
        }

        public ICommand SaveRecentActivityPeriodCommand { get; }

        /// <summary>
        /// Clamped to the range 1 to 25,000 on save, with a warning when the typed value was
        /// outside it.
        /// </summary>
        private int maxSearchResults = 1000;
        /// <summary>
        /// How many matches Business Explorer returns per search; see
        /// UserPreferences.MaxSearchResults.
        /// </summary>
        public int MaxSearchResults
        {
            get => maxSearchResults;
            set => SetProperty(ref maxSearchResults, value);
        }

        private string searchResultsSettingStatusMessage = string.Empty;
        public string SearchResultsSettingStatusMessage
        {
            get => searchResultsSettingStatusMessage;
            set => SetProperty(ref searchResultsSettingStatusMessage, value);
        }

        /// <summary>
        /// Clamped to 1 to 25,000 on save. It is loaded without a fallback, unlike the segmentation
        /// and direct-mail limits.
        /// </summary>
        private int maxSmartListResults = 1000;
        /// <summary>
        /// How many matches a Smart List preview/run returns; see
        /// UserPreferences.MaxSmartListResults.
        /// </summary>
        public int MaxSmartListResults
        {
            get => maxSmartListResults;
            set => SetProperty(ref maxSmartListResults, value);
        }

        private string smartListResultsSettingStatusMessage = string.Empty;
        public string SmartListResultsSettingStatusMessage
        {
            get => smartListResultsSettingStatusMessage;
            set => SetProperty(ref smartListResultsSettingStatusMessage, value);
        }

        /// <summary>
        /// A copy of the chosen image sitting in AppEditionInfo.DataDirectory -- never the
        /// original path, which the user could delete or move later. Empty means "no logo".
        /// </summary>
        private string companyLogoPath = string.Empty;
        public string CompanyLogoPath
        {
            get => companyLogoPath;
            set => SetProperty(ref companyLogoPath, value);
        }

        /// <summary>
        /// Set together with CompanyLogoPath by ApplyLogoPath, and true only when the path names an
        /// existing file.
        /// </summary>
        private bool hasCompanyLogo;
        public bool HasCompanyLogo
        {
            get => hasCompanyLogo;
            set => SetProperty(ref hasCompanyLogo, value);
        }

        private string companyLogoStatusMessage = string.Empty;
        public string CompanyLogoStatusMessage
        {
            get => companyLogoStatusMessage;
            set => SetProperty(ref companyLogoStatusMessage, value);
        }

        private string exportFolderPath = string.Empty;
        /// <summary>
        /// A user-chosen folder for exported files. Empty means the default location
        /// (Desktop\GARNODOR-Exports).
        /// </summary>
        public string ExportFolderPath
        {
            get => exportFolderPath;
            set
            {
                if (SetProperty(ref exportFolderPath, value))
                {
                    OnPropertyChanged(nameof(ExportFolderDisplay));
                    OnPropertyChanged(nameof(HasCustomExportFolder));
                }
            }
        }

        /// <summary>
        /// A whitespace-only path counts as no custom folder.
        /// </summary>
        public bool HasCustomExportFolder => !string.IsNullOrWhiteSpace(ExportFolderPath);

        private string exportFolderStatusMessage = string.Empty;
        public string ExportFolderStatusMessage
        {
            get => exportFolderStatusMessage;
            set => SetProperty(ref exportFolderStatusMessage, value);
        }

        /// <summary>
        /// The page shows this instead of the raw path, so the default case gets a readable label
        /// rather than an empty value.
        /// </summary>
        public string ExportFolderDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ExportFolderPath))
                {
                    return ExportFolderPath;
                }

                return @"Default (Desktop\GARNODOR-Exports)";
            }
        }

        /// <summary>
        /// Kept exactly as typed apart from trimming on save. ReportRecipientParser counts the
        /// valid addresses in it when loading and saving.
        /// </summary>
        private string reportRecipientEmails = string.Empty;
        /// <summary>
        /// Where scheduled reports are sent. Comma- or semicolon-separated; see
        /// UserPreferences.ReportRecipientEmails.
        /// </summary>
        public string ReportRecipientEmails
        {
            get => reportRecipientEmails;
            set => SetProperty(ref reportRecipientEmails, value);
        }

        private string reportRecipientStatusMessage = string.Empty;
        public string ReportRecipientStatusMessage
        {
            get => reportRecipientStatusMessage;
            set => SetProperty(ref reportRecipientStatusMessage, value);
        }

        private string stageLabelsStatusMessage = string.Empty;
        public string StageLabelsStatusMessage
        {
            get => stageLabelsStatusMessage;
            set => SetProperty(ref stageLabelsStatusMessage, value);
        }

        /// <summary>
        /// Fixed at 30, the same as CustomFieldLabelMaxLength.
        /// </summary>
        public int StageLabelMaxLength => 30;

        /// <summary>
        /// One row per pipeline stage in the Sales Pipeline Stages settings section: its
        /// stable internal name, its editable display name, and whether it's shown on the
        /// pipeline board. Save writes the whole set back to preferences and applies it live.
        /// </summary>
        public ObservableCollection<StageNameRow> StageNameRows { get; } = new(
            OpportunityStages.All.Select(stage => new StageNameRow(stage)));

        /// <summary>
        /// Defaults to its default name. SaveCustomFieldLabelsAsync stores an empty string whenever
        /// the label equals that default.
        /// </summary>
        private string other1Label = "Other 1";
        public string Other1Label
        {
            get => other1Label;
            set => SetProperty(ref other1Label, value);
        }

        private string other2Label = "Other 2";
        public string Other2Label
        {
            get => other2Label;
            set => SetProperty(ref other2Label, value);
        }

        private string other3Label = "Other 3";
        public string Other3Label
        {
            get => other3Label;
            set => SetProperty(ref other3Label, value);
        }

        private string customFieldLabelsStatusMessage = string.Empty;
        public string CustomFieldLabelsStatusMessage
        {
            get => customFieldLabelsStatusMessage;
            set => SetProperty(ref customFieldLabelsStatusMessage, value);
        }

        public int CustomFieldLabelMaxLength => 30;

        private string backupFolderPath = string.Empty;
        /// <summary>
        /// A user-chosen folder for both manual and automatic backups. Empty means the
        /// default AppEditionInfo.DataDirectory\Backups location.
        /// </summary>
        public string BackupFolderPath
        {
            get => backupFolderPath;
            set
            {
                if (SetProperty(ref backupFolderPath, value))
                {
                    OnPropertyChanged(nameof(BackupFolderDisplay));
                }
            }
        }

        /// <summary>
        /// In the default case, %LocalAppData% is shown as literal text and is not expanded.
        /// </summary>
        public string BackupFolderDisplay =>
            !string.IsNullOrWhiteSpace(BackupFolderPath)
                ? BackupFolderPath
                : $@"Default (%LocalAppData%\{GARNODOR.Core.Licensing.AppEditionInfo.ProductName}\Backups)";

        private bool autoBackupEnabled;
        public bool AutoBackupEnabled
        {
            get => autoBackupEnabled;
            set => SetProperty(ref autoBackupEnabled, value);
        }

        /// <summary>
        /// With the defaults (hour 2, minute 0) the schedule reads 02:00. SaveBackupScheduleAsync
        /// clamps both values before storing them.
        /// </summary>
        private int autoBackupHourOfDay = 2;
        public int AutoBackupHourOfDay
        {
            get => autoBackupHourOfDay;
            set => SetProperty(ref autoBackupHourOfDay, value);
        }

        private int autoBackupMinuteOfDay;
        public int AutoBackupMinuteOfDay
        {
            get => autoBackupMinuteOfDay;
            set => SetProperty(ref autoBackupMinuteOfDay, value);
        }

        private bool autoBackupDeleteOldEnabled = true;
        /// <summary>
        /// Whether old automatic backups get deleted after a new one is made and the backup
        /// window has passed -- see AutoBackupRetention. Off keeps every backup and leaves
        /// cleanup entirely to you.
        /// </summary>
        public bool AutoBackupDeleteOldEnabled
        {
            get => autoBackupDeleteOldEnabled;
            set => SetProperty(ref autoBackupDeleteOldEnabled, value);
        }

        private int autoBackupKeepDays = 14;
        /// <summary>
        /// The backup window in days; automatic backups older than it can be deleted.
        /// Clamped when loading and saving -- see AutoBackupRetention.ClampDays.
        /// </summary>
        public int AutoBackupKeepDays
        {
            get => autoBackupKeepDays;
            set => SetProperty(ref autoBackupKeepDays, value);
        }

        /// <summary>
        /// Written by the backup-folder, schedule and Backup Now actions. Loading and saving the
        /// schedule append the retention sentence to it.
        /// </summary>
        private string backupStatusMessage = string.Empty;
        public string BackupStatusMessage
        {
            get => backupStatusMessage;
            set => SetProperty(ref backupStatusMessage, value);
        }

        private string restoreStatusMessage = string.Empty;
        public string RestoreStatusMessage
        {
            get => restoreStatusMessage;
            set => SetProperty(ref restoreStatusMessage, value);
        }

        private string fullBackupStatusMessage = string.Empty;
        public string FullBackupStatusMessage
        {
            get => fullBackupStatusMessage;
            set => SetProperty(ref fullBackupStatusMessage, value);
        }

        private string fullRestoreStatusMessage = string.Empty;
        public string FullRestoreStatusMessage
        {
            get => fullRestoreStatusMessage;
            set => SetProperty(ref fullRestoreStatusMessage, value);
        }

        private string diagnosticsStatusMessage = string.Empty;
        public string DiagnosticsStatusMessage
        {
            get => diagnosticsStatusMessage;
            set => SetProperty(ref diagnosticsStatusMessage, value);
        }

        /// <summary>
        /// How many recipients an Advanced Segmentation run loads at a time (1 to 25,000),
        /// kept separate from MaxSmartListResults.
        /// </summary>
        private int maxSegmentationResults = 5000;
        public int MaxSegmentationResults
        {
            get => maxSegmentationResults;
            set => SetProperty(ref maxSegmentationResults, value);
        }

        private string segmentationResultsSettingStatusMessage = string.Empty;
        public string SegmentationResultsSettingStatusMessage
        {
            get => segmentationResultsSettingStatusMessage;
            set => SetProperty(ref segmentationResultsSettingStatusMessage, value);
        }

        public ICommand SaveSegmentationResultsSettingCommand { get; }

        /// <summary>
        /// A stored value of 0 or less loads as 5000, so the box does not start at zero or below.
        /// </summary>
        public Task LoadSegmentationResultsSettingAsync() => ExecuteBusyAsync(
            "Loading Segmentation Results Limit setting...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                MaxSegmentationResults = preferences.MaxSegmentationResults > 0
                    ? preferences.MaxSegmentationResults
                    : 5000;
                SegmentationResultsSettingStatusMessage =
                    $"An Advanced Segmentation run currently loads at most {MaxSegmentationResults:N0} at a time.";
            },
            showBusyMessage: false);

        public Task SaveSegmentationResultsSettingAsync() => ExecuteBusyAsync(
            "Saving Segmentation Results Limit setting...",
            async token =>
            {
                // 30000 becomes 25000 and 0 becomes 1, each with a warning; 12000 passes unchanged
                // with no warning. The save carries on after the warning is dismissed.
                var newLimit = Math.Clamp(MaxSegmentationResults, 1, 25000);
                if (newLimit != MaxSegmentationResults)
                {
                    await dialogs.ShowWarningAsync(
                        "Segmentation Results Limit",
                        $"{MaxSegmentationResults:N0} is not a permitted value. This limit " +
                        $"must be between 1 and 25,000, so it has been set to {newLimit:N0} instead.");
                }

                // Written back so the box shows the value that is actually stored.
                MaxSegmentationResults = newLimit;

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.MaxSegmentationResults = newLimit;
                await userPreferencesService.SaveAsync(preferences, token);

                SegmentationResultsSettingStatusMessage =
                    $"Saved. Advanced Segmentation runs now load at most {newLimit:N0} at a time. " +
                    "A higher limit can make broad searches slower to load.";
            },
            showBusyMessage: true);

        private int maxDirectMailResults = 1000;
        public int MaxDirectMailResults
        {
            get => maxDirectMailResults;
            set => SetProperty(ref maxDirectMailResults, value);
        }

        private string directMailResultsSettingStatusMessage = string.Empty;
        public string DirectMailResultsSettingStatusMessage
        {
            get => directMailResultsSettingStatusMessage;
            set => SetProperty(ref directMailResultsSettingStatusMessage, value);
        }

        public ICommand SaveDirectMailResultsSettingCommand { get; }

        /// <summary>
        /// Same rule as the segmentation limit, with 1000 as the fallback for stored values of 0 or
        /// less.
        /// </summary>
        public Task LoadDirectMailResultsSettingAsync() => ExecuteBusyAsync(
            "Loading Direct Mail Recipients Limit setting...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                MaxDirectMailResults = preferences.MaxDirectMailResults > 0
                    ? preferences.MaxDirectMailResults
                    : 1000;
                DirectMailResultsSettingStatusMessage =
                    $"A Direct Mail search currently loads at most {MaxDirectMailResults:N0} at a time.";
            },
            showBusyMessage: false);

        public Task SaveDirectMailResultsSettingAsync() => ExecuteBusyAsync(
            "Saving Direct Mail Recipients Limit setting...",
            async token =>
            {
                // The same 1-to-25,000 clamp and warning as the segmentation limit.
                var newLimit = Math.Clamp(MaxDirectMailResults, 1, 25000);
                if (newLimit != MaxDirectMailResults)
                {
                    await dialogs.ShowWarningAsync(
                        "Direct Mail Recipients Limit",
                        $"{MaxDirectMailResults:N0} is not a permitted value. This limit " +
                        $"must be between 1 and 25,000, so it has been set to {newLimit:N0} instead.");
                }

                MaxDirectMailResults = newLimit;

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.MaxDirectMailResults = newLimit;
                await userPreferencesService.SaveAsync(preferences, token);

                DirectMailResultsSettingStatusMessage =
                    $"Saved. Direct Mail searches now load at most {newLimit:N0} at a time. " +
                    "A higher limit can make broad searches slower to load.";
            },
            showBusyMessage: true);

        public Task LoadThemeSettingAsync() => ExecuteBusyAsync(
            "Loading theme...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // Reads the theme from the current user's personal entry, not from the shared
                // ThemeName.
                SelectedTheme = preferences.GetPersonal(currentUserService.Username).ThemeName;
            });

        public Task SaveThemeSettingAsync() => ExecuteBusyAsync(
            "Applying theme...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.GetPersonal(currentUserService.Username).ThemeName = SelectedTheme;
                // Keep the shared ThemeName in step for now; see PersonalPreferences.
                preferences.ThemeName = SelectedTheme;
                // Saved before the theme is applied, so a failed save throws before ApplyTheme and
                // ThemeChanged run, and the screen keeps its old theme.
                await userPreferencesService.SaveAsync(preferences, token);
                themeService.ApplyTheme(SelectedTheme);
                // Raised after the theme is applied; subscribers receive the new theme name.
                ThemeChanged?.Invoke(SelectedTheme);
                ThemeStatusMessage = $"Theme changed to \"{SelectedTheme}\".";
            },
            showBusyMessage: true);

        public ICommand LoadThemeSettingCommand { get; }
        public ICommand SaveThemeSettingCommand { get; }
        public IReadOnlyList<string> AvailableThemes { get; }
        public event Action<string>? ThemeChanged;

        public Task LoadCompanyLogoAsync() => ExecuteBusyAsync(
            "Loading logo setting...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // A stored path whose file no longer exists shows as no logo, but the stored
                // preference itself is not cleared here.
                ApplyLogoPath(preferences.CompanyLogoPath);
                CompanyLogoStatusMessage = HasCompanyLogo
                    ? "This logo appears in the app's top-left header."
                    : $"No logo set -- the default {AppEditionInfo.ProductName} icon is shown instead.";
            });

        public Task ChooseCompanyLogoAsync() => ExecuteBusyAsync(
            "Setting company logo...",
            async token =>
            {
                var openFileDialog = new OpenFileDialog
                {
                    Title = "Choose Company Logo",
                    Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*",
                };
                // Cancelling the picker returns before anything is copied or saved.
                if (openFileDialog.ShowDialog() != true)
                {
                    return;
                }

                var directory = AppEditionInfo.DataDirectory;
                Directory.CreateDirectory(directory);
                // The copy gets the fixed name CompanyLogo plus the source file's extension.
                // Picking "logo.png" writes "CompanyLogo.png" in the data directory and replaces
                // an earlier copy that has the same extension.
                var destination = Path.Combine(directory, $"CompanyLogo{Path.GetExtension(openFileDialog.FileName)}");
                // The file is copied before the preference is saved, so a failed copy throws
                // before the stored path changes.
                File.Copy(openFileDialog.FileName, destination, overwrite: true);

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.CompanyLogoPath = destination;
                await userPreferencesService.SaveAsync(preferences, token);

                ApplyLogoPath(destination);
                CompanyLogoStatusMessage = "Saved. The new logo now appears in the app's header.";
            },
            showBusyMessage: true);

        public Task RemoveCompanyLogoAsync() => ExecuteBusyAsync(
            "Removing company logo...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // Only the preference is cleared; the copied image file stays in the data
                // directory.
                preferences.CompanyLogoPath = string.Empty;
                await userPreferencesService.SaveAsync(preferences, token);

                ApplyLogoPath(string.Empty);
                CompanyLogoStatusMessage = $"Logo removed -- the default {AppEditionInfo.ProductName} icon is shown instead.";
            },
            showBusyMessage: true);

        public Task LoadExportFolderSettingAsync() => ExecuteBusyAsync(
            "Loading export folder setting...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // Assigning through the property also raises ExportFolderDisplay and
                // HasCustomExportFolder again.
                ExportFolderPath = preferences.ExportFolderPath;
            });

        public Task ChooseExportFolderAsync() => ExecuteBusyAsync(
            "Setting export folder...",
            async token =>
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "Choose Export Folder",
                    Multiselect = false,
                };
                // Cancelling the folder dialog leaves the stored folder unchanged.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.ExportFolderPath = dialog.FolderName;
                await userPreferencesService.SaveAsync(preferences, token);
                // The property is updated only after the save returns, so the page does not show a
                // folder that failed to store.
                ExportFolderPath = dialog.FolderName;
                ExportFolderStatusMessage = "Saved. New exports will be written here.";
            },
            showBusyMessage: true);

        public Task ResetExportFolderAsync() => ExecuteBusyAsync(
            "Resetting export folder...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.ExportFolderPath = string.Empty;
                await userPreferencesService.SaveAsync(preferences, token);
                ExportFolderPath = string.Empty;
                ExportFolderStatusMessage = @"Reset to the default location (Desktop\GARNODOR-Exports).";
            },
            showBusyMessage: true);

        public Task LoadReportRecipientsAsync() => ExecuteBusyAsync(
            "Loading report recipients...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                ReportRecipientEmails = preferences.ReportRecipientEmails;
                // The parser is used here only to count recipients for the status line; the raw
                // text stays in the box.
                var recipients = ReportRecipientParser.Parse(ReportRecipientEmails);
                ReportRecipientStatusMessage = recipients.Count == 0
                    ? "No recipients configured yet -- scheduled reports won't send until you add at least one."
                    : $"Scheduled reports are sent to {recipients.Count} recipient(s).";
            });

        public Task LoadCustomFieldLabelsAsync() => ExecuteBusyAsync(
            "Loading custom field names...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // Stored values go through the same Normalize call the save uses, with the default
                // name passed as the fallback.
                Other1Label = CustomFieldLabels.Normalize(preferences.Other1Label, "Other 1");
                Other2Label = CustomFieldLabels.Normalize(preferences.Other2Label, "Other 2");
                Other3Label = CustomFieldLabels.Normalize(preferences.Other3Label, "Other 3");
                CustomFieldLabelsStatusMessage = string.Empty;
            });

        public async Task SaveCustomFieldLabelsAsync()
        {
            // Validation runs before the busy operation, so a rejected set of names shows its
            // warning without a busy indicator.
            var label1 = CustomFieldLabels.Normalize(Other1Label, "Other 1");
            var label2 = CustomFieldLabels.Normalize(Other2Label, "Other 2");
            var label3 = CustomFieldLabels.Normalize(Other3Label, "Other 3");

            // The comparison ignores case, so "Region" and "region" count as the same name.
            if (string.Equals(label1, label2, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label1, label3, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label2, label3, StringComparison.OrdinalIgnoreCase))
            {
                CustomFieldLabelsStatusMessage = "Not saved: each field needs a different name.";
                await dialogs.ShowWarningAsync(
                    "Field names must be different",
                    "Two of the three fields have the same name. Give each field its own name, then click Save.");
                return;
            }

            await ExecuteBusyAsync(
                "Saving custom field names...",
                async token =>
                {
                    var preferences = await userPreferencesService.LoadAsync(token);
                    // A label equal to its default is stored as empty. The == test is
                    // case-sensitive, so "Other 1" is stored as empty but "other 1" is stored as
                    // typed.
                    preferences.Other1Label = label1 == "Other 1" ? string.Empty : label1;
                    preferences.Other2Label = label2 == "Other 2" ? string.Empty : label2;
                    preferences.Other3Label = label3 == "Other 3" ? string.Empty : label3;
                    await userPreferencesService.SaveAsync(preferences, token);

                    Other1Label = label1;
                    Other2Label = label2;
                    Other3Label = label3;
                    // The live labels change only after the save succeeds, so other screens pick
                    // up only names that were stored.
                    CustomFieldLabels.Current.Apply(label1, label2, label3);
                    CustomFieldLabelsStatusMessage = $"Saved. The fields are now named: {label1}, {label2}, {label3}.";
                },
                showBusyMessage: true);
        }

        public Task LoadStageLabelsAsync() => ExecuteBusyAsync(
            "Loading pipeline stage names...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                foreach (var row in StageNameRows)
                {
                    // TryGetValue leaves stored as null when the stage has no saved name, and
                    // Normalize receives the stage's own name as its fallback.
                    preferences.StageLabels.TryGetValue(row.Stage, out var stored);
                    row.Label = OpportunityStageLabels.Normalize(stored, row.Stage);
                    // The hidden list is matched ignoring case.
                    row.IsShown = !preferences.HiddenStages.Contains(row.Stage, StringComparer.OrdinalIgnoreCase);
                }
                StageLabelsStatusMessage = string.Empty;
            });

        public async Task SaveStageLabelsAsync()
        {
            // Names are keyed by each row's stable Stage, so renaming a stage does not change the
            // key its label is stored under.
            var names = StageNameRows
                .Select(row => new KeyValuePair<string, string>(
                    row.Stage,
                    OpportunityStageLabels.Normalize(row.Label, row.Stage)))
                .ToList();

            // FindDuplicate returns the repeated name, or null when every name is distinct.
            var duplicate = OpportunityStageLabels.FindDuplicate(names.Select(n => n.Value));
            if (duplicate is not null)
            {
                StageLabelsStatusMessage = "Not saved: each stage needs a different name.";
                await dialogs.ShowWarningAsync(
                    "Stage names must be different",
                    $"More than one stage is named \"{duplicate}\". Give each stage its own name, then click Save.");
                return;
            }

            var hiddenStages = StageNameRows
                .Where(row => !row.IsShown)
                .Select(row => row.Stage)
                .ToList();

            // ValidateHidden returns a message, or null when the hidden set is acceptable. The
            // dialog title states the rule: keep at least one stage.
            var hiddenValidationError = OpportunityStageLabels.ValidateHidden(hiddenStages);
            if (hiddenValidationError is not null)
            {
                StageLabelsStatusMessage = "Not saved: " + hiddenValidationError;
                await dialogs.ShowWarningAsync("Keep at least one stage", hiddenValidationError);
                return;
            }

            // Hiding a stage moves nothing -- an opportunity in a hidden stage just
            // disappears from the pipeline board and has to be moved back to a visible
            // stage to be seen again. So only open stages that still hold opportunities
            // are blocked from being hidden.
            var openToHide = hiddenStages.Where(OpportunityStageLabels.IsOpenStage).ToList();
            // All opportunities are loaded only when open stages are being hidden. Each stage is
            // counted ignoring case, and a stage holding 12 opportunities is listed as its label
            // followed by "(12)". The label comes from OpportunityStageLabels.Current, so it is
            // the name applied before this save, not a new one being typed.
            if (openToHide.Count > 0)
            {
                // Resolved from the app's host here rather than injected.
                var opportunityService = App.Host.Services.GetRequiredService<IOpportunityService>();
                var allOpportunities = await opportunityService.GetAllAsync();
                var stillInUse = openToHide
                    .Select(stage => (Stage: stage, Count: allOpportunities.Count(o => string.Equals(o.Stage, stage, StringComparison.OrdinalIgnoreCase))))
                    .Where(x => x.Count > 0)
                    .Select(x => $"{OpportunityStageLabels.Current.Label(x.Stage)} ({x.Count:N0})")
                    .ToList();

                if (stillInUse.Count > 0)
                {
                    StageLabelsStatusMessage = "Not saved: a stage you're hiding still has opportunities in it.";
                    await dialogs.ShowWarningAsync(
                        "Stage still in use",
                        $"These stages still have opportunities in them: {string.Join(", ", stillInUse)}. Move those opportunities to another stage on the Sales Pipeline first, then hide the stage.");
                    return;
                }
            }

            // Set to true only as the delegate's last step, so the summary dialog appears after
            // the busy operation ends, and only when the save ran to completion.
            var savedShown = false;
            await ExecuteBusyAsync(
                "Saving pipeline stages...",
                async token =>
                {
                    var preferences = await userPreferencesService.LoadAsync(token);
                    // The live labels are applied from the values just stored, so what the
                    // pipeline shows matches storage exactly.
                    preferences.StageLabels = OpportunityStageLabels.ToStored(names);
                    preferences.HiddenStages = hiddenStages;
                    await userPreferencesService.SaveAsync(preferences, token);

                    foreach (var row in StageNameRows)
                    {
                        // Rows receive the normalized names, so a blank label comes back as
                        // whatever Normalize produced for it.
                        row.Label = names.First(n => n.Key == row.Stage).Value;
                    }

                    OpportunityStageLabels.Current.Apply(preferences.StageLabels, preferences.HiddenStages);
                    // The shown and hidden lists keep the rows' order. Both are selected by stage
                    // key, not by label.
                    var shown = names.Where(n => !hiddenStages.Contains(n.Key)).Select(n => n.Value).ToList();
                    StageLabelsStatusMessage =
                        $"Saved. The Sales Pipeline now shows: {string.Join(", ", shown)}."
                        + (hiddenStages.Count > 0
                            ? $" Hidden: {string.Join(", ", names.Where(n => hiddenStages.Contains(n.Key)).Select(n => n.Value))}."
                            : string.Empty);
                    savedShown = true;
                },
                showBusyMessage: true);

            if (savedShown)
            {
                await dialogs.ShowInformationAsync("Sales Pipeline Stages", StageLabelsStatusMessage);
            }
        }

        public async Task ResetStageLabelsAsync()
        {
            // The rows are reset first and then go through the full save with all its checks. If a
            // check stops the save, the rows keep showing the reset values unsaved.
            foreach (var row in StageNameRows)
            {
                row.Label = row.Stage;
                row.IsShown = true;
            }
            await SaveStageLabelsAsync();
        }

        public async Task ResetCustomFieldLabelsAsync()
        {
            // Same pattern: the defaults are put into the boxes and the normal save stores them,
            // storing each label that equals its default as empty.
            Other1Label = "Other 1";
            Other2Label = "Other 2";
            Other3Label = "Other 3";
            await SaveCustomFieldLabelsAsync();
        }

        public async Task SaveReportRecipientsAsync()
        {
            // Set only when the user confirms clearing every recipient while some report schedule
            // is active. It tells the save below to switch those schedules off.
            var removingLastRecipient = false;
            // The confirmation path runs only when the new text yields no valid recipient.
            if (ReportRecipientParser.Parse(ReportRecipientEmails).Count == 0)
            {
                // Clearing the whole list is the one entry here that takes the Auto-Send
                // Schedules with it -- adding more, or deleting one of several listed, just
                // carries on with the remaining recipients.
                var preferences = await userPreferencesService.LoadAsync();
                // Both loads here run before the busy operation and without a cancellation token.
                var schedules = await reportScheduleSettingsService.LoadAsync();
                var activeSchedules = schedules.Schedules.Count(s => s.Frequency != ScheduleFrequency.Disabled);
                // Three cases. If one recipient is stored, two schedules are active and the text
                // is cleared, the dialog says 2 reports will be turned Off, and confirming sets
                // removingLastRecipient. If recipients are stored but no schedule is active, the
                // dialog still asks, with the "nothing else changes" line, and the flag stays
                // false. If nothing is stored and no schedule is active, no dialog appears.
                if (ReportRecipientParser.Parse(preferences.ReportRecipientEmails).Count > 0
                    || activeSchedules > 0)
                {
                    var impact = activeSchedules switch
                    {
                        0 => "No report currently has an Auto-Send Schedule, so nothing else changes.",
                        1 => "1 report currently has an Auto-Send Schedule. It will be turned Off.",
                        _ => $"{activeSchedules} reports currently have an Auto-Send Schedule. They will all be turned Off.",
                    };
                    var proceed = await dialogs.ConfirmAsync(
                        "Remove all report recipients?",
                        "Scheduled reports need at least one recipient. Removing all of them turns every report's Auto-Send Schedule to Off.\n\n"
                        + impact
                        + "\n\nTo send reports again later, add a recipient here, then set each report's schedule and click Save Schedule."
                        + "\n\nContinue?");
                    if (!proceed)
                    {
                        // Declining puts the stored text back into the box and saves nothing.
                        ReportRecipientEmails = preferences.ReportRecipientEmails;
                        ReportRecipientStatusMessage = "Not saved -- the report recipients were left as they were.";
                        return;
                    }

                    removingLastRecipient = activeSchedules > 0;
                }
            }

            await ExecuteBusyAsync(
                "Saving report recipients...",
                async token =>
                {
                    var preferences = await userPreferencesService.LoadAsync(token);
                    // Only the outer whitespace is trimmed; separators inside the text stay as
                    // typed.
                    preferences.ReportRecipientEmails = ReportRecipientEmails.Trim();
                    await userPreferencesService.SaveAsync(preferences, token);

                    var turnedOff = 0;
                    if (removingLastRecipient)
                    {
                        // Schedules are reloaded inside the busy operation. turnedOff counts the
                        // ones actually switched off here, and that is the number the status
                        // message reports.
                        var schedules = await reportScheduleSettingsService.LoadAsync(token);
                        foreach (var schedule in schedules.Schedules.Where(s => s.Frequency != ScheduleFrequency.Disabled))
                        {
                            schedule.Frequency = ScheduleFrequency.Disabled;
                            turnedOff++;
                        }

                        await reportScheduleSettingsService.SaveAsync(schedules, token);
                    }

                    var recipients = ReportRecipientParser.Parse(ReportRecipientEmails);
                    // With no valid recipients, the message depends on turnedOff: 2 gives "2
                    // scheduled report(s) turned Off", while 0 gives the reminder to add a
                    // recipient. Otherwise the parsed addresses are listed.
                    ReportRecipientStatusMessage = recipients.Count == 0
                        ? turnedOff > 0
                            ? $"Saved. No recipients -- {turnedOff} scheduled report(s) turned Off."
                            : "Saved. No valid recipient emails found -- scheduled reports won't send until you add at least one."
                        : $"Saved. Scheduled reports will be sent to: {string.Join(", ", recipients)}";
                },
                showBusyMessage: true);
        }

        private void ApplyLogoPath(string path)
        {
            // A blank path and a path whose file is missing both count as no logo.
            var exists = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            CompanyLogoPath = exists ? path : string.Empty;
            HasCompanyLogo = exists;
            // Pushed to the shared branding context so the header uses the same path the page
            // shows.
            AppBrandingContext.CompanyLogoPath = CompanyLogoPath;
        }

        public Task SaveTimeZoneSettingAsync() => ExecuteBusyAsync(
            "Saving time zone...",
            async token =>
            {
                // Covers the case where the load has not run and no zone is selected.
                if (SelectedTimeZone is null)
                {
                    await dialogs.ShowWarningAsync("Time Zone", "Choose a time zone first.");
                    return;
                }

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.TimeZoneId = SelectedTimeZone.Id;
                await userPreferencesService.SaveAsync(preferences, token);

                // The shared context changes only after the id has been stored.
                AppTimeZoneContext.Current = SelectedTimeZone;
                TimeZoneStatusMessage = $"Saved. Timestamps are now shown in {SelectedTimeZone.DisplayName}.";
            },
            showBusyMessage: true);

        public Task LoadStartupSettingAsync() => ExecuteBusyAsync(
            "Loading startup setting...",
            async token =>
            {
                // Personal settings are looked up by the current username, so each user keeps
                // their own startup choice.
                var preferences = (await userPreferencesService.LoadAsync(token)).GetPersonal(currentUserService.Username);
                ResumeLastWorkspaceOnStartup = preferences.ResumeLastWorkspaceOnStartup;
                // With LastWorkspace blank the message names Dashboard; with "Contacts" stored it
                // names Contacts.
                StartupStatusMessage = ResumeLastWorkspaceOnStartup
                    ? $"{AppEditionInfo.ProductName} will reopen on {(string.IsNullOrWhiteSpace(preferences.LastWorkspace) ? "Dashboard" : preferences.LastWorkspace)} next time."
                    : $"{AppEditionInfo.ProductName} will always open on the Dashboard.";
            });

        public Task SaveStartupSettingAsync() => ExecuteBusyAsync(
            "Saving startup setting...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // The whole preferences record is loaded and saved, and only the current user's
                // personal entry is changed.
                preferences.GetPersonal(currentUserService.Username).ResumeLastWorkspaceOnStartup = ResumeLastWorkspaceOnStartup;
                await userPreferencesService.SaveAsync(preferences, token);

                StartupStatusMessage = ResumeLastWorkspaceOnStartup
                    ? $"Saved. {AppEditionInfo.ProductName} will reopen on whatever workspace you were last viewing."
                    : $"Saved. {AppEditionInfo.ProductName} will always open on the Dashboard.";
            },
            showBusyMessage: true);

        public Task LoadAppMessagesSettingAsync() => ExecuteBusyAsync(
            "Loading message setting...",
            async token =>
            {
                // Reads the three flags from the current user's personal entry.
                var preferences = (await userPreferencesService.LoadAsync(token)).GetPersonal(currentUserService.Username);
                ShowAppMessages = preferences.ShowAppMessages;
                ShowUpdateNotices = preferences.ShowUpdateNotices;
                ShowUpgradeOffers = preferences.ShowUpgradeOffers;
                AppMessagesStatusMessage = AppMessagesStatusText();
            });

        public async Task SaveAppMessagesSettingAsync()
        {
            // Also applied to AppMessageSettings right away, so the bar in this very window
            // appears or disappears now.
            var saved = false;
            // saved is set only at the end of the delegate, so the information dialog appears
            // after the busy operation, and only if the save completed.
            await ExecuteBusyAsync(
                "Saving message setting...",
                async token =>
                {
                    var preferences = await userPreferencesService.LoadAsync(token);
                    var mine = preferences.GetPersonal(currentUserService.Username);
                    mine.ShowAppMessages = ShowAppMessages;
                    mine.ShowUpdateNotices = ShowUpdateNotices;
                    mine.ShowUpgradeOffers = ShowUpgradeOffers;
                    await userPreferencesService.SaveAsync(preferences, token);
                    GARNODOR.Core.Settings.AppMessageSettings.Current.ShowMessages = ShowAppMessages;
                    GARNODOR.Core.Settings.AppMessageSettings.Current.ShowUpdateNotices = ShowUpdateNotices;
                    GARNODOR.Core.Settings.AppMessageSettings.Current.ShowUpgradeOffers = ShowUpgradeOffers;
                    AppMessagesStatusMessage = AppMessagesStatusText();
                    saved = true;
                },
                showBusyMessage: true);

            if (saved)
            {
                await dialogs.ShowInformationAsync("App Messages", AppMessagesSavedText());
            }
        }

        /// <summary>Which of the three kinds are hidden, for the status line.</summary>
        private string AppMessagesStatusText()
        {
            // With notices and offers off and the first kind on, the text is "Turned off: new
            // version notices, upgrade offers."; with all three on it is "Everything is shown.".
            var hidden = new List<string>();
            if (!ShowAppMessages)
            {
                hidden.Add("messages from RalnoNix");
            }

            if (!ShowUpdateNotices)
            {
                hidden.Add("new version notices");
            }

            if (!ShowUpgradeOffers)
            {
                hidden.Add("upgrade offers");
            }

            if (hidden.Count == 0)
            {
                return "Everything is shown.";
            }

            return "Turned off: " + string.Join(", ", hidden) + ".";
        }

        private string AppMessagesSavedText()
        {
            // One paragraph per flag follows "Saved.", and the paragraphs are joined by blank
            // lines for the information dialog.
            var lines = new List<string> { "Saved." };
            lines.Add(ShowAppMessages
                ? "Messages from RalnoNix will show in a bar at the top of the app."
                : "Messages from RalnoNix won't show.");
            lines.Add(ShowUpdateNotices
                ? "You'll be told in a bar at the top of the app when a new version is available."
                : "New versions won't show in a bar, except important updates, such as a security fix. You can always see whether a new version is out in Settings > License.");
            lines.Add(ShowUpgradeOffers
                ? "Paid upgrades to a new major version will show in the same bar."
                : "Paid upgrade offers won't show in a bar. Settings > License still shows any upgrade available for your license.");
            return string.Join("\n\n", lines);
        }

        public Task LoadImportSettingAsync() => ExecuteBusyAsync(
            "Loading import setting...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // Loaded as stored, without the positive-value fallback that the segmentation and
                // direct-mail loaders apply.
                MaxRecordsPerImport = preferences.MaxRecordsPerImport;
                ImportSettingStatusMessage = $"CSV imports are currently capped at {MaxRecordsPerImport:N0} records per file.";
            });

        public Task SaveImportSettingAsync() => ExecuteBusyAsync(
            "Saving import setting...",
            async token =>
            {
                // Lower bound only: 0 or -5 becomes 1, while 50000 is kept. Unlike the other
                // limits there is no upper bound and no warning.
                var newLimit = Math.Max(1, MaxRecordsPerImport);
                MaxRecordsPerImport = newLimit;

                var preferences = await userPreferencesService.LoadAsync(token);
                // Read before it is overwritten so the message can tell whether the cap went up.
                // Raising 10000 to 20000 adds the slowness warning; lowering the cap does not.
                var previousLimit = preferences.MaxRecordsPerImport;
                preferences.MaxRecordsPerImport = newLimit;
                await userPreferencesService.SaveAsync(preferences, token);

                ImportSettingStatusMessage = newLimit > previousLimit
                    ? $"Saved. CSV imports are now capped at {newLimit:N0} records per file. "
                      + "Larger files may take substantially longer to process, and the app may " +
                      "become temporarily unresponsive during the comparison and review steps, " +
                      "particularly on older or slower machines."
                    : $"Saved. CSV imports are now capped at {newLimit:N0} records per file.";
            },
            showBusyMessage: true);

        public Task LoadSearchResultsSettingAsync() => ExecuteBusyAsync(
            "Loading search results setting...",
            async token =>
            {
                // This single load fills three sections: the search limit, the new-record type and
                // the Dashboard period.
                var preferences = await userPreferencesService.LoadAsync(token);
                MaxSearchResults = preferences.MaxSearchResults;
                // The stored type text is interpreted by RecordTypes.IsPerson.
                // SaveNewRecordTypeAsync writes either "Person" or "Business".
                NewRecordIsPerson = Core.Entities.RecordTypes.IsPerson(preferences.NewRecordType);
                RecentActivityPeriod = DashboardActivityPeriod.ToLabel(preferences.DashboardRecentActivityYears);
                SearchResultsSettingStatusMessage = $"Business Explorer searches currently return at most {MaxSearchResults:N0} matches at a time.";
            });

        public Task SaveSearchResultsSettingAsync() => ExecuteBusyAsync(
            "Saving search results setting...",
            async token =>
            {
                // The same 1-to-25,000 clamp, with a warning when the typed value was out of
                // range.
                var newLimit = Math.Clamp(MaxSearchResults, 1, 25000);
                if (newLimit != MaxSearchResults)
                {
                    await dialogs.ShowWarningAsync(
                        "Business Explorer Search Results Limit",
                        $"{MaxSearchResults:N0} is not a permitted value. The maximum search results limit " +
                        $"must be between 1 and 25,000, so it has been set to {newLimit:N0} instead.");
                }

                MaxSearchResults = newLimit;

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.MaxSearchResults = newLimit;
                await userPreferencesService.SaveAsync(preferences, token);

                SearchResultsSettingStatusMessage =
                    $"Saved. Business Explorer searches now return at most {newLimit:N0} matches at a time. " +
                    "A higher limit can make very broad searches (few or no filters) slower to load.";
            },
            showBusyMessage: true);

        public Task SaveNewRecordTypeAsync() => ExecuteBusyAsync(
            "Saving new record type...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.NewRecordType = NewRecordIsPerson ? "Person" : "Business";
                await userPreferencesService.SaveAsync(preferences, token);

                NewRecordTypeStatusMessage = NewRecordIsPerson
                    ? "Saved. New records start as a Person."
                    : "Saved. New records start as a Business.";
            },
            showBusyMessage: true);

        public Task SaveRecentActivityPeriodAsync() => ExecuteBusyAsync(
            "Saving Dashboard setting...",
            async token =>
            {
                // The label chosen in the dropdown is converted back to a number of years; 0 means
                // all activity, as the message shows.
                var years = DashboardActivityPeriod.FromLabel(RecentActivityPeriod);

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.DashboardRecentActivityYears = years;
                await userPreferencesService.SaveAsync(preferences, token);

                // The non-zero message converts the years back with ToLabel, so it repeats the
                // dropdown's own wording.
                RecentActivityPeriodStatusMessage = years == 0
                    ? "Saved. The Dashboard's Recent CRM Activity shows all activity."
                    : $"Saved. The Dashboard's Recent CRM Activity shows the last {DashboardActivityPeriod.ToLabel(years)}. " +
                      "It updates the next time the Dashboard loads or you click Refresh.";
            },
            showBusyMessage: true);

        public Task LoadSmartListResultsSettingAsync() => ExecuteBusyAsync(
            "Loading Smart List results setting...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // Loaded as stored, without a fallback.
                MaxSmartListResults = preferences.MaxSmartListResults;
                SmartListResultsSettingStatusMessage =
                    $"Smart List previews and runs currently return at most {MaxSmartListResults:N0} matches at a time.";
            },
            showBusyMessage: false);

        public Task SaveSmartListResultsSettingAsync() => ExecuteBusyAsync(
            "Saving Smart List results setting...",
            async token =>
            {
                // The same clamp and warning as the other result limits.
                var newLimit = Math.Clamp(MaxSmartListResults, 1, 25000);
                if (newLimit != MaxSmartListResults)
                {
                    await dialogs.ShowWarningAsync(
                        "Smart List Results Limit",
                        $"{MaxSmartListResults:N0} is not a permitted value. The maximum Smart List results limit " +
                        $"must be between 1 and 25,000, so it has been set to {newLimit:N0} instead.");
                }

                MaxSmartListResults = newLimit;

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.MaxSmartListResults = newLimit;
                await userPreferencesService.SaveAsync(preferences, token);

                SmartListResultsSettingStatusMessage =
                    $"Saved. Smart List previews and runs now return at most {newLimit:N0} matches at a time. " +
                    "This applies immediately to every saved Smart List, not just ones saved after this change. " +
                    "A higher limit can make very broad Smart Lists (few or no filters) slower to load.";
            },
            showBusyMessage: true);

        public Task BackupNowAsync() => ExecuteBusyAsync(
            "Backing up database...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                // The same folder rule as ResolveBackupFolder, written inline: the stored folder
                // if set, otherwise Backups under the data directory.
                var folder = string.IsNullOrWhiteSpace(preferences.BackupFolderPath)
                    ? Path.Combine(AppEditionInfo.DataDirectory, "Backups")
                    : preferences.BackupFolderPath;

                // "Manual" is passed to the backup service along with the folder. The path the
                // service returns is what the status line and the dialog show.
                var backupPath = await databaseBackupService.CreateBackupAsync(folder, "Manual", token);
                BackupStatusMessage = $"Backup saved to {backupPath}.";
                await dialogs.ShowInformationAsync("Backup Database", $"Backup completed successfully.\n\n{backupPath}");
            },
            showBusyMessage: true);

        public Task RestoreFromBackupAsync() => ExecuteBusyAsync(
            "Preparing restore...",
            async token =>
            {
                // A blank result means the picker was cancelled.
                var selectedPath = dialogService.OpenFile("GARNODOR Backup (*.db)|*.db|All files (*.*)|*.*");
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    return;
                }

                // The file is validated before the user is asked, so an unusable file does not
                // reach the confirmation.
                var validation = await databaseBackupService.ValidateBackupFileAsync(selectedPath, token);
                if (!validation.IsValid)
                {
                    await dialogs.ShowErrorAsync("Restore from Backup", validation.Message);
                    return;
                }

                var confirmed = await dialogs.ConfirmAsync(
                    "Restore from Backup",
                    $"This replaces the current database with the selected backup. Everything added or changed since that backup was made will be permanently lost. {AppEditionInfo.ProductName} will close and reopen automatically to complete the restore.\n\nRestore from: {selectedPath}?");
                if (!confirmed)
                {
                    return;
                }

                RestoreStatusMessage = "Restoring and restarting...";

                // The restore can't happen here -- this process holds the open database
                // connection. So the restore is staged and the app restarts to complete it.
                Data.PendingRestoreMarker.Stage(selectedPath);

                // A new instance of the same executable is started before this one shuts down. If
                // the process path is unavailable, the app still shuts down but does not relaunch.
                var executablePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(executablePath))
                {
                    System.Diagnostics.Process.Start(executablePath);
                }

                // Uses the null-conditional because Application.Current can be null when no WPF
                // application object is running.
                Application.Current?.Shutdown();
            },
            showBusyMessage: true);

        public Task FullBackupNowAsync() => ExecuteBusyAsync(
            "Creating full backup...",
            async token =>
            {
                // A null path means the save dialog was cancelled, so no completion dialog
                // appears.
                var backupPath = await SaveFullBackupAsync(token);
                if (backupPath is null)
                {
                    return;
                }

                await dialogs.ShowInformationAsync(
                    "Full Backup",
                    $"Full backup completed successfully.\n\n{backupPath}\n\nNote: your outgoing email password was not included for security reasons -- you'll need to re-enter it in Settings > Outgoing Email after restoring this backup.");
            },
            showBusyMessage: true);

        /// <summary>
        /// Builds the full backup after showing the save-file dialog. Null when the user
        /// cancels the dialog -- the caller decides what a cancelled backup means (Move to
        /// Another Computer stops too).
        /// </summary>
        private async Task<string?> SaveFullBackupAsync(System.Threading.CancellationToken token)
        {
            // Same folder rule as ResolveBackupFolder; here it only sets the save dialog's
            // starting folder.
            var preferences = await userPreferencesService.LoadAsync(token);
            var folder = string.IsNullOrWhiteSpace(preferences.BackupFolderPath)
                ? Path.Combine(AppEditionInfo.DataDirectory, "Backups")
                : preferences.BackupFolderPath;

            // The suggested name carries the local time in yyyyMMdd-HHmmss form. When the backup
            // folder does not exist yet, the dialog starts on the Desktop instead.
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save Full Backup",
                FileName = $"GARNODOR-FullBackup-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                DefaultExt = ".zip",
                Filter = "Zip file (*.zip)|*.zip",
                InitialDirectory = Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            };
            if (saveFileDialog.ShowDialog() != true)
            {
                return null;
            }

            // The status line is set here, so both callers (Full Backup and Move to Another
            // Computer) update it.
            var backupPath = await fullBackupService.CreateFullBackupAsync(saveFileDialog.FileName, token);
            FullBackupStatusMessage = $"Full backup saved to {backupPath}.";
            return backupPath;
        }

        public Task RestoreFullBackupAsync() => ExecuteBusyAsync(
            "Preparing full restore...",
            async token =>
            {
                var selectedPath = dialogService.OpenFile("GARNODOR Full Backup (*.zip)|*.zip|All files (*.*)|*.*");
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    return;
                }

                // PrepareRestoreAsync returns validity, a message and a staging folder. A result
                // without a staging folder is treated as invalid too.
                var validation = await fullBackupService.PrepareRestoreAsync(selectedPath, token);
                if (!validation.IsValid || validation.StagingFolder is null)
                {
                    await dialogs.ShowErrorAsync("Restore Full Backup", validation.Message);
                    return;
                }

                var confirmed = await dialogs.ConfirmAsync(
                    "Restore Full Backup",
                    $"This replaces the current database, uploaded documents, and app settings (preferences, outgoing email, tracking, report schedules) with what's in the selected backup. Everything added or changed since that backup was made will be permanently lost, and you'll need to re-enter your outgoing email password afterward. {AppEditionInfo.ProductName} will close and reopen automatically to complete the restore.\n\nRestore from: {selectedPath}?");
                if (!confirmed)
                {
                    // Declining removes the staging folder that PrepareRestoreAsync produced.
                    TryDeleteStagingFolder(validation.StagingFolder);
                    return;
                }

                FullRestoreStatusMessage = "Restoring and restarting...";

                // Staged for the next startup -- see PendingFullRestoreMarker for why this
                // can't simply happen right here.
                Data.PendingFullRestoreMarker.Stage(validation.StagingFolder);

                // The same relaunch-then-shut-down step as the database restore.
                var executablePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(executablePath))
                {
                    System.Diagnostics.Process.Start(executablePath);
                }

                Application.Current?.Shutdown();
            },
            showBusyMessage: true);

        /// <summary>
        /// Best-effort removal of a staged full-restore folder the user then decided not
        /// to restore after all -- harmless if it's already gone or can't be deleted.
        /// </summary>
        private static void TryDeleteStagingFolder(string stagingFolder)
        {
            // Every exception from the existence check or the recursive delete is swallowed, so
            // declining a restore does not fail at this step.
            try
            {
                if (Directory.Exists(stagingFolder))
                {
                    Directory.Delete(stagingFolder, recursive: true);
                }
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }

        public Task SendDiagnosticsAsync() => ExecuteBusyAsync(
            "Preparing diagnostics package...",
            async token =>
            {
                var logDirectory = Path.Combine(AppEditionInfo.DataDirectory, "Logs");
                // Packaging stops early when the Logs folder is missing or holds no .log files.
                if (!Directory.Exists(logDirectory) || Directory.GetFiles(logDirectory, "*.log").Length == 0)
                {
                    DiagnosticsStatusMessage = "No log files found yet -- nothing to send.";
                    await dialogs.ShowInformationAsync("Send Diagnostics", "No log files were found yet, so there's nothing to package.");
                    return;
                }

                var saveFileDialog = new SaveFileDialog
                {
                    Title = "Save Diagnostics Package",
                    FileName = $"GARNODOR-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                    DefaultExt = ".zip",
                    Filter = "Zip file (*.zip)|*.zip",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                };
                // Cancelling the save dialog returns before any file is written.
                if (saveFileDialog.ShowDialog() != true)
                {
                    return;
                }

                var savePath = saveFileDialog.FileName;

                // The file work runs on a pool thread so the window stays responsive. The status
                // line and Explorer steps run only after it finishes.
                await Task.Run(() =>
                {
                    // Roughly the last week of logs, or all of them if none are that
                    // recent.
                    var cutoff = DateTime.Now.AddDays(-7);
                    var recentLogs = Directory.GetFiles(logDirectory, "*.log")
                        .Where(f => File.GetLastWriteTime(f) >= cutoff)
                        .ToArray();
                    // If the newest log was written ten days ago, no file passes the seven-day
                    // cutoff, so every log is packaged instead.
                    if (recentLogs.Length == 0)
                    {
                        recentLogs = Directory.GetFiles(logDirectory, "*.log");
                    }

                    if (File.Exists(savePath))
                    {
                        File.Delete(savePath);
                    }

                    using var zipStream = new FileStream(savePath, FileMode.Create);
                    // The using declarations dispose in reverse order at the end of the lambda:
                    // the info writer flushes its entry, then the archive writes its directory,
                    // then the file stream closes. That order is what leaves a complete zip.
                    using var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create);

                    foreach (var file in recentLogs)
                    {
                        // FileShare.ReadWrite: the app's logger may still hold the current
                        // day's log open for writing while this runs.
                        using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // Each entry takes the bare file name, so the zip contains no folders.
                        using var entryStream = archive.CreateEntry(Path.GetFileName(file)).Open();
                        source.CopyTo(entryStream);
                    }

                    // A small plain-text header: which app build, machine, and when.
                    using var infoWriter = new StreamWriter(archive.CreateEntry("diagnostic-info.txt").Open());
                    // Writes four lines: product and version, generation time with its UTC offset,
                    // OS version with bitness, and machine name.
                    infoWriter.WriteLine($"{AppEditionInfo.ProductName} {Version}");
                    infoWriter.WriteLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
                    infoWriter.WriteLine($"OS: {Environment.OSVersion.VersionString} " +
                        $"({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
                    infoWriter.WriteLine($"Machine: {Environment.MachineName}");
                });

                DiagnosticsStatusMessage = $"Diagnostics package saved to {savePath}.";
                // Opens Explorer with the new zip selected.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{savePath}\"") { UseShellExecute = true });
                await dialogs.ShowInformationAsync(
                    "Send Diagnostics",
                    $"Diagnostics package saved:\n\n{savePath}\n\nAttach this file to an email to support.");
            },
            showBusyMessage: true);

        public Task LoadLicenseStatusAsync() => ExecuteBusyAsync(
            "Checking license...",
            async token =>
            {
                // The status text is set from the check result before the key is fetched.
                var result = await licenseService.GetStatusAsync(token);
                LicenseStatusText = DescribeStatus(result);
                var key = await licenseService.GetActiveLicenseKeyAsync(token);
                ActiveLicenseKey = string.IsNullOrWhiteSpace(key) ? "Not licensed yet" : key;
                // The upgrade and update checks run only for a successful result; otherwise
                // passing null clears the license fields.
                await RefreshUpgradeOfferAsync(result.Success ? result.License : null, token);
            });

        /// <summary>
        /// Fills in what the license covers, the new-version notice, and any upgrade offer
        /// for the given license (nothing when there's no license).
        /// </summary>
        private async Task RefreshUpgradeOfferAsync(LicenseInfo? license, System.Threading.CancellationToken token)
        {
            // Both offer fields are reset first, so a stale offer from an earlier license does not
            // stay visible.
            IsUpgradeAvailable = false;
            UpgradeOfferText = string.Empty;
            // Without a license the update check below is skipped as well, so
            // IsNewVersionAvailable keeps whatever the last check set.
            if (license is null)
            {
                LicensedVersionText = string.Empty;
                return;
            }

            // A missing, zero or negative major version becomes null, meaning every version. A
            // value of 3 gives "version 3.x (and earlier)"; 0 gives the every-version wording.
            int? licensedMajor = license.LicensedMajorVersion is int major && major > 0 ? major : null;
            LicensedVersionText = licensedMajor is int covered
                ? $"Covers {AppEditionInfo.ProductName} version {covered}.x (and earlier)."
                : $"Covers every version of {AppEditionInfo.ProductName}.";

            // The update notice is refreshed before the upgrade offer, and both receive the same
            // licensed major version.
            await RefreshUpdateStatusAsync(licensedMajor, token);

            var offer = await updateCheckService.CheckUpgradeOfferAsync(licensedMajor, token);
            // When no offer is available, the fields stay as they were reset above.
            if (!offer.Available)
            {
                return;
            }

            UpgradeOfferText =
                $"An upgrade to {AppEditionInfo.ProductName} {offer.TargetMajorVersion}.x is available for this license. " +
                "Upgrade copies your license key and opens the upgrade page -- paste the key there with the email you bought it under.";
            IsUpgradeAvailable = true;
        }

        private async Task RefreshUpdateStatusAsync(int? licensedMajor, System.Threading.CancellationToken token)
        {
            // Everything is reset before the check, so a check that finds no update leaves no old
            // notice. HasUpdateNotes is raised by hand because it is computed from a plain field.
            IsNewVersionAvailable = false;
            NewVersionText = string.Empty;
            updateNotesUrl = null;
            OnPropertyChanged(nameof(HasUpdateNotes));

            var update = await updateCheckService.CheckAsync(token);
            if (!update.IsUpdateAvailable)
            {
                return;
            }

            var product = AppEditionInfo.ProductName;
            // Licensed for 3 with a latest version of "4.0.1" parses to Major 4, so the
            // license-upgrade sentence is added. A latest version that does not parse
            // (Version.TryParse needs at least two parts, so "4" fails) or a null licensed major
            // adds nothing.
            var needsLicenseUpgrade = licensedMajor is int major
                && System.Version.TryParse(update.LatestVersion, out var latest)
                && latest.Major > major;

            // The title is not reset at the start of a check; it is set each time an update is
            // found.
            NewVersionTitle = update.IsImportant ? "Important update available" : "New version available";
            NewVersionText = $"{product} {update.LatestVersion} is available. You're on {update.CurrentVersion}."
                + (update.IsImportant ? " It includes an important fix, so please install it soon." : string.Empty)
                + (needsLicenseUpgrade ? $" Your license covers version {licensedMajor}.x, so upgrade your license before installing it." : string.Empty);
            // The notes address and HasUpdateNotes are set before IsNewVersionAvailable, which is
            // set last.
            updateNotesUrl = update.ReleaseNotesUrl;
            OnPropertyChanged(nameof(HasUpdateNotes));
            IsNewVersionAvailable = true;
        }

        private Task OpenLinkAsync(string? url, string failureTitle)
        {
            // Returns the warning task directly instead of awaiting it, so the method does not
            // need to be async.
            if (!GARNODOR.App.Helpers.ExternalLinkLauncher.TryOpenWebsite(url, out string error))
            {
                return dialogs.ShowWarningAsync(failureTitle, error);
            }

            return Task.CompletedTask;
        }

        private async Task UpgradeLicenseAsync()
        {
            // Not wrapped in ExecuteBusyAsync: it uses the default token and shows no busy state.
            // The key goes to the launcher exactly as returned, even if blank.
            var key = await licenseService.GetActiveLicenseKeyAsync(default);
            if (!GARNODOR.App.Helpers.UpgradeLauncher.TryOpen(key, out bool keyCopied, out string error))
            {
                LicenseStatusMessage = error;
                IsLicenseError = true;
                return;
            }

            // keyCopied chooses between the key-is-copied message and the copy-it-yourself
            // message.
            LicenseStatusMessage = keyCopied
                ? "Your license key is copied. Paste it into the License key box on the upgrade page."
                : "The upgrade page is open. Copy your license key from the box above and paste it there.";
            IsLicenseError = false;
        }

        public Task ChangeLicenseKeyAsync() => ExecuteBusyAsync(
            "Activating license...",
            async token =>
            {
                // A blank key is rejected before the service is called.
                if (string.IsNullOrWhiteSpace(LicenseKeyInput))
                {
                    LicenseStatusMessage = "Enter a license key first.";
                    IsLicenseError = true;
                    return;
                }

                var result = await licenseService.ActivateAsync(LicenseKeyInput.Trim(), token);
                // A failed activation shows the service's message as an error and keeps the typed
                // key.
                if (!result.Success)
                {
                    LicenseStatusMessage = result.Message;
                    IsLicenseError = true;
                    return;
                }

                LicenseKeyInput = string.Empty;
                LicenseStatusMessage = string.Empty;
                IsLicenseError = false;
                // On success the card is rebuilt in order: first the status from the activation
                // result, then the upgrade and update notices, then the stored key, read back for
                // display.
                LicenseStatusText = DescribeStatus(result);
                await RefreshUpgradeOfferAsync(result.License, token);
                var key = await licenseService.GetActiveLicenseKeyAsync(token);
                ActiveLicenseKey = string.IsNullOrWhiteSpace(key) ? "Not licensed yet" : key;
            },
            showBusyMessage: true);

        public Task MoveLicenseToAnotherComputerAsync() => ExecuteBusyAsync(
            "Moving license...",
            async token =>
            {
                var product = AppEditionInfo.ProductName;
                var key = await licenseService.GetActiveLicenseKeyAsync(token);
                // There is nothing to move when no key is stored.
                if (string.IsNullOrWhiteSpace(key))
                {
                    await dialogs.ShowWarningAsync("Move to Another Computer", $"{product} isn't licensed on this computer, so there's nothing to move.");
                    return;
                }

                // Yes means make a Full Backup first; No skips the backup and goes on with the
                // move.
                var wantsBackup = await dialogs.ConfirmAsync(
                    "Move to Another Computer",
                    "Only the license moves -- your data stays on this computer. To take your data with you, make a Full Backup now and restore it on the new computer (Settings > Backup & Restore > Restore Full Backup).\n\nMake a Full Backup now? (Recommended)");
                // The backup runs only when the user asked for it. A cancelled save dialog,
                // signalled by null, ends the whole move before the license is released.
                if (wantsBackup && await SaveFullBackupAsync(token) is null)
                {
                    return;
                }

                // The key is repeated in this final confirmation, before the release makes this
                // copy stop working.
                var confirmed = await dialogs.ConfirmAsync(
                    "Move to Another Computer",
                    $"Release this license from this computer now?\n\n{product} will stop working here and close. Then install {product} on the new computer " +
                    $"and enter the same license key:\n\n{key}\n\n" +
                    "A license can be moved 3 times in any 12 months.");
                if (!confirmed)
                {
                    return;
                }

                // A failed release keeps the license on this computer and reports the service's
                // message both on the card and in a warning.
                var result = await licenseService.ReleaseThisComputerAsync(token);
                if (!result.Success)
                {
                    LicenseStatusMessage = result.Message;
                    IsLicenseError = true;
                    await dialogs.ShowWarningAsync("Move to Another Computer", result.Message);
                    return;
                }

                await dialogs.ShowInformationAsync(
                    "Move to Another Computer",
                    $"{result.Message}\n\nYour license key: {key}\n\n{product} will now close.");
                // Shuts down without relaunching, unlike the restores.
                Application.Current?.Shutdown();
            },
            showBusyMessage: true);

        private static string DescribeStatus(LicenseCheckResult result)
        {
            // The output reads "Licensed to <name> (<email>) -- <edition display name>, expires
            // <yyyy-MM-dd>." The expiry part is left out when ExpiresAtUtc is null, and the UTC
            // value is formatted without conversion to local time.
            if (result.Success && result.License is { } license)
            {
                var expiry = license.ExpiresAtUtc is DateTime expiresAt
                    ? $", expires {expiresAt:yyyy-MM-dd}"
                    : string.Empty;
                return $"Licensed to {license.CustomerName} ({license.CustomerEmail}) -- {LicenseEditions.DisplayName(license.Edition)}{expiry}.";
            }

            // A not-licensed outcome gets a fixed prompt; any other failure shows the service's
            // own message.
            return result.Outcome == LicenseCheckOutcome.NotLicensed
                ? "Not licensed. Enter a license key below."
                : result.Message;
        }

        public ICommand BackupNowCommand { get; }
        public ICommand RestoreFromBackupCommand { get; }
        public ICommand FullBackupCommand { get; }
        public ICommand RestoreFullBackupCommand { get; }
        public ICommand SendDiagnosticsCommand { get; }
        public ICommand LoadLicenseStatusCommand { get; }
        public ICommand ChangeLicenseKeyCommand { get; }
        public ICommand MoveLicenseCommand { get; }
        public ICommand UpgradeLicenseCommand { get; }
        public ICommand LoadBackupSettingsCommand { get; }
        public ICommand ChooseBackupFolderCommand { get; }
        public ICommand ResetBackupFolderCommand { get; }
        public ICommand SaveBackupScheduleCommand { get; }
        public ICommand LoadSmtpSettingsCommand { get; }
        public ICommand SaveSmtpSettingsCommand { get; }
        public ICommand TestSmtpConnectionCommand { get; }
        public ICommand SignInWithMicrosoftCommand { get; }
        public ICommand SignOutMicrosoftCommand { get; }
        public ICommand UseMicrosoftServerCommand { get; }
        public ICommand LoadTimeZoneSettingCommand { get; }
        public ICommand SaveTimeZoneSettingCommand { get; }
        public ICommand LoadStartupSettingCommand { get; }
        public ICommand SaveStartupSettingCommand { get; }
        public ICommand SaveAppMessagesSettingCommand { get; }
        public ICommand LoadImportSettingCommand { get; }
        public ICommand SaveImportSettingCommand { get; }
        public ICommand LoadSearchResultsSettingCommand { get; }
        public ICommand SaveSearchResultsSettingCommand { get; }
        public ICommand LoadSmartListResultsSettingCommand { get; }
        public ICommand SaveSmartListResultsSettingCommand { get; }
        public ICommand LoadCompanyLogoCommand { get; }
        public ICommand ChooseCompanyLogoCommand { get; }
        public ICommand RemoveCompanyLogoCommand { get; }
        public ICommand ChooseExportFolderCommand { get; }
        public ICommand ResetExportFolderCommand { get; }
        public ICommand LoadReportRecipientsCommand { get; }
        public ICommand SaveReportRecipientsCommand { get; }
        public ICommand SaveCustomFieldLabelsCommand { get; }
        public ICommand ResetCustomFieldLabelsCommand { get; }
        public ICommand SaveStageLabelsCommand { get; }
        public ICommand ResetStageLabelsCommand { get; }

        /// <summary>
        /// Re-read through RefreshRole when the signed-in user changes while the Settings
        /// page is already open.
        /// </summary>
        public bool IsAdmin => currentUserService.IsAdmin;

        /// <summary>
        /// Non-admins see "My Settings".
        /// </summary>
        public string PageTitle => IsAdmin ? "Settings" : "My Settings";

        public void RefreshRole()
        {
            // IsAdmin is computed from the user service on each read, so raising both names is all
            // a role change needs.
            OnPropertyChanged(nameof(IsAdmin));
            OnPropertyChanged(nameof(PageTitle));
        }

        public Task LoadBackupSettingsAsync() => ExecuteBusyAsync(
            "Loading backup settings...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                BackupFolderPath = preferences.BackupFolderPath;
                AutoBackupEnabled = preferences.AutoBackupEnabled;
                AutoBackupHourOfDay = preferences.AutoBackupHourOfDay;
                AutoBackupMinuteOfDay = preferences.AutoBackupMinuteOfDay;
                AutoBackupDeleteOldEnabled = preferences.AutoBackupDeleteOldEnabled;
                // Stored days are clamped on load too, so an out-of-range stored value is
                // corrected in the box before any save.
                AutoBackupKeepDays = AutoBackupRetention.ClampDays(preferences.AutoBackupKeepDays);
                // The status is the schedule sentence followed by the retention sentence; hour 2
                // and minute 5 show as "02:05".
                BackupStatusMessage = $"{(AutoBackupEnabled
                    ? $"Automatic backups run daily at {AutoBackupHourOfDay:00}:{AutoBackupMinuteOfDay:00}."
                    : "Automatic backups are turned off -- use \"Backup Now\" to back up manually.")} {RetentionStatusText(ResolveBackupFolder(preferences))}";
            });

        public Task ChooseBackupFolderAsync() => ExecuteBusyAsync(
            "Setting backup folder...",
            async token =>
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "Choose Backup Folder",
                    Multiselect = false,
                };
                // Cancelling leaves the stored folder as it was.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.BackupFolderPath = dialog.FolderName;
                await userPreferencesService.SaveAsync(preferences, token);
                BackupFolderPath = dialog.FolderName;
                // Replaces the whole status line, so the retention sentence is gone until the
                // settings are loaded or saved again.
                BackupStatusMessage = "Saved. New backups will be written here.";
            },
            showBusyMessage: true);

        public Task ResetBackupFolderAsync() => ExecuteBusyAsync(
            "Resetting backup folder...",
            async token =>
            {
                var preferences = await userPreferencesService.LoadAsync(token);
                preferences.BackupFolderPath = string.Empty;
                await userPreferencesService.SaveAsync(preferences, token);
                BackupFolderPath = string.Empty;
                BackupStatusMessage = $@"Reset to the default location (%LocalAppData%\{GARNODOR.Core.Licensing.AppEditionInfo.ProductName}\Backups).";
            },
            showBusyMessage: true);

        public Task SaveBackupScheduleAsync() => ExecuteBusyAsync(
            "Saving backup schedule...",
            async token =>
            {
                // Hour 25 becomes 23, -1 becomes 0, and minute 75 becomes 59. The clamped values
                // are written back to the boxes before anything is stored.
                var hour = Math.Clamp(AutoBackupHourOfDay, 0, 23);
                var minute = Math.Clamp(AutoBackupMinuteOfDay, 0, 59);
                AutoBackupHourOfDay = hour;
                AutoBackupMinuteOfDay = minute;

                // Days are clamped by the same helper that the loader and the status text use.
                var keepDays = AutoBackupRetention.ClampDays(AutoBackupKeepDays);
                AutoBackupKeepDays = keepDays;

                var preferences = await userPreferencesService.LoadAsync(token);
                // The time is stored even when automatic backups are off, so turning them back on
                // keeps the previous time.
                preferences.AutoBackupEnabled = AutoBackupEnabled;
                preferences.AutoBackupHourOfDay = hour;
                preferences.AutoBackupMinuteOfDay = minute;
                preferences.AutoBackupDeleteOldEnabled = AutoBackupDeleteOldEnabled;
                preferences.AutoBackupKeepDays = keepDays;
                await userPreferencesService.SaveAsync(preferences, token);

                BackupStatusMessage = $"{(AutoBackupEnabled
                    ? $"Saved. Automatic backups now run daily at {hour:00}:{minute:00}."
                    : "Saved. Automatic backups are turned off -- use \"Backup Now\" to back up manually.")} {RetentionStatusText(ResolveBackupFolder(preferences))}";
            },
            showBusyMessage: true);

        /// <summary>
        /// The one folder rule: the stored folder when set, otherwise Backups under the data
        /// directory.
        /// </summary>
        private static string ResolveBackupFolder(GARNODOR.Core.Settings.UserPreferences preferences) =>
            !string.IsNullOrWhiteSpace(preferences.BackupFolderPath)
                ? preferences.BackupFolderPath
                : Path.Combine(AppEditionInfo.DataDirectory, "Backups");

        /// <summary>
        /// What the retention settings do right now, for the backup section's status line --
        /// including how many existing automatic backups the *current* settings describe,
        /// so turning the delete option on shows its effect before anything is saved.
        /// </summary>
        private string RetentionStatusText(string folder)
        {
            // With deletion off, nothing is counted.
            if (!AutoBackupDeleteOldEnabled)
            {
                return "Every automatic backup is kept; delete old ones from the backup folder yourself when it gets large.";
            }

            var keepDays = AutoBackupRetention.ClampDays(AutoBackupKeepDays);
            // Counts against the current UTC time, using the clamped days from the form rather
            // than the stored value.
            var wouldDelete = AutoBackupRetention.CountForDeletion(folder, keepDays, DateTime.UtcNow);
            // Handles plurals: 1 gives "1 day" and 14 gives "14 days"; likewise "1 older one" and
            // "2 older ones" below.
            var statement = $"Automatic backups older than {keepDays} day{(keepDays == 1 ? "" : "s")} are deleted after each automatic backup " +
                "(the newest 3 are always kept).";
            return wouldDelete == 0
                ? statement
                : $"{statement} The next automatic backup will delete {wouldDelete} older one{(wouldDelete == 1 ? "" : "s")}.";
        }

        /// <summary>
        /// Confirms turning the delete-old option *off*, with what it actually costs -- one
        /// backup a night adds up, and unchecked backups are how a drive fills up. Returns
        /// true when the user really wants the old copies kept (only meaningful when the
        /// checkbox is being unchecked; turning it back on needs no confirmation).
        /// </summary>
        public async Task<bool> ConfirmTurnOffDeleteOldBackupsAsync()
        {
            string sizeLine = "";
            try
            {
                // The lookups below can throw for a missing or unreadable folder. The catch then
                // leaves the size line empty, and the dialog is shown anyway.
                var preferences = await userPreferencesService.LoadAsync();
                // FirstOrDefault on an empty sequence yields the default tuple, whose path is
                // null; the check below tests exactly that.
                var newestBackup = AutoBackupRetention.FindAutoBackups(ResolveBackupFolder(preferences))
                    .OrderByDescending(b => b.lastWriteUtc)
                    .FirstOrDefault();
                if (newestBackup.path is not null)
                {
                    // A 50 MB newest backup gives "about 50.0 MB", "1,500 MB a month" and "18,250
                    // MB a year".
                    var megabytes = new FileInfo(newestBackup.path).Length / 1024.0 / 1024.0;
                    sizeLine = $" Each one is currently about {megabytes:N1} MB, so that's about {megabytes * 30:N0} MB a month and {megabytes * 365:N0} MB a year.";
                }
            }
            catch
            {
                // Missing/unreadable backup folder -- the generic warning below still applies.
            }

            // Only asks the question. The checkbox value is left to the caller, and nothing is
            // stored until Save Backup Schedule runs.
            return await dialogs.ConfirmAsync(
                "Keep every automatic backup?",
                "If you turn this off, old automatic backups are never deleted."
                + "\n\nOne automatic backup is made every day, so the backup folder will keep growing." + sizeLine
                + "\n\nIf the drive it's on fills up, new backups (and other programs) can start failing. You'll need to delete old backups from the backup folder yourself, or turn this setting back on."
                + "\n\n\"Backup Now\" and Full Backups are never deleted either way."
                + "\n\nTurn it off? (It takes effect when you click Save Backup Schedule.)");
        }
    }
}
