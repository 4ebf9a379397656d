namespace GARNODOR.Core.Settings;

/// <summary>
/// Non-secret preferences that belong to ONE person, not the GARNODOR shell.
///
/// <see cref="UserPreferences.GetPersonal"/> hands back the right copy for whoever is signed in.
/// </summary>
public sealed class PersonalPreferences
{
    /// <summary>
    /// GetPersonal seeds new profiles from the shell, so these defaults apply only when an instance
    /// is created directly.
    /// </summary>
    public string LastWorkspace { get; set; } = "Dashboard";
    public bool ResumeLastWorkspaceOnStartup { get; set; } = true;
    public int? LastBusinessId { get; set; }
    public string ThemeName { get; set; } = "Light";
    /// <summary>
    /// GetPersonal does not copy the three Show flags, so every new profile starts with them on.
    /// </summary>
    public bool ShowAppMessages { get; set; } = true;
    public bool ShowUpdateNotices { get; set; } = true;
    public bool ShowUpgradeOffers { get; set; } = true;
    public bool IsSidebarCollapsed { get; set; }
}
