using GARNODOR.Core.Updates;

namespace GARNODOR.Services.Updates;

/// <summary>
/// Checks for available updates, upgrade offers, edition messages and
/// release notes.
/// </summary>
public interface IUpdateCheckService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable results here and below leave room for no offer, message or notes to return.
    /// </summary>
    Task<UpgradeOfferInfo?> CheckUpgradeOfferAsync(int? licensedMajorVersion, CancellationToken cancellationToken = default);

    Task<EditionMessageInfo?> GetEditionMessageAsync(CancellationToken cancellationToken = default);

    Task<ReleaseNotesInfo?> GetWhatsNewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a server message as dismissed locally by its Id.
    /// </summary>
    void DismissMessage(string messageId);
}
