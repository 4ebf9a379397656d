/*
 * Stores and queries direct mail campaigns and their recipients through the injected AppDbContext.
 * Read methods use AsNoTracking. Update methods load the tracked row by Id, copy a fixed set of
 * fields onto it and save. Creation saves the campaign before its recipients, because each
 * recipient needs the campaign's Id. Every method that writes calls SaveChangesAsync itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public class DirectMailCampaignRepository : IDirectMailCampaignRepository
{
    private readonly AppDbContext db;

    public DirectMailCampaignRepository(AppDbContext db)
    {
        this.db = db;
    }

    public Task<List<DirectMailCampaign>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return db.DirectMailCampaigns
            .AsNoTracking()
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public Task<DirectMailCampaign?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        return db.DirectMailCampaigns
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<DirectMailCampaign> CreateAsync(DirectMailCampaign campaign, IReadOnlyList<DirectMailCampaignRecipient> recipients, CancellationToken cancellationToken = default)
    {
        // Both values are set on the caller's object, replacing what it held. TotalRecipients
        // counts every recipient passed, including any that are later marked Skipped.
        campaign.CreatedAt = DateTime.UtcNow;
        campaign.TotalRecipients = recipients.Count;

        db.DirectMailCampaigns.Add(campaign);
        // This first save comes before the recipient loop because campaign.Id is read after it to
        // fill each recipient's CampaignId.
        await db.SaveChangesAsync(cancellationToken);

        foreach (var recipient in recipients)
            recipient.CampaignId = campaign.Id;

        db.DirectMailCampaignRecipients.AddRange(recipients);
        await db.SaveChangesAsync(cancellationToken);
        return campaign;
    }

    public Task<List<DirectMailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default)
    {
        return db.DirectMailCampaignRecipients
            .AsNoTracking()
            .Where(x => x.CampaignId == campaignId)
            .OrderBy(x => x.BusinessName)
            .ToListAsync(cancellationToken);
    }

    public Task<bool> CampaignNameExistsAsync(string name, CancellationToken cancellationToken = default)
    {
        // Only the input is trimmed, while both sides are lowercased. So "  Spring Promo " matches
        // a stored "spring promo", but not a stored "Spring Promo " with a trailing space. A null
        // name is treated as an empty string.
        var normalized = (name ?? "").Trim().ToLower();
        return db.DirectMailCampaigns
            .AsNoTracking()
            .AnyAsync(x => x.Name.ToLower() == normalized, cancellationToken);
    }

    public async Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default)
    {
        // The search text goes into the LIKE pattern unescaped, so any % or _ it contains acts as
        // a wildcard. The match is a substring match: "902" finds a postal code "90210". Distinct
        // plus the HashSet mean each campaign Id appears once.
        var ids = await db.DirectMailCampaignRecipients
            .AsNoTracking()
            .Where(recipient =>
                EF.Functions.Like(recipient.BusinessName, $"%{search}%") ||
                EF.Functions.Like(recipient.PostalCode, $"%{search}%"))
            .Select(recipient => recipient.CampaignId)
            .Distinct()
            .ToListAsync(cancellationToken);
        return ids.ToHashSet();
    }

    public Task<List<DirectMailCampaignRecipient>> GetPendingRecipientsAsync(int campaignId, bool includeAlreadyCompleted = false, CancellationToken cancellationToken = default)
    {
        // This query is tracked, unlike the other reads. Skipped recipients are always excluded.
        // By default only Pending rows remain; with includeAlreadyCompleted every other status is
        // kept too. Results are ordered by Id.
        var query = db.DirectMailCampaignRecipients
            .Where(x => x.CampaignId == campaignId && x.Status != "Skipped");

        if (!includeAlreadyCompleted)
            query = query.Where(x => x.Status == "Pending");

        return query.OrderBy(x => x.Id).ToListAsync(cancellationToken);
    }

    public async Task UpdateRecipientAsync(DirectMailCampaignRecipient recipient, CancellationToken cancellationToken = default)
    {
        // An unknown Id returns without saving or signalling anything. Only Status, ErrorMessage,
        // PrintedAtUtc and ExportedAtUtc are copied from the argument.
        var entity = await db.DirectMailCampaignRecipients.FirstOrDefaultAsync(x => x.Id == recipient.Id, cancellationToken);
        if (entity is null)
            return;

        entity.Status = recipient.Status;
        entity.ErrorMessage = recipient.ErrorMessage;
        entity.PrintedAtUtc = recipient.PrintedAtUtc;
        entity.ExportedAtUtc = recipient.ExportedAtUtc;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateCampaignAsync(DirectMailCampaign campaign, CancellationToken cancellationToken = default)
    {
        // As with recipients, a missing campaign is ignored. Name, CreatedAt and TotalRecipients
        // are never changed here.
        var entity = await db.DirectMailCampaigns.FirstOrDefaultAsync(x => x.Id == campaign.Id, cancellationToken);
        if (entity is null)
            return;

        entity.Status = campaign.Status;
        entity.LabelSheetLayout = campaign.LabelSheetLayout;
        entity.PrintedCount = campaign.PrintedCount;
        entity.ExportedCount = campaign.ExportedCount;
        entity.SkippedCount = campaign.SkippedCount;
        entity.StartedAt = campaign.StartedAt;
        entity.CompletedAt = campaign.CompletedAt;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<HashSet<int>> GetMailedBusinessIdsAsync(CancellationToken cancellationToken = default)
    {
        // A business counts as mailed if it has any non-Skipped recipient row in any campaign that
        // is not Cancelled. Duplicates across campaigns collapse in the HashSet.
        var ids = await db.DirectMailCampaignRecipients
            .AsNoTracking()
            .Join(
                db.DirectMailCampaigns.AsNoTracking(),
                recipient => recipient.CampaignId,
                campaign => campaign.Id,
                (recipient, campaign) => new { recipient, campaign })
            .Where(x => x.campaign.Status != "Cancelled" &&
                        x.recipient.Status != "Skipped")
            .Select(x => x.recipient.BusinessId)
            .ToListAsync(cancellationToken);
        return ids.ToHashSet();
    }
    public async Task DeleteCampaignAsync(int campaignId, CancellationToken cancellationToken = default)
    {
        var recipients = await db.DirectMailCampaignRecipients
            .Where(x => x.CampaignId == campaignId)
            .ToListAsync(cancellationToken);
        // The recipient removals and the campaign removal are committed by the single save below.
        // If the campaign row is missing, its recipients are still deleted.
        db.DirectMailCampaignRecipients.RemoveRange(recipients);

        var campaign = await db.DirectMailCampaigns.FirstOrDefaultAsync(x => x.Id == campaignId, cancellationToken);
        if (campaign is not null)
            db.DirectMailCampaigns.Remove(campaign);

        await db.SaveChangesAsync(cancellationToken);
    }
}
