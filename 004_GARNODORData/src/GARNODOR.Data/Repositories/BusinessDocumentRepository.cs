/*
 * Reads, adds and deletes business document rows through an EF Core context. Reads are untracked,
 * an add is saved at once, and a delete runs as one database statement without loading the row
 * first.
 */
using GARNODOR.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public class BusinessDocumentRepository : IBusinessDocumentRepository
{
    private readonly AppDbContext db;

    public BusinessDocumentRepository(AppDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Lists the newest upload first; a business with no documents gives an empty list, not null.
    /// </summary>
    public Task<List<BusinessDocument>> GetByBusinessAsync(int businessId, CancellationToken cancellationToken = default) =>
        db.BusinessDocuments
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderByDescending(x => x.UploadedAt)
            .ToListAsync(cancellationToken);

    public Task<BusinessDocument?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        db.BusinessDocuments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public async Task<BusinessDocument> AddAsync(BusinessDocument document, CancellationToken cancellationToken = default)
    {
        db.BusinessDocuments.Add(document);
        // Saved at once, so the returned entity carries any key values the database generates.
        await db.SaveChangesAsync(cancellationToken);
        return document;
    }

    /// <summary>
    /// An id that matches no row deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        await db.BusinessDocuments.Where(x => x.Id == id).ExecuteDeleteAsync(cancellationToken);
}
