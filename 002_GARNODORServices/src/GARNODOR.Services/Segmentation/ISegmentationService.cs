using GARNODOR.Core.Entities;
using GARNODOR.Core.Segmentation;

namespace GARNODOR.Services.Segmentation;

/// <summary>
/// IDEA #22 — Read/write API for the <c>SegmentDefinitions</c> table and
/// the segment-builder execute endpoint.
/// </summary>
public interface ISegmentationService
{
    /// <summary>
    /// Returns the field catalogue the UI builder renders for each
    /// dropdown row.
    /// </summary>
    IReadOnlyList<SegmentFieldDefinition> GetFields();

    /// <summary>
    /// Compatible operators for the given field key — or empty list if
    /// the key is unknown.
    /// </summary>
    IReadOnlyList<SegmentOperator> GetOperators(string fieldKey);

    /// <summary>All saved segment definitions.</summary>
    Task<List<SegmentDefinition>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Look up one definition by ID, returning null if missing.</summary>
    Task<SegmentDefinition?> GetByIdAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persist a saved segment together with its criteria tree.
    /// </summary>
    Task<SegmentDefinition> SaveAsync(
        SegmentDefinition definition,
        SegmentCriteria criteria,
        CancellationToken cancellationToken = default);

    /// <summary>Delete a saved segment by primary key.</summary>
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Run the supplied criteria tree and return the matching business rows.
    /// </summary>
    /// <param name="criteria">Root node of the boolean tree.</param>
    /// <param name="maximumResults">Cap on the returned count.</param>
    Task<SegmentExecutionResult> ExecuteAsync(
        SegmentCriteria criteria,
        int maximumResults = 5000,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stamp a segment's run statistics with the per-run result count
    /// without touching the criteria.
    /// </summary>
    Task UpdateRunStatisticsAsync(
        int id,
        int resultCount,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Serialise the in-memory criteria tree to JSON.
    /// </summary>
    string SerializeCriteria(SegmentCriteria criteria);

    /// <summary>
    /// Parse a stored criteria JSON blob back into a tree.
    /// </summary>
    SegmentCriteria DeserializeCriteria(string json);

    /// <summary>
    /// Validate the tree shape.
    /// </summary>
    /// <returns>
    /// Empty list when valid. Non-empty contains human-readable
    /// reason strings.
    /// </returns>
    IReadOnlyList<string> Validate(SegmentCriteria criteria);
}
