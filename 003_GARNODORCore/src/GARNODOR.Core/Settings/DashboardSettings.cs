namespace GARNODOR.Core.Settings;

/// <summary>Saved date-filter choice for one report type.</summary>
public sealed class ReportFilterPreference
{
    public string ReportType { get; set; } = "";
    /// <summary>
    /// Same text as ReportDateRangePresets.AllTime, which Resolve treats as no restriction.
    /// </summary>
    public string SelectedPreset { get; set; } = "All Time";
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}
