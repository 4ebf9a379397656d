using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Column definitions for the Data Completeness (Incomplete Records) report — one row per business
/// missing at least one of email / phone / website, with a per-field flag and a missing-field count.
/// </summary>
public static class DataCompletenessExportColumns
{
    /// <summary>
    /// Every column the Data Completeness report can produce, in a sensible default order (business then
    /// location, then the per-field flags and the aggregate count, then the timestamp).
    /// </summary>
    public static readonly IReadOnlyList<ExportColumn<DataCompletenessRow>> All = new List<ExportColumn<DataCompletenessRow>>
    {
        new("Business Name", r => r.BusinessName),
        new("City", r => r.City),
        new("Province", r => r.Province),
        new("Source", r => r.Source),
        new("Missing Email", r => r.MissingEmail ? "Yes" : "No"),
        new("Missing Phone", r => r.MissingPhone ? "Yes" : "No"),
        new("Missing Website", r => r.MissingWebsite ? "Yes" : "No"),
        new("Missing Count", r => r.MissingCount),
        new("Created", r => r.CreatedAt)
    };
}
