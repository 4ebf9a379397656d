namespace GARNODOR.Core.Importing.Duplicates;

/// <summary>How much one field counts toward a duplicate match, and the score at which it counts as matched.</summary>
public class DuplicateMatchRule
{
    public string FieldName { get; set; } = "";

    public double Weight { get; set; }

    public double MinimumScore { get; set; }

    public bool IsEnabled { get; set; } = true;
}
