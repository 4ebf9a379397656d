using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Marketing.DirectMail;

public interface IDirectMailService
{
    Task<DirectMailPrepareResult> PrepareRecipientsAsync(
        IEnumerable<Business> candidates,
        bool includeAlreadyMailed,
        CancellationToken cancellationToken = default);

    Task<DirectMailCampaign> CreateCampaignAsync(
        string name,
        string? labelSheetLayout,
        DirectMailPrepareResult prepared,
        string? createdBy,
        CancellationToken cancellationToken = default);

    Task<bool> CampaignNameExistsAsync(string name, CancellationToken cancellationToken = default);

    Task GenerateExportAsync(
        int campaignId,
        string filePath,
        ExportFormat format,
        bool includeAlreadyCompleted,
        IProgress<DirectMailProgress>? progress,
        string? createdBy,
        CancellationToken cancellationToken = default);

    Task<List<DirectMailCampaignRecipient>> GetRecipientsForPrintAsync(
        int campaignId,
        bool includeAlreadyCompleted,
        CancellationToken cancellationToken = default);

    Task RecordPrintResultAsync(
        int campaignId,
        IReadOnlyList<int> recipientIds,
        string? labelSheetLayout,
        string? createdBy,
        CancellationToken cancellationToken = default);

    Task<List<DirectMailCampaign>> GetCampaignHistoryAsync(CancellationToken cancellationToken = default);
    Task<DirectMailCampaign?> GetCampaignByIdAsync(int campaignId, CancellationToken cancellationToken = default);
    Task<List<DirectMailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default);
    Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default);
    Task DeleteCampaignAsync(int campaignId, CancellationToken cancellationToken = default);
}
