/*
 * Column set for the stale-businesses export: header plus value selector per column, in output
 * order.
 */
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

public static class StaleBusinessesExportColumns
{
    /// <summary>
    /// Last Activity holds either a date or the string "Never", so that column mixes value types.
    /// Days Idle counts from creation when there is no qualifying activity.
    /// </summary>
    public static readonly IReadOnlyList<ExportColumn<StaleBusinessesRow>> All = new List<ExportColumn<StaleBusinessesRow>>
    {
        new("Business Name", r => r.BusinessName),
        new("City", r => r.City),
        new("Province", r => r.Province),
        new("Source", r => r.Source),
        new("CRM Status", r => r.CrmStatus),
        // Businesses without any activity show "Never".
        new("Last Activity", r => r.LastActivityAt.HasValue ? r.LastActivityAt.Value : (object)"Never"),
        new("Last Activity Type", r => r.LastActivityType),
        new("Days Idle", r => r.DaysSinceLastActivity),
        new("Created", r => r.CreatedAt)
    };
}
