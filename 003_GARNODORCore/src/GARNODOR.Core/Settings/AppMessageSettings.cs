namespace GARNODOR.Core.Settings;

/// <summary>
/// Global switches the Dashboard updater logic reads between checks.
///
/// Normal runtime checks read <see cref="Current"/>.
/// </summary>
public sealed class AppMessageSettings
{
    /// <summary>
    /// All three switches start on, so notices show until someone turns them off.
    /// </summary>
    private bool showMessages = true;
    private bool showUpdateNotices = true;
    private bool showUpgradeOffers = true;

    /// <summary>
    /// Private constructor: Current is the only instance, so every reader shares the same switches.
    /// </summary>
    private AppMessageSettings()
    {
    }

    /// <summary>App-wide edition banners.</summary>
    public bool ShowMessages
    {
        get => showMessages;
        set
        {
            // Assigning the current value returns early, so Changed fires only on a real change.
            if (showMessages == value) return;
            showMessages = value;
            // Handlers run synchronously on the setter's thread before the setter returns.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>New published release in the installed Major channel.</summary>
    public bool ShowUpdateNotices
    {
        get => showUpdateNotices;
        set
        {
            if (showUpdateNotices == value) return;
            showUpdateNotices = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Offer to step to the next product Major line, e.g. trial -> full.</summary>
    public bool ShowUpgradeOffers
    {
        get => showUpgradeOffers;
        set
        {
            if (showUpgradeOffers == value) return;
            showUpgradeOffers = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raised when a preference changes, so listeners can refresh the update strip live.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>The shared instance the updater logic reads.</summary>
    public static AppMessageSettings Current { get; } = new();
}
