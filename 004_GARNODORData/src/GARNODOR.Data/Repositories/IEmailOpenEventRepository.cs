/*
 * Declares recording email opens, listing a campaign's opens, and finding a recipient by tracking
 * token; EmailOpenEventRepository implements it.
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public interface IEmailOpenEventRepository
{
    Task<bool> RecordOpenAsync(EmailOpenEvent openEvent,
        CancellationToken cancellationToken = default);
    Task<List<EmailOpenEvent>> GetForCampaignAsync(int campaignId,
        CancellationToken cancellationToken = default);
    Task<EmailCampaignRecipient?> GetRecipientByTokenAsync(string token,
        CancellationToken cancellationToken = default);
}
