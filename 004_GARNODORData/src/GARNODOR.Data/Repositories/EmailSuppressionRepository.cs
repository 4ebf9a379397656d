/*
 * Keeps the list of suppressed email addresses. Addresses are trimmed and compared without regard
 * to case, AddAsync skips blank or already-listed addresses, and GetAllEmailsAsync returns a
 * case-insensitive set for quick membership checks.
 */
namespace GARNODOR.Data.Repositories;

using Microsoft.EntityFrameworkCore;
using GARNODOR.Core.Marketing;

public class EmailSuppressionRepository : IEmailSuppressionRepository
{
    private readonly AppDbContext db;

    public EmailSuppressionRepository(AppDbContext db)
    {
        this.db = db;
    }

    public Task<List<EmailSuppression>> GetAllAsync(CancellationToken cancellationToken = default) =>
        db.EmailSuppressions.AsNoTracking().OrderByDescending(x => x.CreatedAt).ToListAsync(cancellationToken);

    public async Task<HashSet<string>> GetAllEmailsAsync(CancellationToken cancellationToken = default)
    {
        var emails = await db.EmailSuppressions.AsNoTracking().Select(x => x.Email).ToListAsync(cancellationToken);
        return new HashSet<string>(emails, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null email is treated as "". Both sides are lower-cased inside the query, so the match
    /// ignores case.
    /// </summary>
    public Task<bool> IsSuppressedAsync(string email, CancellationToken cancellationToken = default)
    {
        var normalized = (email ?? "").Trim();
        return db.EmailSuppressions.AsNoTracking().AnyAsync(x => x.Email.ToLower() == normalized.ToLower(), cancellationToken);
    }

    /// <summary>
    /// Nothing happens when the trimmed address is empty or already listed. The address keeps its
    /// original case, and a blank reason is stored as "Manual".
    /// </summary>
    public async Task AddAsync(string email, string reason, CancellationToken cancellationToken = default)
    {
        var normalized = (email ?? "").Trim();
        if (string.IsNullOrEmpty(normalized)) return;
        var exists = await db.EmailSuppressions.AsNoTracking().AnyAsync(x => x.Email.ToLower() == normalized.ToLower(), cancellationToken);
        if (exists) return;
        db.EmailSuppressions.Add(new Core.Marketing.EmailSuppression
        {
            Email = normalized,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Manual" : reason,
            CreatedAt = DateTime.UtcNow
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes by id; an unknown id is ignored.
    /// </summary>
    public async Task RemoveAsync(int id, CancellationToken cancellationToken = default)
    {
        var entity = await db.EmailSuppressions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity == null) return;
        db.EmailSuppressions.Remove(entity);
        await db.SaveChangesAsync(cancellationToken);
    }
}
