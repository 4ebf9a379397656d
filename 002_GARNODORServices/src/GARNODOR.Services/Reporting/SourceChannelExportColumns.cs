/*
 * Defines the six export columns for source-channel rows in output order, each pairing a header
 * with the row value it reads.
 */
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Reporting;

public static class SourceChannelExportColumns
{
    public static readonly IReadOnlyList<ExportColumn<SourceChannelRow>> All = new List<ExportColumn<SourceChannelRow>>
    {
        new("Channel", r => r.Channel),
        new("Businesses", r => r.BusinessCount),
        new("% of Total", r => r.PercentOfTotal),
        new("% With Email", r => r.PercentWithEmail),
        new("% With Phone", r => r.PercentWithPhone),
        new("Source File", r => r.SourceDetail)
    };
}
