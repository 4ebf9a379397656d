namespace GARNODOR.Core.Businesses;

/// <summary>The Business Explorer's search: text, filters, a data-quality label and a duplicate check.</summary>
public class BusinessSearchCriteria
{
    public string SearchText { get; set; } = "";

    public string City { get; set; } = "";

    public string Province { get; set; } = "";

    public string Category { get; set; } = "";

    public string Source { get; set; } = "";

    /// <summary>Matches the operating status or the CRM status.</summary>
    public string Status { get; set; } = "";

    public string RecordType { get; set; } = "";

    /// <summary>A data-quality label such as "Missing email"; any other value doesn't filter.</summary>
    public string DataQuality { get; set; } = "";

    /// <summary>One of <see cref="DuplicateKeys.Options"/>.</summary>
    public string Duplicates { get; set; } = DuplicateKeys.Off;

    /// <summary>The page size; "Load More" raises it to the 25,000 cap.</summary>
    public int MaxResults { get; set; } = 5000;
}
