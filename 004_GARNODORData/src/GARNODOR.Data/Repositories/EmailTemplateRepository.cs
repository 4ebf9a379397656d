/*
 * Reads, saves and deletes email templates through the shared AppDbContext. Reads use no-tracking
 * queries, so returned templates are not tracked by the context. SaveAsync treats an Id of 0 as an
 * insert; any other Id updates the stored row in place, which leaves its CreatedAt unchanged.
 */
using GARNODOR.Core.Marketing;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public class EmailTemplateRepository : IEmailTemplateRepository
{
    private readonly AppDbContext db;

    public EmailTemplateRepository(AppDbContext db)
    {
        this.db = db;
    }

    public Task<List<EmailTemplate>> GetAllAsync(CancellationToken cancellationToken = default) =>
        db.EmailTemplates.AsNoTracking().OrderBy(x => x.Name).ToListAsync(cancellationToken);

    public Task<EmailTemplate?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        db.EmailTemplates.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public async Task<EmailTemplate> SaveAsync(EmailTemplate template, CancellationToken cancellationToken = default)
    {
        // Id 0 marks a template that is not stored yet, so both timestamps are set to the same
        // moment.
        if (template.Id == 0)
        {
            template.CreatedAt = DateTime.UtcNow;
            template.UpdatedAt = DateTime.UtcNow;
            db.EmailTemplates.Add(template);
        }
        else
        {
            // FirstAsync throws if the Id no longer exists, so a stale update fails rather than
            // inserting. The caller gets back the tracked row, not the object it passed in.
            var existing = await db.EmailTemplates.FirstAsync(x => x.Id == template.Id, cancellationToken);
            existing.Name = template.Name;
            existing.CampaignName = template.CampaignName;
            existing.Subject = template.Subject;
            existing.BodyHtml = template.BodyHtml;
            existing.UpdatedAt = DateTime.UtcNow;
            template = existing;
        }

        await db.SaveChangesAsync(cancellationToken);
        return template;
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        var template = await db.EmailTemplates.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        // An unknown Id does nothing, so deleting twice is harmless.
        if (template is null) return;
        db.EmailTemplates.Remove(template);
        await db.SaveChangesAsync(cancellationToken);
    }
}
