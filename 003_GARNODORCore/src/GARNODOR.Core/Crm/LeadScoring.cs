using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Crm;

/// <summary>A lead score plus a rating, completeness and the reasons behind it.</summary>
public class LeadScoreResult
{
    public int Score { get; set; }
    /// <summary>
    /// Rating defaults to Low; every other member starts at zero or empty.
    /// </summary>
    public string Rating { get; set; } = "Low";
    public List<string> Strengths { get; set; } = new();
    public List<string> MissingData { get; set; } = new();
    public int CompletenessPercent { get; set; }
    public string Summary { get; set; } = "";
}
