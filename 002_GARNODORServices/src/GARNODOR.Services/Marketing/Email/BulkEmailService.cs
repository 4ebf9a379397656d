/*
 * Sorts candidate businesses into sendable and skipped groups, saves them as a campaign with one
 * row per recipient, and later sends to the pending rows one at a time. PrepareRecipientsAsync
 * builds a BulkEmailPrepareResult. CreateCampaignAsync or ScheduleCampaignAsync turns that result
 * into a campaign plus recipient records, and each record gets its own tracking token.
 * SendCampaignAsync reads the pending rows back and checks suppression, template history and the
 * stored status rule again. It then fills in merge fields, adds an open pixel and unsubscribe link
 * when tracking is active, and saves each outcome. GetDueScheduledCampaignsAsync finds scheduled
 * campaigns, and the remaining methods pass reads straight to the repositories.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Settings;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Marketing.Email;

public class BulkEmailService : IBulkEmailService
{
    private readonly IEmailCampaignRepository campaignRepository;
    private readonly IEmailSuppressionRepository suppressionRepository;
    private readonly IBusinessRepository businessRepository;
    private readonly IEmailDeliveryService deliveryService;
    private readonly Settings.ISmtpSettingsService smtpSettingsService;
    private readonly Settings.ITrackingSettingsService trackingSettingsService;
    private readonly Crm.IBusinessCrmService crmService;
    private readonly IEmailOpenEventRepository openEventRepository;
    private readonly Licensing.ILicenseService licenseService;

    public BulkEmailService(
        IEmailCampaignRepository campaignRepository,
        IEmailSuppressionRepository suppressionRepository,
        IBusinessRepository businessRepository,
        IEmailDeliveryService deliveryService,
        Settings.ISmtpSettingsService smtpSettingsService,
        Settings.ITrackingSettingsService trackingSettingsService,
        Crm.IBusinessCrmService crmService,
        IEmailOpenEventRepository openEventRepository,
        Licensing.ILicenseService licenseService)
    {
        this.campaignRepository = campaignRepository;
        this.suppressionRepository = suppressionRepository;
        this.businessRepository = businessRepository;
        this.deliveryService = deliveryService;
        this.smtpSettingsService = smtpSettingsService;
        this.trackingSettingsService = trackingSettingsService;
        this.crmService = crmService;
        this.openEventRepository = openEventRepository;
        this.licenseService = licenseService;
    }

    public async Task<BulkEmailPrepareResult> PrepareRecipientsAsync(
        IEnumerable<Business> candidates,
        int? excludeAlreadySentTemplateId = null,
        CancellationToken cancellationToken = default)
    {
        var result = new BulkEmailPrepareResult { ExcludedTemplateId = excludeAlreadySentTemplateId };

        var suppressedEmails = await suppressionRepository.GetAllEmailsAsync(cancellationToken);

        // Without a template id this set is empty, so the last check never excludes anyone.
        HashSet<string> alreadySentThisTemplate = excludeAlreadySentTemplateId.HasValue
            ? await campaignRepository.GetEmailsSentForTemplateAsync(excludeAlreadySentTemplateId.Value, cancellationToken)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var seenEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var business in candidates)
        {
            var email = (business.Email ?? "").Trim();

            if (string.IsNullOrEmpty(email))
            {
                result.MissingEmailCount++;
                continue;
            }

            if (!EmailAddressValidator.IsPlausible(email))
            {
                result.InvalidEmailCount++;
                continue;
            }

            if (!seenEmails.Add(email))
            {
                result.DuplicateCount++;
                continue;
            }

            if (suppressedEmails.Contains(email))
            {
                result.SuppressedCount++;
                result.SuppressedBusinesses.Add(business);
                continue;
            }

            if (alreadySentThisTemplate.Contains(email))
            {
                result.AlreadySentTemplateCount++;
                result.AlreadySentTemplateBusinesses.Add(business);
                continue;
            }

            result.Sendable.Add(business);
        }

        return result;
    }

    /// <summary>
    /// Requires a non-blank name and subject and at least one sendable recipient, then saves a
    /// Draft campaign and all of its recipient rows in one repository call. Sendable businesses
    /// become Pending rows. Suppressed and already-sent businesses are stored under those statuses
    /// so the campaign keeps a record of who was skipped. Missing, invalid and duplicate candidates
    /// leave no rows, and SkippedCount covers only the two stored skip groups.
    /// </summary>
    public async Task<EmailCampaign> CreateCampaignAsync(
        string name,
        string subject,
        string bodyHtml,
        int? templateId,
        BulkEmailPrepareResult prepared,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Campaign name is required.", nameof(name));
        if (string.IsNullOrWhiteSpace(subject))
            throw new ArgumentException("Email subject is required.", nameof(subject));
        if (prepared.Sendable.Count == 0)
            throw new InvalidOperationException("There are no valid recipients to send to.");

        // SkipAlreadySentTemplate is true only when the prepare step excluded by the same template
        // this campaign uses, and SendCampaignAsync relies on it to repeat that check at send
        // time. Example: prepared with template 7 and created with template 7 gives true; prepared
        // with no exclusion gives false.
        var campaign = new EmailCampaign
        {
            Name = name.Trim(),
            Subject = subject.Trim(),
            BodyHtml = bodyHtml ?? "",
            TemplateId = templateId,
            Status = "Draft",
            SkippedCount = prepared.SuppressedBusinesses.Count + prepared.AlreadySentTemplateBusinesses.Count,
            SkipAlreadySentTemplate = templateId.HasValue && prepared.ExcludedTemplateId == templateId
        };

        // The prepare result's status rule is stored so SendCampaignAsync can test each business's
        // current status again just before sending.
        campaign.SetStatusRule(prepared.StatusRule);

        var recipients = new List<EmailCampaignRecipient>();

        foreach (var business in prepared.Sendable)
        {
            // Each row gets its own GUID token in 32-hex-digit "N" form, used later in the pixel
            // and unsubscribe URLs. Email is trimmed without a null check because prepare only
            // adds businesses with a non-empty email to Sendable.
            recipients.Add(new EmailCampaignRecipient
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                Email = business.Email.Trim(),
                Status = "Pending",
                TrackingToken = Guid.NewGuid().ToString("N")
            });
        }

        foreach (var business in prepared.SuppressedBusinesses)
        {
            recipients.Add(new EmailCampaignRecipient
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                Email = business.Email?.Trim() ?? "",
                Status = "Suppressed",
                TrackingToken = Guid.NewGuid().ToString("N")
            });
        }

        foreach (var business in prepared.AlreadySentTemplateBusinesses)
        {
            recipients.Add(new EmailCampaignRecipient
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                Email = business.Email?.Trim() ?? "",
                Status = "AlreadySentTemplate",
                TrackingToken = Guid.NewGuid().ToString("N")
            });
        }

        return await campaignRepository.CreateAsync(campaign, recipients, cancellationToken);
    }

    /// <summary>
    /// Performs the same checks and builds the same recipient rows as CreateCampaignAsync, but also
    /// requires a send time later than now. The campaign is stored as Scheduled with that time.
    /// ScheduledBy falls back to "System" when blank. Nothing is sent here;
    /// GetDueScheduledCampaignsAsync returns the campaign once the time has passed.
    /// </summary>
    public async Task<EmailCampaign> ScheduleCampaignAsync(
        string name,
        string subject,
        string bodyHtml,
        int? templateId,
        BulkEmailPrepareResult prepared,
        DateTime scheduledSendAtUtc,
        string scheduledBy = "System",
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Campaign name is required.", nameof(name));
        if (string.IsNullOrWhiteSpace(subject))
            throw new ArgumentException("Email subject is required.", nameof(subject));
        if (prepared.Sendable.Count == 0)
            throw new InvalidOperationException("There are no valid recipients to send to.");
        // DateTime comparison ignores Kind, so the value is treated as UTC whatever it was built
        // from.
        if (scheduledSendAtUtc <= DateTime.UtcNow)
            throw new ArgumentException("The scheduled time must be in the future.", nameof(scheduledSendAtUtc));

        var campaign = new EmailCampaign
        {
            Name = name.Trim(),
            Subject = subject.Trim(),
            BodyHtml = bodyHtml ?? "",
            TemplateId = templateId,
            Status = "Scheduled",
            ScheduledSendAtUtc = scheduledSendAtUtc,
            ScheduledBy = string.IsNullOrWhiteSpace(scheduledBy) ? "System" : scheduledBy.Trim(),
            SkippedCount = prepared.SuppressedBusinesses.Count + prepared.AlreadySentTemplateBusinesses.Count,
            SkipAlreadySentTemplate = templateId.HasValue && prepared.ExcludedTemplateId == templateId
        };

        campaign.SetStatusRule(prepared.StatusRule);

        var recipients = new List<EmailCampaignRecipient>();

        foreach (var business in prepared.Sendable)
        {
            recipients.Add(new EmailCampaignRecipient
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                Email = business.Email.Trim(),
                Status = "Pending",
                TrackingToken = Guid.NewGuid().ToString("N")
            });
        }

        foreach (var business in prepared.SuppressedBusinesses)
        {
            recipients.Add(new EmailCampaignRecipient
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                Email = business.Email?.Trim() ?? "",
                Status = "Suppressed",
                TrackingToken = Guid.NewGuid().ToString("N")
            });
        }

        foreach (var business in prepared.AlreadySentTemplateBusinesses)
        {
            recipients.Add(new EmailCampaignRecipient
            {
                BusinessId = business.Id,
                BusinessName = business.BusinessName,
                Email = business.Email?.Trim() ?? "",
                Status = "AlreadySentTemplate",
                TrackingToken = Guid.NewGuid().ToString("N")
            });
        }

        return await campaignRepository.CreateAsync(campaign, recipients, cancellationToken);
    }

    /// <summary>
    /// Loads every campaign and filters in memory. A campaign is due when its Status is Scheduled
    /// and its send time is at or before now. Once SendCampaignAsync moves a campaign to Sending,
    /// it is no longer returned here.
    /// </summary>
    public async Task<List<EmailCampaign>> GetDueScheduledCampaignsAsync(CancellationToken cancellationToken = default)
    {
        var allCampaigns = await campaignRepository.GetAllAsync(cancellationToken);

        var nowUtc = DateTime.UtcNow;

        return allCampaigns
            .Where(c => c.Status == "Scheduled"
                        && c.ScheduledSendAtUtc.HasValue
                        && c.ScheduledSendAtUtc.Value <= nowUtc)
            .ToList();
    }

    /// <summary>
    /// Returns false for an unknown id or for any status other than Draft or Scheduled, so a
    /// campaign that is sending or finished is left as it is. Clearing the send time also keeps the
    /// campaign out of the due list.
    /// </summary>
    public async Task<bool> CancelScheduledCampaignAsync(int campaignId, CancellationToken cancellationToken = default)
    {
        var campaign = await campaignRepository.GetByIdAsync(campaignId, cancellationToken);

        if (campaign == null)
            return false;

        if (campaign.Status != "Draft" && campaign.Status != "Scheduled")
            return false;

        campaign.Status = "Cancelled";
        campaign.ScheduledSendAtUtc = null;

        await campaignRepository.UpdateCampaignAsync(campaign, cancellationToken);
        return true;
    }

    /// <summary>
    /// Works only from Pending recipients, so calling it again after a cancel resumes where it
    /// stopped and leaves Sent and Failed rows alone. Each recipient is saved as soon as it is
    /// handled, and progress is reported after every one. The same progressState object is passed
    /// to every Report call.
    /// </summary>
    public async Task SendCampaignAsync(
        int campaignId,
        IProgress<BulkEmailSendProgress>? progress,
        string createdBy = "System",
        CancellationToken cancellationToken = default)
    {
        var campaign = await campaignRepository.GetByIdAsync(campaignId, cancellationToken)
            ?? throw new InvalidOperationException($"Campaign {campaignId} was not found.");

        var settings = await smtpSettingsService.LoadAsync(cancellationToken);
        var trackingSettings = await trackingSettingsService.LoadAsync(cancellationToken);

        // SMTP settings are required; tracking settings are optional and only switch extra content
        // on or off.
        if (!settings.IsConfigured)
            throw new InvalidOperationException(
                "SMTP is not configured yet. Set up your outgoing mail server under Settings before sending.");

        var activeLicenseKey = await licenseService.GetActiveLicenseKeyAsync(cancellationToken);
        // Tracking needs both configured tracking settings and a tenant id computed from the
        // active license key. With no key the tenant id is empty, so no pixel or unsubscribe link
        // is added.
        var tenantId = !string.IsNullOrWhiteSpace(activeLicenseKey)
            ? Core.Licensing.TrackingTenantId.Compute(activeLicenseKey)
            : "";
        var trackingActive = trackingSettings.IsConfigured && !string.IsNullOrEmpty(tenantId);

        var pending = await campaignRepository.GetPendingRecipientsAsync(campaignId, cancellationToken);

        // With nothing pending, the campaign is marked Completed at once and its counts are left
        // unchanged.
        if (pending.Count == 0)
        {
            campaign.Status = "Completed";
            campaign.CompletedAt = DateTime.UtcNow;
            await campaignRepository.UpdateCampaignAsync(campaign, cancellationToken);
            return;
        }

        campaign.Status = "Sending";
        // ??= keeps the first start time when a resumed send runs again.
        campaign.StartedAt ??= DateTime.UtcNow;
        await campaignRepository.UpdateCampaignAsync(campaign, cancellationToken);

        var allRecipients = await campaignRepository.GetRecipientsAsync(campaignId, cancellationToken);

        // Results from earlier runs are folded in so progress carries on from where it stopped.
        // Example: 40 Sent, 2 Failed and 58 Pending give a total of 100, and Processed starts at
        // 42. Rows skipped at build time are not part of this total.
        int alreadySent = allRecipients.Count(x => x.Status == "Sent");
        int alreadyFailed = allRecipients.Count(x => x.Status == "Failed");
        int grandTotal = pending.Count + alreadySent + alreadyFailed;

        var progressState = new BulkEmailSendProgress
        {
            TotalRecipients = grandTotal,
            Processed = alreadySent + alreadyFailed,
            SentCount = alreadySent,
            FailedCount = alreadyFailed
        };

        // Attachments are loaded once and reused for every message in the run.
        var attachments = EmailCampaignFileStore.LoadAttachments(campaign.Id);

        bool cancelled = false;
        int newlySuppressedCount = 0;
        int newlyAlreadySentCount = 0;
        int newlyExcludedByRuleCount = 0;
        var statusRule = campaign.GetStatusRule();

        // The template history is loaded only for campaigns built with the same-template
        // exclusion; null turns that check off below.
        HashSet<string>? alreadySentThisTemplate = campaign.SkipAlreadySentTemplate && campaign.TemplateId.HasValue
            ? await campaignRepository.GetEmailsSentForTemplateAsync(campaign.TemplateId.Value, cancellationToken)
            : null;

        foreach (var recipient in pending)
        {
            // Cancellation is checked only between recipients, and the rows not yet reached stay
            // Pending for a later run.
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            // Suppression is checked again for each recipient, so addresses added to the list
            // after the build are still caught. This branch and the next two add to SkippedCount,
            // not to Sent or Failed.
            if (await suppressionRepository.IsSuppressedAsync(recipient.Email, cancellationToken))
            {
                recipient.Status = "Suppressed";
                recipient.ErrorMessage = "Added to the suppression list after this campaign was built.";
                await campaignRepository.UpdateRecipientAsync(recipient, cancellationToken);
                newlySuppressedCount++;
                progressState.SkippedCount++;
                progressState.Processed++;
                progressState.CurrentRecipient = recipient.BusinessName;
                progress?.Report(progressState);
                continue;
            }

            // Catches addresses that received this template through another campaign after this
            // one was built.
            if (alreadySentThisTemplate != null && alreadySentThisTemplate.Contains(recipient.Email.Trim()))
            {
                recipient.Status = "AlreadySentTemplate";
                recipient.ErrorMessage = "Already received this template from another campaign before this one sent.";
                await campaignRepository.UpdateRecipientAsync(recipient, cancellationToken);
                newlyAlreadySentCount++;
                progressState.SkippedCount++;
                progressState.Processed++;
                progressState.CurrentRecipient = recipient.BusinessName;
                progress?.Report(progressState);
                continue;
            }

            // When the business is not found, the status rule is not applied and the subject and
            // body go out without merge fields filled in.
            var business = await businessRepository.GetByIdAsync(recipient.BusinessId);

            if (statusRule != null && business != null && !statusRule.Allows(business.Status, business.CrmStatus))
            {
                recipient.Status = "ExcludedByStatusRule";
                recipient.ErrorMessage =
                    $"Status is now {Describe(business.Status)} and CRM Status {Describe(business.CrmStatus)}, " +
                    $"which the campaign's rule (\"{statusRule.Describe()}\") doesn't send to.";
                await campaignRepository.UpdateRecipientAsync(recipient, cancellationToken);
                newlyExcludedByRuleCount++;
                progressState.SkippedCount++;
                progressState.Processed++;
                progressState.CurrentRecipient = recipient.BusinessName;
                progress?.Report(progressState);
                continue;
            }

            var renderedSubject = business != null
                ? MergeFields.Render(campaign.Subject, business, settings.FirstNameFallback)
                : campaign.Subject;

            var renderedBody = business != null
                ? MergeFields.Render(campaign.BodyHtml, business, settings.FirstNameFallback)
                : campaign.BodyHtml;

            // The pixel tag is added after the end of the rendered body, and its URL has the form
            // base/t/tenant/token.gif.
            if (trackingActive && !string.IsNullOrEmpty(recipient.TrackingToken))
            {
                var pixelUrl = $"{trackingSettings.EffectiveBaseUrl}/t/{tenantId}/{recipient.TrackingToken}.gif";
                var pixelTag = $"<img src=\"{pixelUrl}\" width=\"1\" height=\"1\" style=\"display:none;border:0;\" alt=\"\"/>";

                renderedBody = renderedBody + pixelTag;
            }

            IReadOnlyDictionary<string, string>? unsubscribeHeaders = null;

            // An unsubscribe link is added only when the body contains the marker. In that case
            // the matching headers are built and the message goes through SendWithHeadersAsync;
            // otherwise plain SendAsync is used.
            if (trackingActive
                && !string.IsNullOrEmpty(recipient.TrackingToken)
                && UnsubscribeLink.HasMarker(renderedBody))
            {
                var unsubscribeUrl = UnsubscribeLink.BuildUrl(
                    trackingSettings.EffectiveBaseUrl, tenantId, recipient.TrackingToken);

                renderedBody = UnsubscribeLink.Apply(renderedBody, unsubscribeUrl);

                unsubscribeHeaders = UnsubscribeLink.Headers(unsubscribeUrl, settings.FromEmail);
            }

            try
            {
                if (unsubscribeHeaders != null)
                {
                    await deliveryService.SendWithHeadersAsync(
                        settings,
                        recipient.Email,
                        recipient.BusinessName,
                        renderedSubject,
                        renderedBody,
                        unsubscribeHeaders,
                        cancellationToken,
                        attachments);
                }
                else
                {
                    await deliveryService.SendAsync(
                        settings,
                        recipient.Email,
                        recipient.BusinessName,
                        renderedSubject,
                        renderedBody,
                        cancellationToken,
                        attachments);
                }

                recipient.Status = "Sent";
                // Adding the address means a later pending row with the same address in this run
                // is skipped as AlreadySentTemplate.
                alreadySentThisTemplate?.Add(recipient.Email.Trim());
                recipient.SentAtUtc = DateTime.UtcNow;
                recipient.ErrorMessage = "";
                progressState.SentCount++;

                // Any failure while logging the CRM activity is ignored, so the recipient still
                // counts as Sent. Campaign names starting with "Individual email:" get a short
                // description instead of the bulk-campaign text.
                try
                {
                    var isIndividualCampaign = campaign.Name
                        .StartsWith("Individual email:", StringComparison.OrdinalIgnoreCase);

                    await crmService.CreateActivityAsync(new BusinessActivity
                    {
                        BusinessId = recipient.BusinessId,
                        Type = "Email",
                        Subject = renderedSubject,
                        Description = isIndividualCampaign
                            ? "Individual email."
                            : $"Sent as part of bulk campaign \"{campaign.Name}\".",
                        Status = "Completed",
                        ActivityAt = DateTime.UtcNow,
                        CreatedBy = createdBy,
                        RelatedEmailCampaignId = campaign.Id
                    }, cancellationToken);
                }
                catch
                {
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                recipient.Status = "Failed";
                // The error text is cut to 950 characters; for example, a 1,200-character message
                // keeps its first 950.
                recipient.ErrorMessage = ex.Message.Length > 950 ? ex.Message[..950] : ex.Message;
                progressState.FailedCount++;
            }

            await campaignRepository.UpdateRecipientAsync(recipient, cancellationToken);

            progressState.Processed++;
            progressState.CurrentRecipient = recipient.BusinessName;
            progress?.Report(progressState);

            // If the token is cancelled during the pause, the run is marked cancelled and the loop
            // stops after the current recipient has been saved.
            if (settings.ThrottleMillisecondsBetweenSends > 0)
            {
                try
                {
                    await Task.Delay(settings.ThrottleMillisecondsBetweenSends, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }
            }
        }

        // SentCount and FailedCount are totals across all runs because progressState started from
        // the earlier counts. SkippedCount adds this run's skips to the number stored when the
        // campaign was built.
        campaign.SentCount = progressState.SentCount;
        campaign.FailedCount = progressState.FailedCount;
        campaign.SkippedCount += newlySuppressedCount + newlyAlreadySentCount + newlyExcludedByRuleCount;
        campaign.Status = cancelled ? "Cancelled" : "Completed";
        campaign.CompletedAt = cancelled ? null : DateTime.UtcNow;

        // Once cancelled, the token is already triggered, so CancellationToken.None is used to
        // make sure the final Cancelled status and counts are still saved.
        await campaignRepository.UpdateCampaignAsync(campaign, cancelled ? CancellationToken.None : cancellationToken);
    }

    /// <summary>
    /// Turns null or blank values into "(blank)" so the status-rule error message stays readable.
    /// </summary>
    private static string Describe(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "(blank)" : value.Trim();
    }

    public Task<List<EmailCampaign>> GetCampaignHistoryAsync(CancellationToken cancellationToken = default)
    {
        return campaignRepository.GetAllAsync(cancellationToken);
    }

    public Task<EmailCampaign?> GetCampaignByIdAsync(int campaignId, CancellationToken cancellationToken = default)
    {
        return campaignRepository.GetByIdAsync(campaignId, cancellationToken);
    }

    public Task<List<EmailCampaignRecipient>> GetRecipientsAsync(int campaignId, CancellationToken cancellationToken = default)
    {
        return campaignRepository.GetRecipientsAsync(campaignId, cancellationToken);
    }

    public Task<List<EmailOpenEvent>> GetOpenEventsAsync(int campaignId, CancellationToken cancellationToken = default)
    {
        return openEventRepository.GetForCampaignAsync(campaignId, cancellationToken);
    }

    /// <summary>
    /// The repository does the recipient search and returns the ids of campaigns with a matching
    /// recipient.
    /// </summary>
    public Task<HashSet<int>> GetCampaignIdsMatchingRecipientAsync(string search, CancellationToken cancellationToken = default)
    {
        return campaignRepository.GetCampaignIdsMatchingRecipientAsync(search, cancellationToken);
    }
}
