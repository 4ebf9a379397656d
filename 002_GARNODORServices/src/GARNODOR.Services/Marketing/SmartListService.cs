/*
 * Criteria are saved as JSON and read back with case-insensitive property names; blank or
 * unreadable JSON gives default criteria instead of an error. Preview, run and paging first
 * overwrite criteria.MaxResults from the preferences, while counting does not. A run stores its
 * result count and time on the list.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Settings;
using System.Text.Json;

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

/// <summary>
/// Saved Smart Lists: the filter is kept as JSON in <see cref="SmartList.FilterJson"/>, and every
/// preview, run and page returns at most the preferences' <c>MaxSmartListResults</c> matches.
/// </summary>
public class SmartListService : ISmartListService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ISmartListRepository repository;
    private readonly IUserPreferencesService preferencesService;

    public SmartListService(ISmartListRepository repository, IUserPreferencesService preferencesService)
    {
        this.repository = repository;
        this.preferencesService = preferencesService;
    }

    public Task<List<SmartList>> GetAllAsync(CancellationToken cancellationToken = default) =>
        repository.GetAllAsync(cancellationToken);

    public Task<SmartList> SaveAsync(SmartList smartList, SmartListCriteria criteria, CancellationToken cancellationToken = default)
    {
        // FilterJson is rebuilt from the criteria on every save.
        smartList.FilterJson = JsonSerializer.Serialize(criteria, JsonOptions);
        return repository.SaveAsync(smartList, cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        repository.DeleteAsync(id, cancellationToken);

    public async Task<SmartListExecutionResult> ExecuteAsync(SmartList smartList, CancellationToken cancellationToken = default)
    {
        var criteria = DeserializeCriteria(smartList.FilterJson);
        var businesses = await PreviewAsync(criteria, cancellationToken);
        // When fewer rows than the cap come back, that number is the total. At the cap, a separate
        // count query gives the real total; for example, a cap of 500 with 500 rows returned
        // triggers a count that can be larger.
        int total = businesses.Count < criteria.MaxResults
            ? businesses.Count
            : await repository.CountAsync(criteria, cancellationToken);

        var executedAt = DateTime.UtcNow;
        // An unsaved list (Id 0) can be run, but its statistics are set only on the object and are
        // not stored.
        if (smartList.Id != 0)
        {
            await repository.UpdateRunStatisticsAsync(smartList.Id, total, executedAt, cancellationToken);
        }

        smartList.LastResultCount = total;
        smartList.LastRunAt = executedAt;
        return new SmartListExecutionResult
        {
            SmartList = smartList,
            Criteria = criteria,
            Businesses = businesses,
            TotalCount = total,
            ExecutedAtUtc = executedAt
        };
    }

    public async Task<IReadOnlyList<Business>> PreviewAsync(SmartListCriteria criteria, CancellationToken cancellationToken = default)
    {
        // Changes the caller's criteria object, so MaxResults stays set after the call.
        await ApplyResultLimitAsync(criteria, cancellationToken);
        return await repository.ExecuteAsync(criteria, 0, cancellationToken);
    }

    /// <summary>
    /// Counts without applying the preference cap.
    /// </summary>
    public Task<int> CountMatchingAsync(SmartListCriteria criteria, CancellationToken cancellationToken = default) =>
        repository.CountAsync(criteria, cancellationToken);

    /// <summary>
    /// skip is the number of matches already loaded.
    /// </summary>
    public async Task<List<Business>> LoadMoreAsync(SmartListCriteria criteria, int skip, CancellationToken cancellationToken = default)
    {
        await ApplyResultLimitAsync(criteria, cancellationToken);
        return await repository.ExecuteAsync(criteria, skip, cancellationToken);
    }

    public SmartListCriteria DeserializeCriteria(string? filterJson)
    {
        if (string.IsNullOrWhiteSpace(filterJson))
        {
            return new SmartListCriteria();
        }

        try
        {
            // A JSON literal null also gives default criteria.
            return JsonSerializer.Deserialize<SmartListCriteria>(filterJson, JsonOptions) ?? new SmartListCriteria();
        }
        catch (JsonException)
        {
            return new SmartListCriteria();
        }
    }

    private async Task ApplyResultLimitAsync(SmartListCriteria criteria, CancellationToken cancellationToken)
    {
        var preferences = await preferencesService.LoadAsync(cancellationToken);
        // Clamped to 1–25,000, so a stored 0 becomes 1 and 100,000 becomes 25,000.
        criteria.MaxResults = Math.Clamp(preferences.MaxSmartListResults, 1, 25000);
    }
}
