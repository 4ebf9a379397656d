/*
 * Records email opens and reads them back, keeping each recipient's open counters in step.
 * RecordOpenAsync drops events whose RemoteEventId is already stored, takes the CampaignId from
 * the recipient, and saves the event together with the counter changes in one SaveChanges.
 */
namespace GARNODOR.Data.Repositories;

using Microsoft.EntityFrameworkCore;
using GARNODOR.Core.Marketing;

public class EmailOpenEventRepository : IEmailOpenEventRepository
{
    private readonly AppDbContext db;

    public EmailOpenEventRepository(AppDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Returns false for a repeated event or an unknown recipient. FirstOpenedAtUtc is set only
    /// once, while LastOpenedAtUtc is overwritten by every recorded event.
    /// </summary>
    public async Task<bool> RecordOpenAsync(EmailOpenEvent openEvent, CancellationToken cancellationToken = default)
    {
        var duplicate = await db.EmailOpenEvents.AnyAsync(x => x.RemoteEventId == openEvent.RemoteEventId, cancellationToken);
        if (duplicate) return false;

        var recipient = await db.EmailCampaignRecipients.FirstOrDefaultAsync(x => x.Id == openEvent.RecipientId, cancellationToken);
        if (recipient == null) return false;
        openEvent.CampaignId = recipient.CampaignId;

        db.EmailOpenEvents.Add(openEvent);
        recipient.OpenCount++;
        recipient.FirstOpenedAtUtc ??= openEvent.OpenedAtUtc;
        recipient.LastOpenedAtUtc = openEvent.OpenedAtUtc;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public Task<List<EmailOpenEvent>> GetForCampaignAsync(int campaignId, CancellationToken cancellationToken = default) =>
        db.EmailOpenEvents.AsNoTracking().Where(x => x.CampaignId == campaignId).OrderByDescending(x => x.OpenedAtUtc).ToListAsync(cancellationToken);

    /// <summary>
    /// The recipient is returned tracked, so a caller on this context can change it and save.
    /// </summary>
    public Task<EmailCampaignRecipient?> GetRecipientByTokenAsync(string token, CancellationToken cancellationToken = default) =>
        db.EmailCampaignRecipients.FirstOrDefaultAsync(x => x.TrackingToken == token, cancellationToken);
}
