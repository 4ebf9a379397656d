namespace GARNODOR.Services.Reporting;

/// <summary>
/// One row of the Data Completeness report — a single business missing at least one of email / phone /
/// website, with its business and location columns.
/// </summary>
public sealed class DataCompletenessRow
{
    /// <summary>The business id.</summary>
    public int BusinessId { get; set; }

    /// <summary>Business display name.</summary>
    public string BusinessName { get; set; } = "";

    /// <summary>Business city.</summary>
    public string City { get; set; } = "";

    /// <summary>Business province.</summary>
    public string Province { get; set; } = "";

    /// <summary>
    /// Record source; an unknown source is the label "Unattributed".
    /// </summary>
    public string Source { get; set; } = "";

    /// <summary>True when the business has no email on file (null or blank).</summary>
    public bool MissingEmail { get; set; }

    /// <summary>True when the business has no phone on file (null or blank).</summary>
    public bool MissingPhone { get; set; }

    /// <summary>True when the business has no website on file (null or blank).</summary>
    public bool MissingWebsite { get; set; }

    /// <summary>Count of missing fields (email + phone + website). Always &gt; 0 — complete records are not rows.</summary>
    public int MissingCount { get; set; }

    /// <summary>
    /// Display string of the missing fields in fixed order, comma-separated (e.g. "Email, Website").
    /// </summary>
    public string MissingFieldsDisplay { get; set; } = "";

    /// <summary>When the business record was created.</summary>
    public DateTime CreatedAt { get; set; }
}
