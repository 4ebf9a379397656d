/*
 * Declares listing, lookup by id, saving and deleting email templates; SaveAsync returns an
 * EmailTemplate.
 */
using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Data.Repositories;

public interface IEmailTemplateRepository
{
    Task<List<EmailTemplate>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<EmailTemplate?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<EmailTemplate> SaveAsync(EmailTemplate template,
        CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
