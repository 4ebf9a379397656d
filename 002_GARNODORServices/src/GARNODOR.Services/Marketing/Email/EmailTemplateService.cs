/*
 * Passes email template listing, saving and deletion straight to the template repository, adding
 * no checks of its own.
 */
using GARNODOR.Core.Marketing;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Marketing.Email;

public class EmailTemplateService : IEmailTemplateService
{
    private readonly IEmailTemplateRepository templateRepository;

    public EmailTemplateService(IEmailTemplateRepository templateRepository)
    {
        this.templateRepository = templateRepository;
    }

    public Task<List<EmailTemplate>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return templateRepository.GetAllAsync(cancellationToken);
    }

    /// <summary>
    /// Returns whatever the repository returns for the saved template.
    /// </summary>
    public Task<EmailTemplate> SaveAsync(EmailTemplate template, CancellationToken cancellationToken = default)
    {
        return templateRepository.SaveAsync(template, cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        return templateRepository.DeleteAsync(id, cancellationToken);
    }
}
