namespace GARNODOR.Core.Settings;

/// <summary>
/// Non-secret, per-user interface and workflow preferences — ONE file (settings.json).
///
/// Every preference has exactly one of two scopes:
///   * SHARED (this shell) — one copy for the whole app: window geometry, the
///     default/fallback workspace, data locations, import limits, label customizations,
///     etc.
///   * PER-USER — theme, sidebar state, resume behavior and the last-opened record live
///     on <see cref="PersonalPreferences"/>, one per signed-in person, under
///     <see cref="PerUser"/>. This shell is the fallback used when nobody is signed in
///     (at the login screen) or for a person with no saved profile yet.
/// </summary>
public class UserPreferences
{
    // ----- Geometry (SHARED) -------------------------------------------------

    /// <summary>Restored window size, in DIP.</summary>
    public double WindowWidth { get; set; } = 1280;

    /// <inheritdoc cref="WindowWidth"/>
    public double WindowHeight { get; set; } = 820;

    /// <summary>Null on first run.</summary>
    public double? WindowLeft { get; set; }

    /// <inheritdoc cref="WindowLeft"/>
    public double? WindowTop { get; set; }

    /// <summary>Restore to maximized on next launch.</summary>
    public bool IsWindowMaximized { get; set; }

    /// <summary>
    /// Restore to Full Screen on next launch. Stored as its own flag so a maximized launch
    /// can never be mistaken for an intentional full-screen one.
    /// </summary>
    public bool IsWindowFullScreen { get; set; }

    // ----- Workspace (fallback defaults) -------------------------------------

    /// <summary>The workspace shown on first run, and whenever nobody is signed in yet.</summary>
    public string LastWorkspace { get; set; } = "Dashboard";

    /// <summary>
    /// Default for the per-user Resume toggle when a person's profile is created.
    /// </summary>
    public bool ResumeLastWorkspaceOnStartup { get; set; } = true;

    /// <summary>Theme shown at the login screen and for a person with no saved profile.</summary>
    public string ThemeName { get; set; } = "Light";

    /// <summary>Sidebar state shown at the login screen and for a person with no saved profile.</summary>
    public bool IsSidebarCollapsed { get; set; }

    public string CompanyLogoPath { get; set; } = "";

    public string TimeZoneId { get; set; } = "";

    /// <summary>Dashboard forecast window, in days.</summary>
    public int DashboardForecastWindowDays { get; set; } = 30;

    /// <summary>Days without progress after which a deal counts as stalled on the Dashboard.</summary>
    public int DashboardStalledDealsThresholdDays { get; set; } = 14;

    /// <summary>Dashboard Recent Activity window; see <see cref="DashboardActivityPeriod"/>.</summary>
    public int DashboardRecentActivityYears { get; set; }

    /// <summary>
    /// Fallback last-opened record (see <see cref="PersonalPreferences.LastBusinessId"/>).
    /// </summary>
    public int? LastBusinessId { get; set; }

    /// <summary>Reporting filter defaults.</summary>
    public List<ReportFilterPreference> ReportFilters { get; set; } = new();

    // ----- Grids (SHARED) ----------------------------------------------------

    public int BusinessExplorerPageSize { get; set; } = 10;

    /// <summary>
    /// How many rows a plain Business Explorer search may retrieve before truncating.
    /// </summary>
    public int MaxSearchResults { get; set; } = 1000;

    public string NewRecordType { get; set; } = "Business";

    #region Admin SMART Lists - ListDesignerForm
    /// <summary>
    /// Each tool has its own row cap; changing one does not affect the others or MaxSearchResults.
    /// </summary>
    public int MaxSmartListResults { get; set; } = 1000;
    #endregion

    #region Admin Segmentation - SegmentBuilderForm
    public int MaxSegmentationResults { get; set; } = 5000;
    #endregion

    #region Admin Direct Mail - DirectMailForm
    public int MaxDirectMailResults { get; set; } = 1000;
    #endregion

    public string ExportFolderPath { get; set; } = "";
    public string BackupFolderPath { get; set; } = "";

    /// <summary>Scheduled daily backup time, stored as minutes past local midnight.</summary>
    public int AutoBackupMinuteOfDay { get; set; }

    /// <summary>Local time of the last scheduled backup attempt. Null until one runs.</summary>
    public DateTime? AutoBackupLastRunAtLocal { get; set; }

    // ----- Auto-backup (SHARED, device-local) --------------------------------

    /// <summary>Off until someone turns it on.</summary>
    public bool AutoBackupEnabled { get; set; }

    /// <summary>
    /// Hour form of the schedule; in AutoBackupMinuteOfDay terms, 2 AM is 2 * 60 = 120 minutes.
    /// </summary>
    public int AutoBackupHourOfDay { get; set; } = 2; // 2 AM local time

    /// <summary>
    /// Retention is kept both as a count and as an age in days; both default to 14.
    /// </summary>
    public int AutoBackupRetentionCount { get; set; } = 14;
    public bool AutoBackupDeleteOldEnabled { get; set; } = true;
    public int AutoBackupKeepDays { get; set; } = 14;

    public int MaxRecordsPerImport { get; set; } = 10000;

    /// <summary>Comma/semicolon/newline separated list of report recipients.</summary>
    public string ReportRecipientEmails { get; set; } = "";

    // ----- Label customizations (SHARED) -------------------------------------

    public string Other1Label { get; set; } = "";
    /// <summary>
    /// Stored as typed; CustomFieldLabels.Normalize maps empty text to its fallback and caps the
    /// length at 30.
    /// </summary>
    public string Other2Label { get; set; } = "";
    public string Other3Label { get; set; } = "";

    /// <summary>
    /// Display-only overrides for the canonical stages, keyed by stage key.
    /// Empty (the default) leaves the standard labels untouched.
    /// </summary>
    public Dictionary<string, string> StageLabels { get; set; } = new();

    /// <summary>
    /// Stages the user has chosen to hide, stored as stage key values. Hiding is a
    /// DISPLAY-ONLY preference.
    /// </summary>
    public List<string> HiddenStages { get; set; } = new();

    /// <summary>
    /// Stamped on every save so a copy of settings.json restored from another machine
    /// can be recognized.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Per-signed-in-person profiles, keyed by username (OrdinalIgnoreCase). Theme,
    /// sidebar, Resume toggle and last-opened record live here per account so one
    /// person's choices can never follow the next person to sign in on this same
    /// Windows profile.
    /// </summary>
    public Dictionary<string, PersonalPreferences> PerUser { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    #region Per-user resolution

    /// <summary>
    /// This person's profile, created on first access (seeded from the shared shell, so an
    /// upgraded install doesn't reset everyone to the defaults). Passed NULL while nobody is
    /// signed in - the shell's own fields are the fallback, exactly the pre-login behavior.
    /// </summary>
    public PersonalPreferences GetPersonal(string? username)
    {
        // A null, empty or whitespace name gets a fresh copy of the shell values that is never
        // stored, so changes to it are lost.
        if (string.IsNullOrWhiteSpace(username))
        {
            return Fallback();
        }

        // The scan matches case-insensitively even if PerUser was replaced by a dictionary with
        // the default comparer, e.g. during deserialization.
        var key = PerUser.Keys.FirstOrDefault(k => string.Equals(k, username, StringComparison.OrdinalIgnoreCase));
        if (key != null)
        {
            return PerUser[key];
        }

        // The seed captures the shell values at this moment; later changes to the shell do not
        // reach this profile.
        var created = Fallback();
        // Stored under the username as typed; later lookups in any casing find this entry through
        // the scan above.
        PerUser[username] = created;
        return created;

        // Copies five fields only; the Show flags keep their PersonalPreferences default of true.
        PersonalPreferences Fallback() => new()
        {
            LastWorkspace = LastWorkspace,
            ResumeLastWorkspaceOnStartup = ResumeLastWorkspaceOnStartup,
            LastBusinessId = LastBusinessId,
            ThemeName = ThemeName,
            IsSidebarCollapsed = IsSidebarCollapsed
        };
    }

    #endregion

    // ----- Report filter defaults ---------------------------------------------

    /// <inheritdoc cref="ReportFilterPreference"/>
    public ReportFilterPreference GetOrCreateReportFilter(string reportType)
    {
        // Case-insensitive match; if the list holds duplicates, the first one wins.
        var existing = ReportFilters.FirstOrDefault(f => string.Equals(f.ReportType, reportType, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            return existing;
        }

        // A new entry starts at All Time with no dates and is added to ReportFilters, so changes
        // the caller makes to it are kept.
        var created = new ReportFilterPreference { ReportType = reportType };
        ReportFilters.Add(created);
        return created;
    }

    // ----- Business explorer filters ------------------------------------------

    public string BusinessSearchText { get; set; } = "";
    /// <summary>
    /// These defaults match BusinessExplorerSavedViewPreference, so a saved view left at its
    /// defaults reproduces these values.
    /// </summary>
    public string BusinessCityFilter { get; set; } = "";
    public string BusinessProvinceFilter { get; set; } = "";
    public string BusinessStatusFilter { get; set; } = "";
    public string BusinessCategoryFilter { get; set; } = "";
    public string BusinessSourceFilter { get; set; } = "";
    public string BusinessRecordTypeFilter { get; set; } = "All types";
    public string BusinessDataQualityFilter { get; set; } = "All records";
    public string BusinessDuplicateFilter { get; set; } = "No duplicate check";
    public List<BusinessExplorerSavedViewPreference> BusinessExplorerSavedViews { get; set; } = new();
}
