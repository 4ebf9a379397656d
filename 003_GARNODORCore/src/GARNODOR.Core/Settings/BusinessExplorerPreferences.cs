namespace GARNODOR.Core.Settings;

/// <summary>
/// A named set of Business Explorer filter selections that can be applied in one click.
/// </summary>
public sealed class BusinessExplorerSavedViewPreference
{
    public string Name { get; set; } = "";
    public string SearchText { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string Status { get; set; } = "";
    public string Category { get; set; } = "";
    public string Source { get; set; } = "";
    /// <summary>
    /// These three defaults are the same text as the matching Business*Filter defaults in
    /// UserPreferences.
    /// </summary>
    public string RecordType { get; set; } = "All types";
    public string DataQuality { get; set; } = "All records";
    public string Duplicates { get; set; } = "No duplicate check";
}
