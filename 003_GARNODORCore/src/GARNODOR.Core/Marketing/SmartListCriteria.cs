namespace GARNODOR.Core.Marketing;

/// <summary>
/// The filter of a smart list, stored as JSON in <c>SmartList.FilterJson</c>. Blank text fields
/// and null requirements don't filter.
/// </summary>
public class SmartListCriteria
{
    public string SearchText { get; set; } = "";

    public string RecordType { get; set; } = "";

    public string Province { get; set; } = "";

    public string City { get; set; } = "";

    public string PostalCode { get; set; } = "";

    public string Category { get; set; } = "";

    public string Industry { get; set; } = "";

    public string Status { get; set; } = "";

    public string CrmStatus { get; set; } = "";

    public string Country { get; set; } = "";

    public string ContactPerson { get; set; } = "";

    public string MobileNo { get; set; } = "";

    public string FaxNo { get; set; } = "";

    public string Other1 { get; set; } = "";

    public string Other2 { get; set; } = "";

    public string Other3 { get; set; } = "";

    public string YouTube { get; set; } = "";

    public string Facebook { get; set; } = "";

    public string WhatsApp { get; set; } = "";

    public string Instagram { get; set; } = "";

    public string XTwitter { get; set; } = "";

    public string LinkedIn { get; set; } = "";

    public string TikTok { get; set; } = "";

    public string WeChat { get; set; } = "";

    public string Threads { get; set; } = "";

    /// <summary>True: must have a website; false: must have none; null: either.</summary>
    public bool? HasWebsite { get; set; }

    public bool? HasEmail { get; set; }

    public bool? HasPhone { get; set; }

    public decimal? MinimumOpportunityValue { get; set; }

    public DateTime? CreatedFrom { get; set; }

    public DateTime? CreatedTo { get; set; }

    /// <summary>The page size of one run; "Load More" continues past it.</summary>
    public int MaxResults { get; set; } = 5000;
}
