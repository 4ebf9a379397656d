using GARNODOR.Core.Entities;
using GARNODOR.Core.Segmentation;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Saved segment definitions and their execution.
/// </summary>
public interface ISegmentRepository
{
    Task<List<SegmentDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<SegmentDefinition?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the saved definition.
    /// </summary>
    Task<SegmentDefinition> SaveAsync(SegmentDefinition definition,
        CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a segment's criteria against the business table, limited to
    /// <paramref name="maximumResults"/> results.
    /// </summary>
    Task<SegmentExecutionResult> ExecuteAsync(SegmentCriteria criteria, int maximumResults = 5000,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records the outcome of a segment execution.
    /// </summary>
    Task UpdateRunStatisticsAsync(int id, int resultCount, DateTime runAtUtc,
        CancellationToken cancellationToken = default);
}
