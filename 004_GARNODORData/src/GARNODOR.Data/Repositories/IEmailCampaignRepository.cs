/*
 * Declares the email campaign store that EmailCampaignRepository implements: campaigns with
 * recipient lists, recipient search, pending-recipient retrieval, status updates and per-template
 * sent addresses.
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public interface IEmailCampaignRepository
{
    Task<List<EmailCampaign>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<EmailCampaign?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The implementation sets CreatedAt and TotalRecipients and stamps each recipient with the new
    /// campaign Id.
    /// </summary>
    Task<EmailCampaign> CreateAsync(EmailCampaign campaign,
        IReadOnlyList<EmailCampaignRecipient> recipients,
        CancellationToken cancellationToken = default);
    Task<List<EmailCampaignRecipient>> GetRecipientsAsync(int campaignId,
        CancellationToken cancellationToken = default);
    Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search,
        CancellationToken cancellationToken = default);
    Task<List<EmailCampaignRecipient>> GetPendingRecipientsAsync(int campaignId,
        CancellationToken cancellationToken = default);
    Task UpdateRecipientAsync(EmailCampaignRecipient recipient,
        CancellationToken cancellationToken = default);
    Task UpdateCampaignAsync(EmailCampaign campaign,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The implementation returns a set that ignores case, containing only recipients marked Sent.
    /// </summary>
    Task<HashSet<string>> GetEmailsSentForTemplateAsync(int templateId,
        CancellationToken cancellationToken = default);
}
