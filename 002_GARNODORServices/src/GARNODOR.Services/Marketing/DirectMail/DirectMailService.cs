/*
 * Prepares and tracks direct mail. PrepareRecipientsAsync sorts candidate businesses into mailable
 * and skipped groups. CreateCampaignAsync copies the mailable businesses' addresses into a draft
 * campaign, and the export and print paths mark recipients as they are handled. Recipients hold
 * their own copy of the address strings, so later edits to a business do not change a campaign.
 * After each export or print, the printed and exported counts are recounted from the recipients,
 * and the campaign becomes Completed once no recipient is Pending.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Data.Repositories;
using GARNODOR.Services.Export;

namespace GARNODOR.Services.Marketing.DirectMail;

public interface IDirectMailService
{
    /// <summary>
    /// When includeAlreadyMailed is false, businesses the repository reports as already mailed are
    /// held back.
    /// </summary>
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

/// <summary>
/// Direct mail runs: vets the selected businesses' postal addresses, freezes the mailable ones
/// into a campaign, and tracks which recipients were exported to a mailing list or printed.
/// </summary>
public class DirectMailService : IDirectMailService
{
    /// <summary>
    /// Column order of the exported mailing list; the last column is the whole address block built
    /// by AddressBlockFormatter.
    /// </summary>
    private static readonly IReadOnlyList<ExportColumn<DirectMailCampaignRecipient>> MailingListColumns = new[]
    {
        new ExportColumn<DirectMailCampaignRecipient>("Business Name", r => r.BusinessName),
        new ExportColumn<DirectMailCampaignRecipient>("Address", r => r.AddressLine),
        new ExportColumn<DirectMailCampaignRecipient>("City", r => r.City),
        new ExportColumn<DirectMailCampaignRecipient>("Province", r => r.Province),
        new ExportColumn<DirectMailCampaignRecipient>("Postal Code", r => r.PostalCode),
        new ExportColumn<DirectMailCampaignRecipient>("Country", r => r.Country),
        new ExportColumn<DirectMailCampaignRecipient>("Address Block", r => AddressBlockFormatter.Format(r)),
    };

    private readonly IDirectMailCampaignRepository repository;
    private readonly IDataExportService dataExportService;

    public DirectMailService(IDirectMailCampaignRepository repository, IDataExportService dataExportService)
    {
        this.repository = repository;
        this.dataExportService = dataExportService;
    }

    public async Task<DirectMailPrepareResult> PrepareRecipientsAsync(
        IEnumerable<Business> candidates,
        bool includeAlreadyMailed,
        CancellationToken cancellationToken = default)
    {
        // When already-mailed businesses are included, an empty set is used so no business is held
        // back.
        var mailedIds = includeAlreadyMailed ? new HashSet<int>() : await repository.GetMailedBusinessIdsAsync(cancellationToken);
        var seenAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new DirectMailPrepareResult();

        // Duplicate ids are dropped first, keeping the first. Each business then counts in the
        // first group that applies: no street or city, then no postal code, then a repeated
        // address, then already mailed, and otherwise mailable.
        foreach (var business in candidates.DistinctBy(b => b.Id))
        {
            var addressLine = AddressLine(business);
            if (addressLine.Length == 0 || string.IsNullOrWhiteSpace(business.City))
            {
                result.MissingAddressCount++;
            }
            else if (string.IsNullOrWhiteSpace(business.PostalCode))
            {
                result.MissingPostalCodeCount++;
            }
            else if (!seenAddresses.Add($"{addressLine}|{business.PostalCode.Replace(" ", "")}"))
            {
                // The key is the address line plus the postal code with spaces removed, compared
                // ignoring case, so "12 Main St" with K1A 0B1 matches "12 MAIN ST" with K1A0B1.
                // The address is claimed before the mailed check, so an already-mailed business
                // still makes a later business at the same address count as a duplicate.
                result.DuplicateAddressCount++;
            }
            else if (mailedIds.Contains(business.Id))
            {
                // Already-mailed businesses are counted and also kept in a list.
                result.AlreadyMailedThisRunCount++;
                result.AlreadyMailedBusinesses.Add(business);
            }
            else
            {
                result.Mailable.Add(business);
            }
        }

        return result;
    }

    public async Task<DirectMailCampaign> CreateCampaignAsync(
        string name,
        string? labelSheetLayout,
        DirectMailPrepareResult prepared,
        string? createdBy,
        CancellationToken cancellationToken = default)
    {
        // Each recipient starts Pending. Address fields are trimmed, and BusinessName is copied
        // untrimmed.
        var recipients = prepared.Mailable
            .Select(business => new DirectMailCampaignRecipient
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                AddressLine = AddressLine(business),
                City = business.City.Trim(),
                Province = business.Province.Trim(),
                PostalCode = business.PostalCode.Trim(),
                Country = business.Country.Trim(),
                Status = DirectMailRecipientStatus.Pending
            })
            .ToList();

        // SkippedCount is TotalCandidates minus the mailable count.
        var campaign = new DirectMailCampaign
        {
            Name = name.Trim(),
            Status = DirectMailCampaignStatus.Draft,
            LabelSheetLayout = labelSheetLayout ?? "",
            SkippedCount = prepared.TotalCandidates - prepared.Mailable.Count,
            CreatedBy = createdBy ?? ""
        };

        return await repository.CreateAsync(campaign, recipients, cancellationToken);
    }

    /// <summary>
    /// The name is trimmed before the lookup, as it is when a campaign is created.
    /// </summary>
    public Task<bool> CampaignNameExistsAsync(string name, CancellationToken cancellationToken = default) =>
        repository.CampaignNameExistsAsync(name.Trim(), cancellationToken);

    /// <summary>
    /// Marks the campaign Exporting, setting StartedAt only if it is unset, and writes the file. It
    /// then stamps every exported recipient with one shared time and updates them one at a time,
    /// reporting progress after each.
    /// </summary>
    public async Task GenerateExportAsync(
        int campaignId,
        string filePath,
        ExportFormat format,
        bool includeAlreadyCompleted,
        IProgress<DirectMailProgress>? progress,
        string? createdBy,
        CancellationToken cancellationToken = default)
    {
        // A deleted campaign throws before anything is written.
        var campaign = await repository.GetByIdAsync(campaignId, cancellationToken)
            ?? throw new InvalidOperationException("The campaign no longer exists.");
        var recipients = await repository.GetPendingRecipientsAsync(campaignId, includeAlreadyCompleted, cancellationToken);

        campaign.Status = DirectMailCampaignStatus.Exporting;
        campaign.StartedAt ??= DateTime.UtcNow;
        // The Exporting status is saved before the file is written, so a failed export leaves the
        // campaign marked Exporting.
        await repository.UpdateCampaignAsync(campaign, cancellationToken);

        if (format == ExportFormat.Excel)
            await dataExportService.ExportToExcelAsync(recipients, MailingListColumns, filePath, "Mailing List", cancellationToken);
        else
            await dataExportService.ExportToCsvAsync(recipients, MailingListColumns, filePath, cancellationToken);

        var exportedAt = DateTime.UtcNow;
        for (int i = 0; i < recipients.Count; i++)
        {
            var recipient = recipients[i];
            // Only Pending recipients change status; printed or exported ones keep their status
            // but still get the new export time.
            if (recipient.Status == DirectMailRecipientStatus.Pending)
            {
                recipient.Status = DirectMailRecipientStatus.Exported;
            }

            recipient.ExportedAtUtc = exportedAt;
            await repository.UpdateRecipientAsync(recipient, cancellationToken);
            // SuccessCount always equals Processed here, because a failed update throws out of the
            // loop.
            progress?.Report(new DirectMailProgress
            {
                TotalRecipients = recipients.Count,
                Processed = i + 1,
                SuccessCount = i + 1,
                CurrentRecipient = recipient.BusinessName
            });
        }

        await UpdateCampaignProgressAsync(campaign, cancellationToken);
    }

    public Task<List<DirectMailCampaignRecipient>> GetRecipientsForPrintAsync(
        int campaignId,
        bool includeAlreadyCompleted,
        CancellationToken cancellationToken = default) =>
        repository.GetPendingRecipientsAsync(campaignId, includeAlreadyCompleted, cancellationToken);

    /// <summary>
    /// Only recipients of this campaign whose ids are in the list are marked Printed. Unknown ids
    /// are ignored, and a recipient printed again gets the new time.
    /// </summary>
    public async Task RecordPrintResultAsync(
        int campaignId,
        IReadOnlyList<int> recipientIds,
        string? labelSheetLayout,
        string? createdBy,
        CancellationToken cancellationToken = default)
    {
        var campaign = await repository.GetByIdAsync(campaignId, cancellationToken)
            ?? throw new InvalidOperationException("The campaign no longer exists.");
        var printedIds = recipientIds.ToHashSet();
        var printedAt = DateTime.UtcNow;

        foreach (var recipient in (await repository.GetRecipientsAsync(campaignId, cancellationToken)).Where(r => printedIds.Contains(r.Id)))
        {
            recipient.Status = DirectMailRecipientStatus.Printed;
            recipient.PrintedAtUtc = printedAt;
            await repository.UpdateRecipientAsync(recipient, cancellationToken);
        }

        // A blank layout keeps the campaign's stored one.
        if (!string.IsNullOrWhiteSpace(labelSheetLayout))
        {
            campaign.LabelSheetLayout = labelSheetLayout;
        }

        // Keeps any start time an earlier export already set.
        campaign.StartedAt ??= printedAt;
        await UpdateCampaignProgressAsync(campaign, cancellationToken);
    }

    public Task<List<DirectMailCampaign>> GetCampaignHistoryAsync(CancellationToken cancellationToken = default) =>
        repository.GetAllAsync(cancellationToken);

    public Task<DirectMailCampaign?> GetCampaignByIdAsync(int campaignId, CancellationToken cancellationToken = default) =>
        repository.GetByIdAsync(campaignId, cancellationToken);

    public Task<List<DirectMailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default) =>
        repository.GetRecipientsAsync(campaignId, cancellationToken);

    /// <summary>
    /// A null search becomes empty before it is trimmed.
    /// </summary>
    public Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default) =>
        repository.GetCampaignIdsMatchingRecipientAsync((search ?? "").Trim(), cancellationToken);

    public Task DeleteCampaignAsync(int campaignId, CancellationToken cancellationToken = default) =>
        repository.DeleteCampaignAsync(campaignId, cancellationToken);

    /// <summary>Recounts printed and exported recipients; the campaign completes once none is pending.</summary>
    private async Task UpdateCampaignProgressAsync(DirectMailCampaign campaign, CancellationToken cancellationToken)
    {
        // Counts come from timestamps, not status, so a recipient exported and later printed
        // counts in both.
        var recipients = await repository.GetRecipientsAsync(campaign.Id, cancellationToken);
        campaign.PrintedCount = recipients.Count(r => r.PrintedAtUtc.HasValue);
        campaign.ExportedCount = recipients.Count(r => r.ExportedAtUtc.HasValue);
        // All returns true on an empty list, so a campaign with no recipients completes on its
        // first export or print. CompletedAt keeps its first value.
        if (recipients.All(r => r.Status != DirectMailRecipientStatus.Pending))
        {
            campaign.Status = DirectMailCampaignStatus.Completed;
            campaign.CompletedAt ??= DateTime.UtcNow;
        }

        await repository.UpdateCampaignAsync(campaign, cancellationToken);
    }

    /// <summary>
    /// Address takes priority; Street is used only when Address is blank, and a null Street gives
    /// empty.
    /// </summary>
    private static string AddressLine(Business business) =>
        (string.IsNullOrWhiteSpace(business.Address) ? business.Street ?? "" : business.Address).Trim();
}
