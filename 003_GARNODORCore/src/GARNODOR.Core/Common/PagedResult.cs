namespace GARNODOR.Core.Common;

/// <summary>A page of results plus what a view model needs to act on it — how many pages
/// exist, how big a page is, and where this one sits.
/// </summary>
public sealed class PagedResult<T>
{
    public PagedResult(IReadOnlyList<T> items, int pageNumber, int pageSize, int totalCount)
    {
        Items = items ?? throw new ArgumentNullException(nameof(items));
        // Page number and size below 1 become 1, so TotalPages never divides by zero, and a
        // negative count becomes 0.
        PageNumber = Math.Max(1, pageNumber);
        PageSize = Math.Max(1, pageSize);
        TotalCount = Math.Max(0, totalCount);
    }

    public IReadOnlyList<T> Items { get; }

    /// <summary>1-based, so "Page 1 of 3" — matching how it reads to someone, not how code indexes.</summary>
    public int PageNumber { get; }

    public int PageSize { get; }

    public int TotalCount { get; }

    /// <summary>Never 0 — an empty result is one (empty) page.</summary>
    public int TotalPages => TotalCount == 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);

    public bool HasPreviousPage => PageNumber > 1;

    /// <summary>
    /// With 25 items at page size 10, TotalPages is 3, so page 3 has no next page. PageNumber is
    /// not clamped to TotalPages.
    /// </summary>
    public bool HasNextPage => PageNumber < TotalPages;
}
