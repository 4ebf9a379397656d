using GARNODOR.Core.Marketing;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Marketing.Email;

public class EmailSuppressionService : IEmailSuppressionService
{
    private readonly IEmailSuppressionRepository suppressionRepository;

    public EmailSuppressionService(IEmailSuppressionRepository suppressionRepository)
    {
        this.suppressionRepository = suppressionRepository;
    }

    public async Task<IReadOnlyList<EmailSuppression>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await suppressionRepository.GetAllAsync(cancellationToken);
    }

    public Task AddAsync(string email, string reason, CancellationToken cancellationToken = default)
    {
        return suppressionRepository.AddAsync(email, reason, cancellationToken);
    }

    public async Task<SuppressionBulkAddResult> AddManyAsync(
        IEnumerable<string> emails,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var listed = await suppressionRepository.GetAllEmailsAsync(cancellationToken);
        var known = new HashSet<string>(listed, StringComparer.OrdinalIgnoreCase);
        var added = new List<string>();
        var alreadyListed = new List<string>();

        foreach (var email in emails.Select(e => (e ?? "").Trim()).Where(e => e.Length > 0))
        {
            if (!known.Add(email))
            {
                alreadyListed.Add(email);
                continue;
            }

            await suppressionRepository.AddAsync(email, reason, cancellationToken);
            added.Add(email);
        }

        return new SuppressionBulkAddResult(added, alreadyListed);
    }

    public Task RemoveAsync(int id, CancellationToken cancellationToken = default)
    {
        return suppressionRepository.RemoveAsync(id, cancellationToken);
    }
}
