/*
 * Declares the suppression-list store that EmailSuppressionRepository implements: list, address
 * set, check, add and remove by id.
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public interface IEmailSuppressionRepository
{
    Task<List<EmailSuppression>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<HashSet<string>> GetAllEmailsAsync(CancellationToken cancellationToken = default);
    Task<bool> IsSuppressedAsync(string email, CancellationToken cancellationToken = default);
    Task AddAsync(string email, string reason, CancellationToken cancellationToken = default);
    Task RemoveAsync(int id, CancellationToken cancellationToken = default);
}
