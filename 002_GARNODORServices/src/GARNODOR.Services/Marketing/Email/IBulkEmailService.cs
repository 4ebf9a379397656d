/*
 * Bulk email campaigns: preparing recipients from candidate businesses, optionally excluding those
 * already sent a given template; creating a campaign or scheduling one for a UTC send time;
 * listing due scheduled campaigns and cancelling one; sending with progress; and reading history,
 * recipients, open events and the ids of campaigns whose recipients match a search.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Services.Marketing.Email;

public interface IBulkEmailService
{
    Task<BulkEmailPrepareResult> PrepareRecipientsAsync(
        IEnumerable<Business> candidates,
        int? excludeAlreadySentTemplateId = null,
        CancellationToken cancellationToken = default);

    Task<EmailCampaign> CreateCampaignAsync(
        string name,
        string subject,
        string bodyHtml,
        int? templateId,
        BulkEmailPrepareResult prepared,
        CancellationToken cancellationToken = default);

    Task<EmailCampaign> ScheduleCampaignAsync(
        string name,
        string subject,
        string bodyHtml,
        int? templateId,
        BulkEmailPrepareResult prepared,
        DateTime scheduledSendAtUtc,
        string scheduledBy = "System",
        CancellationToken cancellationToken = default);

    Task<List<EmailCampaign>> GetDueScheduledCampaignsAsync(CancellationToken cancellationToken = default);
    Task<bool> CancelScheduledCampaignAsync(int campaignId, CancellationToken cancellationToken = default);

    /// <summary>
    /// createdBy defaults to System; progress may be null.
    /// </summary>
    Task SendCampaignAsync(
        int campaignId,
        IProgress<BulkEmailSendProgress>? progress,
        string createdBy = "System",
        CancellationToken cancellationToken = default);

    Task<List<EmailCampaign>> GetCampaignHistoryAsync(CancellationToken cancellationToken = default);

    Task<EmailCampaign?> GetCampaignByIdAsync(int campaignId, CancellationToken cancellationToken = default);
    Task<List<EmailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default);

    Task<List<EmailOpenEvent>> GetOpenEventsAsync(int campaignId, CancellationToken cancellationToken = default);

    Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default);
}
