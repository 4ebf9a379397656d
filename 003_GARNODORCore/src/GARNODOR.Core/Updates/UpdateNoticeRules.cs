namespace GARNODOR.Core.Updates;

/// <summary>
/// Presentation rules for the thin Dashboard notice strip. Deliberately tiny and OPTIONAL.
/// </summary>
public static class UpdateNoticeRules
{
    /// <summary>
    /// A newer release shows when a published version exists and either new-release notices are
    /// enabled or the release is important/required. An upgrade-only notice shows when an offer
    /// exists and upgrade offers are enabled.
    /// </summary>
    public static UpdateBarState Decide(bool newReleaseAvailable, bool isImportant,
        bool upgradeOfferAvailable, bool showUpdateNotices, bool showUpgradeOffers)
    {
        // An important release shows even with update notices turned off; upgrade offers have no
        // such override.
        var release = newReleaseAvailable && (showUpdateNotices || isImportant);
        var offer = upgradeOfferAvailable && showUpgradeOffers;
        return new UpdateBarState(ShowRelease: release, ShowUpgradeOffer: offer);
    }
}

/// <summary>Which notice kinds the Dashboard strip should display.</summary>
public readonly record struct UpdateBarState(bool ShowRelease, bool ShowUpgradeOffer)
{
    /// <summary>
    /// True when either kind shows; with both false the strip stays hidden.
    /// </summary>
    public bool IsVisible => ShowRelease || ShowUpgradeOffer;
}
