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

    public Task<EmailTemplate> SaveAsync(EmailTemplate template, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        if (string.IsNullOrWhiteSpace(template.Name))
            throw new ArgumentException("Template name is required.", nameof(template));

        template.UpdatedAt = DateTime.UtcNow;
        return templateRepository.SaveAsync(template, cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        return templateRepository.DeleteAsync(id, cancellationToken);
    }
}
