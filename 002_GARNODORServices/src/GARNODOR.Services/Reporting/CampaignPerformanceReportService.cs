/*
 * Builds campaign-performance report rows for campaigns created in an optional date window, and
 * defines the columns used to export them. GetRowsAsync loads the whole campaign history, narrows
 * it to the window and orders it newest first. It then fetches each campaign's recipients in turn
 * and passes campaign and recipients to BuildRow. BuildRow mixes campaign-level totals with counts
 * it derives from the recipient rows.
 */
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Reporting;
using GARNODOR.Services.Export;
using GARNODOR.Services.Marketing.Email;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// One row of the campaign-performance report.
/// </summary>
public sealed class CampaignPerformanceRow
{
    public int CampaignId { get; set; }

    public string CampaignName { get; set; } = "";

    public string Status { get; set; } = "";

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// TotalRecipients, SentCount and FailedCount are copied from the campaign record as stored;
    /// only SuppressedCount and OpenedCount are recounted from recipient rows.
    /// </summary>
    public int TotalRecipients { get; set; }

    public int SentCount { get; set; }

    public int FailedCount { get; set; }

    public int SuppressedCount { get; set; }

    /// <summary>Recipients with at least one recorded open.</summary>
    public int OpenedCount { get; set; }

    /// <summary>OpenedCount as a percentage of SentCount, rounded to one decimal.</summary>
    public double OpenRatePercent { get; set; }
}

/// <summary>
/// Campaign performance across campaigns created in a period. Built from
/// <see cref="IBulkEmailService.GetCampaignHistoryAsync"/> plus each campaign's recipient rows
/// (which carry OpenCount) — one recipient query per campaign in range.
/// </summary>
public sealed class CampaignPerformanceReportService : ICampaignPerformanceReportService
{
    private readonly IBulkEmailService bulkEmailService;

    public CampaignPerformanceReportService(IBulkEmailService bulkEmailService)
    {
        this.bulkEmailService = bulkEmailService;
    }

    /// <summary>
    /// The bounds go through ReportDateRange.ToUtcBounds before filtering; a bound that is still
    /// null after that step leaves that side of the range open.
    /// </summary>
    public async Task<IReadOnlyList<CampaignPerformanceRow>> GetRowsAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default)
    {
        IEnumerable<EmailCampaign> campaigns = await bulkEmailService.GetCampaignHistoryAsync(cancellationToken);

        (fromUtc, toUtc) = ReportDateRange.ToUtcBounds(fromUtc, toUtc);

        // The lower bound is inclusive, so a campaign created exactly at fromUtc is kept.
        if (fromUtc is { } from)
            campaigns = campaigns.Where(c => c.CreatedAt >= from);

        // The upper bound is exclusive, so two windows that share an edge never both count the
        // same campaign.
        if (toUtc is { } to)
            campaigns = campaigns.Where(c => c.CreatedAt < to);

        // ToList runs the deferred filters once, and its count sizes the row list exactly.
        var list = campaigns.OrderByDescending(c => c.CreatedAt).ToList();

        var rows = new List<CampaignPerformanceRow>(list.Count);

        foreach (var campaign in list)
        {
            // Checked between campaigns because the recipient queries run one after another, and a
            // long history can mean many of them.
            cancellationToken.ThrowIfCancellationRequested();

            var recipients = await bulkEmailService.GetRecipientsAsync(campaign.Id, cancellationToken);
            rows.Add(BuildRow(campaign, recipients));
        }

        return rows;
    }

    private static CampaignPerformanceRow BuildRow(
        EmailCampaign campaign,
        List<EmailCampaignRecipient> recipients)
    {
        // A recipient counts once however many opens it has: a recipient with OpenCount 3 and one
        // with OpenCount 1 add 1 each.
        var opened = recipients.Count(r => r.OpenCount > 0);
        // The status match ignores case, so "suppressed" and "SUPPRESSED" are both counted.
        var suppressed = recipients.Count(r => string.Equals(r.Status, "Suppressed", StringComparison.OrdinalIgnoreCase));

        // OpenRatePercent is opened divided by the campaign's SentCount, times 100, rounded to one
        // decimal: 37 opened of 120 sent gives 30.833…, stored as 30.8. A campaign with SentCount
        // 0 gets 0 instead of the Infinity or NaN that double division would produce.
        return new CampaignPerformanceRow
        {
            CampaignId = campaign.Id,
            CampaignName = campaign.Name,
            Status = campaign.Status,
            CreatedAt = campaign.CreatedAt,
            TotalRecipients = campaign.TotalRecipients,
            SentCount = campaign.SentCount,
            FailedCount = campaign.FailedCount,
            SuppressedCount = suppressed,
            OpenedCount = opened,
            OpenRatePercent = campaign.SentCount == 0
                ? 0
                : System.Math.Round((double)opened / campaign.SentCount * 100, 1)
        };
    }
}

/// <summary>
/// Export columns for <see cref="CampaignPerformanceRow"/>.
/// </summary>
public static class CampaignPerformanceExportColumns
{
    /// <summary>
    /// List order is the export column order; CampaignId is not exported, so exported rows are told
    /// apart by name only.
    /// </summary>
    public static readonly IReadOnlyList<ExportColumn<CampaignPerformanceRow>> All =
        new List<ExportColumn<CampaignPerformanceRow>>
        {
            new("Campaign", r => r.CampaignName),
            new("Status", r => r.Status),
            new("Created At", r => r.CreatedAt),
            new("Total Recipients", r => r.TotalRecipients),
            new("Sent", r => r.SentCount),
            new("Failed", r => r.FailedCount),
            new("Suppressed", r => r.SuppressedCount),
            new("Opened", r => r.OpenedCount),
            new("Open Rate %", r => r.OpenRatePercent)
        };
}
