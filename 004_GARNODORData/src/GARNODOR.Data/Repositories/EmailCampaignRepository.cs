/*
 * Stores email campaigns and their recipients through EF Core, and answers the queries a sending
 * run needs: pending recipients, status and counter updates, and the addresses a template has
 * already been sent to. CreateAsync saves the campaign first so its generated Id can be set on
 * each recipient. Both update methods reload the stored row, copy selected fields onto it, and do
 * nothing when the id is missing.
 */
namespace GARNODOR.Data.Repositories;

using Microsoft.EntityFrameworkCore;
using GARNODOR.Core.Marketing;

public class EmailCampaignRepository : IEmailCampaignRepository
{
    private readonly AppDbContext db;

    public EmailCampaignRepository(AppDbContext db)
    {
        this.db = db;
    }

    public Task<List<EmailCampaign>> GetAllAsync(CancellationToken cancellationToken = default) =>
        db.EmailCampaigns.AsNoTracking().OrderByDescending(x => x.CreatedAt).ToListAsync(cancellationToken);

    public Task<EmailCampaign?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        db.EmailCampaigns.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Makes two separate saves with no transaction: the first assigns the campaign Id and the
    /// second inserts the recipients linked to it. TotalRecipients is taken from the list count.
    /// </summary>
    public async Task<EmailCampaign> CreateAsync(EmailCampaign campaign, IReadOnlyList<EmailCampaignRecipient> recipients, CancellationToken cancellationToken = default)
    {
        campaign.CreatedAt = DateTime.UtcNow;
        campaign.TotalRecipients = recipients.Count;
        db.EmailCampaigns.Add(campaign);
        await db.SaveChangesAsync(cancellationToken);
        foreach (var r in recipients) r.CampaignId = campaign.Id;
        db.EmailCampaignRecipients.AddRange(recipients);
        await db.SaveChangesAsync(cancellationToken);
        return campaign;
    }

    public Task<List<EmailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default) =>
        db.EmailCampaignRecipients.AsNoTracking().Where(x => x.CampaignId == campaignId).OrderBy(x => x.BusinessName).ToListAsync(cancellationToken);

    // Campaign IDs containing at least one recipient matching `search` (business name or email).
    public async Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default)
    {
        // The search text is wrapped in % for LIKE, so % or _ typed by the user act as wildcards.
        // SQLite's LIKE ignores case for ASCII letters.
        var ids = await db.EmailCampaignRecipients.AsNoTracking()
            .Where(x => EF.Functions.Like(x.BusinessName, $"%{search}%")
                     || EF.Functions.Like(x.Email, $"%{search}%"))
            .Select(x => x.CampaignId)
            .Distinct()
            .ToListAsync(cancellationToken);
        return ids.ToHashSet();
    }

    /// <summary>
    /// The rows are tracked so they can be changed and saved. Only Pending recipients are returned,
    /// in Id order, which keeps the sending order stable.
    /// </summary>
    public Task<List<EmailCampaignRecipient>> GetPendingRecipientsAsync(int campaignId, CancellationToken cancellationToken = default) =>
        db.EmailCampaignRecipients.Where(x => x.CampaignId == campaignId && x.Status == "Pending").OrderBy(x => x.Id).ToListAsync(cancellationToken);

    /// <summary>
    /// Only the delivery fields are copied: Status, ErrorMessage and SentAtUtc.
    /// </summary>
    public async Task UpdateRecipientAsync(EmailCampaignRecipient recipient, CancellationToken cancellationToken = default)
    {
        var existing = await db.EmailCampaignRecipients.FirstOrDefaultAsync(x => x.Id == recipient.Id, cancellationToken);
        if (existing == null) return;
        existing.Status = recipient.Status;
        existing.ErrorMessage = recipient.ErrorMessage;
        existing.SentAtUtc = recipient.SentAtUtc;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only status, counters and timing fields are copied; every other campaign column keeps its
    /// stored value.
    /// </summary>
    public async Task UpdateCampaignAsync(EmailCampaign campaign, CancellationToken cancellationToken = default)
    {
        var existing = await db.EmailCampaigns.FirstOrDefaultAsync(x => x.Id == campaign.Id, cancellationToken);
        if (existing == null) return;
        existing.Status = campaign.Status;
        existing.SentCount = campaign.SentCount;
        existing.FailedCount = campaign.FailedCount;
        existing.SkippedCount = campaign.SkippedCount;
        existing.StartedAt = campaign.StartedAt;
        existing.CompletedAt = campaign.CompletedAt;
        existing.ScheduledSendAtUtc = campaign.ScheduledSendAtUtc;
        await db.SaveChangesAsync(cancellationToken);
    }

    // Emails that a given template has already been sent to at least once.
    public async Task<HashSet<string>> GetEmailsSentForTemplateAsync(int templateId, CancellationToken cancellationToken = default)
    {
        var emails = await db.EmailCampaignRecipients.AsNoTracking()
            .Join(db.EmailCampaigns.AsNoTracking(), recipient => recipient.CampaignId, campaign => campaign.Id,
                (recipient, campaign) => new { recipient, campaign })
            .Where(x => x.campaign.TemplateId == templateId && x.recipient.Status == "Sent")
            .Select(x => x.recipient.Email)
            .ToListAsync(cancellationToken);
        return new HashSet<string>(emails, StringComparer.OrdinalIgnoreCase);
    }
}
