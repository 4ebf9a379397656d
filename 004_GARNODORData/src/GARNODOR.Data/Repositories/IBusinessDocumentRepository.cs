/*
 * Declares listing a business's documents, lookup by id, insert and delete, all cancellable;
 * AddAsync returns the stored document.
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public interface IBusinessDocumentRepository
{
    Task<List<BusinessDocument>> GetByBusinessAsync(int businessId,
        CancellationToken cancellationToken = default);
    Task<BusinessDocument?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<BusinessDocument> AddAsync(BusinessDocument document,
        CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
