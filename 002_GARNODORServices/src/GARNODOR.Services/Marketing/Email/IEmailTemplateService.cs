/*
 * Lists, saves and deletes email templates, with each call cancellable.
 */
using GARNODOR.Core.Marketing;

namespace GARNODOR.Services.Marketing.Email;

public interface IEmailTemplateService
{
    Task<List<EmailTemplate>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<EmailTemplate> SaveAsync(EmailTemplate template, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
