using GARNODOR.Core.Marketing;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>The addresses no campaign may send to: list, add one, add many, remove.</summary>
public interface IEmailSuppressionService
{
    Task<IReadOnlyList<EmailSuppression>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Adds one address; an address already on the list is left as it is.</summary>
    Task AddAsync(string email, string reason, CancellationToken cancellationToken = default);

    /// <summary>Adds every address not yet on the list and reports which were already there.</summary>
    Task<SuppressionBulkAddResult> AddManyAsync(IEnumerable<string> emails, string reason, CancellationToken cancellationToken = default);

    Task RemoveAsync(int id, CancellationToken cancellationToken = default);
}
