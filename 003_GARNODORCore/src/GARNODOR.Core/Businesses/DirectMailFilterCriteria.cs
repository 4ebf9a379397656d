namespace GARNODOR.Core.Businesses;

/// <summary>The filter that picks the businesses for a direct mail run.</summary>
public class DirectMailFilterCriteria
{
    public string Province { get; set; } = "";

    public string City { get; set; } = "";

    public string PostalCodePrefix { get; set; } = "";

    public string Status { get; set; } = "";

    public string CrmStatus { get; set; } = "";

    public string Industry { get; set; } = "";

    public string Category { get; set; } = "";

    /// <summary>Only businesses without a postal code, to find the addresses that need fixing.</summary>
    public bool MissingPostalCodeOnly { get; set; }

    public int MaxResults { get; set; } = 5000;
}
