using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Services.Marketing;

public interface ISmartListService
{
    Task<List<SmartList>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<SmartList> SaveAsync(SmartList smartList, SmartListCriteria criteria, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);

    Task<SmartListExecutionResult> ExecuteAsync(SmartList smartList, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Business>> PreviewAsync(SmartListCriteria criteria, CancellationToken cancellationToken = default);
    Task<int> CountMatchingAsync(SmartListCriteria criteria, CancellationToken cancellationToken = default);
    Task<List<Business>> LoadMoreAsync(SmartListCriteria criteria, int skip, CancellationToken cancellationToken = default);
    SmartListCriteria DeserializeCriteria(string? filterJson);
}
