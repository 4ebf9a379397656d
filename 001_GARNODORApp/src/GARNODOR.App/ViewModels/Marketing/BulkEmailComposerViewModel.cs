/*
 * Backs a bulk email screen where the user composes a campaign, gathers recipients, checks who can
 * be mailed, and then sends now or on a schedule. The same screen also shows campaign history and
 * a suppression list. Recipients come from Smart Lists or from SeedManualRecipients. They pass
 * through the optional Status / CRM Status rule and are then prepared by the bulk email service,
 * which returns the sendable set and a count for each reason a recipient was dropped. Most service
 * calls run inside ExecuteBusyAsync from the base class. History and suppressions are reloaded in
 * full and then filtered in memory into the collections the pagers show.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.App.Helpers;
using GARNODOR.App.Services;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Marketing;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Marketing;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Settings;

namespace GARNODOR.App.ViewModels.Marketing;

/// <summary>
/// Holds the composer, history and suppression state for one screen. All three areas share the same
/// services and the base class's busy flag, so while any operation runs, RefreshHistoryIfVisible
/// and RefreshAfterOpensSynced skip their work.
/// </summary>
public class BulkEmailComposerViewModel : AsyncOperationViewModel
{
    private readonly IBulkEmailService bulkEmailService;
    private readonly ISmartListService smartListService;
    private readonly IEmailTemplateService templateService;
    private readonly IEmailSuppressionService suppressionService;
    private readonly ISmtpSettingsService smtpSettingsService;
    private readonly ITrackingSyncService trackingSyncService;
    private readonly IApplicationDialogService dialogs;
    private readonly ICurrentUserService currentUserService;

    private SmartList? selectedSmartList;
    private EmailTemplate? selectedTemplate;
    private EmailCampaign? selectedHistoryCampaign;
    private string campaignName = "";
    private string subject = "";
    /// <summary>
    /// Starting body with a BusinessName merge token. NewCampaign resets the body to this same
    /// markup, so the two strings must be changed together.
    /// </summary>
    private string bodyHtml = "<p>Hello {{BusinessName}},</p><p></p><p></p>";
    private string templateName = "";
    private string statusMessage = "Choose recipients, then preview before sending.";
    private string previewSummary = "";
    /// <summary>
    /// Result of the last Check Recipients run. Every input that changes who gets mailed sets it
    /// back to null and clears PreviewSummary with it: recipients, template choice, the skip toggle
    /// and each part of the Status / CRM rule.
    /// </summary>
    private BulkEmailPrepareResult? lastPrepareResult;
    private Business? previewRecipient;
    private bool isSending;
    private bool isScheduled;
    private DateTime? scheduledDate;
    /// <summary>
    /// Together with scheduledMinute at 0 and scheduledAmPm at AM, the schedule inputs start at
    /// 9:00 AM.
    /// </summary>
    private int scheduledHour = 9;
    private int scheduledMinute;
    private string scheduledAmPm = "AM";
    private double sendProgressPercent;
    private string sendProgressText = "";
    private bool includeComplianceFooter = true;
    private bool skipIfAlreadySentTemplate = true;
    private bool applyStatusCrmFilterRule;
    private string statusCrmFilterAction = "Do not Send";
    private string statusCrmFilterStatus = "Active";
    private string statusCrmFilterCrmStatus = "Customer";
    private string newSuppressionEmail = "";
    private string newSuppressionReason = "";
    private bool isBulkSuppressionOpen;
    private string bulkSuppressionText = "";
    private string bulkSuppressionReason = "Bounced";
    /// <summary>
    /// Non-null only while an immediate send runs in SendAsync. CancelSend reads it, so at any
    /// other time cancelling does nothing.
    /// </summary>
    private CancellationTokenSource? sendCancellation;
    /// <summary>
    /// Null until LoadAsync finishes. Before that, previews render with no first-name fallback and
    /// ComplianceFooter.Append receives null settings.
    /// </summary>
    private SmtpSettings? cachedSmtpSettings;
    private DateTime? historyDateFrom;
    private DateTime? historyDateTo;
    /// <summary>
    /// Each pager is created on first read of its property and keeps wrapping the same get-only
    /// collection instance for the life of the view model.
    /// </summary>
    private PagedCollection<Business>? recipientsPage;
    private PagedCollection<EmailCampaign>? historyPage;
    private PagedCollection<CampaignRecipientRow>? campaignRecipientsPage;
    private PagedCollection<EmailSuppression>? suppressionsPage;
    private int selectedTabIndex;

    public BulkEmailComposerViewModel(
        IBulkEmailService bulkEmailService,
        ISmartListService smartListService,
        IEmailTemplateService templateService,
        IEmailSuppressionService suppressionService,
        ISmtpSettingsService smtpSettingsService,
        ITrackingSyncService trackingSyncService,
        IApplicationDialogService dialogs,
        ICurrentUserService currentUserService)
        : base(dialogs)
    {
        this.bulkEmailService = bulkEmailService;
        this.smartListService = smartListService;
        this.templateService = templateService;
        this.suppressionService = suppressionService;
        this.smtpSettingsService = smtpSettingsService;
        this.trackingSyncService = trackingSyncService;
        this.dialogs = dialogs;
        this.currentUserService = currentUserService;

        LoadCommand = new AsyncRelayCommand(async _ => await LoadAsync());
        RunSmartListCommand = new AsyncRelayCommand(async _ => await RunSmartListAsync());
        // Command parameters are cast with 'as', so a missing or wrongly typed parameter arrives
        // as null and the target method returns without doing anything.
        RemoveRecipientCommand = new RelayCommand(param => RemoveRecipient(param as Business));
        ClearRecipientsCommand = new RelayCommand(_ => ClearRecipients());
        PreviewCommand = new AsyncRelayCommand(async _ => await PreviewAsync());
        SendCommand = new AsyncRelayCommand(async _ => await SendAsync());
        // CancelSend can run only while IsSending is true. The IsSending setter raises
        // CanExecuteChanged so the button's enabled state follows it.
        CancelSendCommand = new RelayCommand(_ => CancelSend(), _ => IsSending);
        CancelScheduledCampaignCommand = new AsyncRelayCommand(async param => await CancelScheduledCampaignAsync(param as EmailCampaign));
        RescheduleCampaignCommand = new RelayCommand(param => RescheduleCampaign(param as EmailCampaign));
        SaveAsTemplateCommand = new AsyncRelayCommand(async _ => await SaveAsTemplateAsync());
        LoadTemplateCommand = new RelayCommand(param => LoadTemplate(param as EmailTemplate));
        DeleteTemplateCommand = new AsyncRelayCommand(async _ => await DeleteTemplateAsync());
        LoadHistoryCommand = new AsyncRelayCommand(async _ => await LoadHistoryAsync());
        LoadCampaignRecipientsCommand = new AsyncRelayCommand(async _ => await LoadCampaignRecipientsAsync());
        NewCampaignCommand = new RelayCommand(_ => NewCampaign());
        RemoveAttachmentCommand = new RelayCommand(param => RemoveAttachment(param as EmailAttachmentItem));
        ClearAttachmentsCommand = new RelayCommand(_ => ClearAttachments());
        LoadSuppressionsCommand = new AsyncRelayCommand(async _ => await LoadSuppressionsAsync());
        AddSuppressionCommand = new AsyncRelayCommand(async _ => await AddSuppressionAsync());
        // This command has no method of its own; it only flips the Bulk Add panel's open flag.
        ToggleBulkSuppressionCommand = new RelayCommand(_ => IsBulkSuppressionOpen = !IsBulkSuppressionOpen);
        AddManySuppressionsCommand = new AsyncRelayCommand(async _ => await AddManySuppressionsAsync());
        RemoveSuppressionCommand = new AsyncRelayCommand(async param => await RemoveSuppressionAsync(param as EmailSuppression));
        SyncOpensCommand = new AsyncRelayCommand(async _ => await SyncOpensAsync());

        // ShowLoadingOverlay is computed and has no setter to announce its own changes, so this
        // handler raises it whenever either of its two inputs changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsBusy) or nameof(IsSending))
            {
                OnPropertyChanged(nameof(ShowLoadingOverlay));
            }
        };
    }

    /// <summary>
    /// Busy work shows the overlay except during an immediate send. There IsSending is true and the
    /// overlay stays hidden, even though the send runs inside ExecuteBusyAsync.
    /// </summary>
    public bool ShowLoadingOverlay => IsBusy && !IsSending;

    public ObservableCollection<SmartList> SmartLists { get; } = new();
    public ObservableCollection<Business> Recipients { get; } = new();
    public ObservableCollection<EmailTemplate> Templates { get; } = new();
    public ObservableCollection<EmailCampaign> CampaignHistory { get; } = new();

    /// <summary>
    /// Holds the part of CampaignHistory that passes the search, type and date filters. HistoryPage
    /// pages this collection, not CampaignHistory.
    /// </summary>
    public ObservableCollection<EmailCampaign> FilteredCampaignHistory { get; } = new();

    private string historySearchText = "";
    /// <summary>
    /// Counter that lets a slow filter pass see that a newer one has started.
    /// </summary>
    private int historyFilterVersion;
    public string HistorySearchText
    {
        get => historySearchText;
        set
        {
            if (SetProperty(ref historySearchText, value))
            {
                // Each change starts a filter pass without awaiting it. The version check in
                // ApplyHistoryFilterAsync stops a slow earlier search from overwriting a newer
                // one.
                _ = ApplyHistoryFilterAsync();
            }
        }
    }

    private string historyTypeFilter = "All";
    public string HistoryTypeFilter
    {
        get => historyTypeFilter;
        set
        {
            if (SetProperty(ref historyTypeFilter, value))
            {
                _ = ApplyHistoryFilterAsync();
            }
        }
    }

    public IReadOnlyList<string> HistoryTypeFilterOptions { get; } = new[] { "All", "Individual", "Bulk" };

    public DateTime? HistoryDateFrom
    {
        get => historyDateFrom;
        set
        {
            if (SetProperty(ref historyDateFrom, value))
            {
                _ = ApplyHistoryFilterAsync();
            }
        }
    }

    public DateTime? HistoryDateTo
    {
        get => historyDateTo;
        set
        {
            if (SetProperty(ref historyDateTo, value))
            {
                _ = ApplyHistoryFilterAsync();
            }
        }
    }

    public ObservableCollection<CampaignRecipientRow> SelectedCampaignRecipients { get; } = new();
    public ObservableCollection<EmailSuppression> Suppressions { get; } = new();

    /// <summary>
    /// Holds the Suppressions entries that match SuppressionSearchText. It is rebuilt whenever the
    /// search text or the loaded list changes.
    /// </summary>
    public ObservableCollection<EmailSuppression> FilteredSuppressions { get; } = new();

    private string suppressionSearchText = "";
    public string SuppressionSearchText
    {
        get => suppressionSearchText;
        set
        {
            if (SetProperty(ref suppressionSearchText, value))
            {
                ApplySuppressionFilter();
            }
        }
    }

    /// <summary>
    /// With no search it counts everything with the right plural: 1 gives "1 suppressed address"
    /// and 40 gives "40 suppressed addresses". With a search it reads like "2 of 40 match".
    /// </summary>
    public string SuppressionCountText
        => string.IsNullOrWhiteSpace(SuppressionSearchText)
            ? $"{Suppressions.Count:N0} suppressed address{(Suppressions.Count == 1 ? "" : "es")}"
            : $"{FilteredSuppressions.Count:N0} of {Suppressions.Count:N0} match";

    /// <summary>
    /// Filters the Suppression List tab by email address or reason, case-insensitively.
    /// </summary>
    private void ApplySuppressionFilter()
    {
        // A null or whitespace-only search trims to empty and lets every entry through. A null
        // Reason is treated as empty, so only the email can match on that entry.
        string search = (SuppressionSearchText ?? "").Trim();

        FilteredSuppressions.Clear();
        foreach (EmailSuppression s in Suppressions)
        {
            if (search.Length == 0
                || s.Email.Contains(search, StringComparison.OrdinalIgnoreCase)
                || (s.Reason ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                FilteredSuppressions.Add(s);
            }
        }

        // The count text reads FilteredSuppressions, so it is raised after the rebuild has
        // finished.
        OnPropertyChanged(nameof(SuppressionCountText));
    }

    public IReadOnlyList<MergeFieldToken> MergeFieldTokens => MergeFields.Tokens;

    public ICommand LoadCommand { get; }
    public ICommand RunSmartListCommand { get; }
    public ICommand RemoveRecipientCommand { get; }
    public ICommand ClearRecipientsCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand CancelSendCommand { get; }
    public ICommand CancelScheduledCampaignCommand { get; }
    public ICommand RescheduleCampaignCommand { get; }
    public ICommand SaveAsTemplateCommand { get; }
    public ICommand LoadTemplateCommand { get; }
    public ICommand DeleteTemplateCommand { get; }
    public ICommand LoadHistoryCommand { get; }
    public ICommand LoadCampaignRecipientsCommand { get; }
    public ICommand NewCampaignCommand { get; }
    public ICommand RemoveAttachmentCommand { get; }
    public ICommand ClearAttachmentsCommand { get; }

    public ObservableCollection<EmailAttachmentItem> Attachments { get; } = new();

    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>
    /// Sums SizeBytes over all attachments and shows that total against the fixed figure passed to
    /// FormatSize. For example, two files of 1,000 and 2,000 bytes read "2 files, " followed by the
    /// formatted 3,000-byte total.
    /// </summary>
    public string AttachmentsSummary
    {
        get
        {
            if (Attachments.Count == 0)
            {
                return "No attachments.";
            }

            long size = Attachments.Sum(a => a.SizeBytes);
            string count = Attachments.Count == 1 ? "1 file" : $"{Attachments.Count} files";
            return $"{count}, {EmailCampaignFileStore.FormatSize(size)} of {EmailCampaignFileStore.FormatSize(15728640L)}. "
                 + "Every recipient receives these.";
        }
    }

    /// <summary>
    /// Adds each path in turn. A path already attached, compared without case, is skipped silently;
    /// every other path is checked by CheckAttachment.
    /// </summary>
    public async Task AddAttachmentsAsync(IEnumerable<string> paths)
    {
        List<string> rejected = new();

        foreach (string path in paths)
        {
            if (Attachments.Any(a => string.Equals(a.FullPath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            long size;
            // The sum and count are recomputed for every path, so files accepted earlier in the
            // same batch count toward the limits for later ones.
            string? failure = EmailCampaignFileStore.CheckAttachment(
                path,
                Attachments.Sum(a => a.SizeBytes),
                Attachments.Count,
                out size);

            if (failure != null)
            {
                rejected.Add(failure);
                continue;
            }

            Attachments.Add(new EmailAttachmentItem(path, size));
        }

        // Raised once after the whole batch, because HasAttachments and AttachmentsSummary are
        // computed and have no setters of their own.
        NotifyAttachmentsChanged();

        if (rejected.Count > 0)
        {
            // Rejected files are reported together in one warning, separated by blank lines. The
            // accepted files are already in the list by then.
            await dialogs.ShowWarningAsync("Attachments", string.Join("\n\n", rejected));
        }
    }

    private void RemoveAttachment(EmailAttachmentItem? item)
    {
        if (item == null)
        {
            return;
        }

        Attachments.Remove(item);
        NotifyAttachmentsChanged();
    }

    private void ClearAttachments()
    {
        Attachments.Clear();
        NotifyAttachmentsChanged();
    }

    /// <summary>
    /// Every change to Attachments must go through here. Both values are derived, so skipping this
    /// call leaves the view showing stale ones.
    /// </summary>
    private void NotifyAttachmentsChanged()
    {
        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(AttachmentsSummary));
    }

    /// <summary>
    /// Re-checks every attached file at the moment the campaign is confirmed, because a file
    /// can be deleted or moved in the few seconds between "Check Recipients" and "Send". Returns
    /// a warning to show instead of sending, or null when all is well.
    /// </summary>
    private string? CheckFilesBeforeSend()
    {
        // Only the first kind of problem is reported. Missing attachments come first, and local
        // pictures are checked only when every attachment still exists.
        List<string> missing = Attachments.Where(a => !File.Exists(a.FullPath)).Select(a => a.FileName).ToList();
        if (missing.Count > 0)
        {
            return "These attachments can no longer be found where they were:\n\n"
                 + string.Join("\n", missing)
                 + "\n\nRemove them from the list, or add them again, then send.";
        }

        int missingPictures = EmailCampaignFileStore.FindMissingLocalPictures(BodyHtml).Count;
        if (missingPictures > 0)
        {
            // Grammar follows the count: 1 gives "A picture in the body is" and 3 gives "3
            // pictures in the body are".
            return (missingPictures == 1 ? "A picture in the body is" : $"{missingPictures} pictures in the body are")
                 + " no longer on this computer, so recipients would see an empty box instead."
                 + "\n\nRemove the picture from the body, or add it again with Picture > Browse, then send.";
        }

        return null;
    }

    public ICommand LoadSuppressionsCommand { get; }
    public ICommand AddSuppressionCommand { get; }
    public ICommand ToggleBulkSuppressionCommand { get; }
    public ICommand AddManySuppressionsCommand { get; }
    public ICommand RemoveSuppressionCommand { get; }
    public ICommand SyncOpensCommand { get; }

    public SmartList? SelectedSmartList
    {
        get => selectedSmartList;
        set => SetProperty(ref selectedSmartList, value);
    }

    public EmailTemplate? SelectedTemplate
    {
        get => selectedTemplate;
        set
        {
            // Worked out before SetProperty, because afterwards selectedTemplate already holds the
            // new value. Two different instances with the same Id count as unchanged, so assigning
            // a refreshed copy of the current template keeps the user's edits.
            bool changed = !ReferenceEquals(selectedTemplate, value)
                && (selectedTemplate is null || value is null || selectedTemplate.Id != value.Id);

            if (!SetProperty(ref selectedTemplate, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelectedTemplate));

            // A template is tied to one prepared send list. Switching to a different one
            // must force the user to run Check Recipients again, otherwise the preview can
            // show recipients excluded by the newly selected template against the wrong list.
            if (changed)
            {
                lastPrepareResult = null;
                PreviewSummary = "";
            }

            if (changed && value != null)
            {
                TemplateName = value.Name;
                if (!string.IsNullOrWhiteSpace(value.CampaignName))
                {
                    // Templates without a campaign name are left untouched so re-applying
                    // them can't wipe a name the user already typed.
                    CampaignName = value.CampaignName;
                }
                Subject = value.Subject;
                BodyHtml = value.BodyHtml;
                StatusMessage = $"Loaded template '{value.Name}'.";
            }
        }
    }

    public EmailCampaign? SelectedHistoryCampaign
    {
        get => selectedHistoryCampaign;
        set
        {
            if (SetProperty(ref selectedHistoryCampaign, value) && value != null)
            {
                // Selecting a campaign loads its recipients at once. Setting the selection to null
                // leaves the previous rows in SelectedCampaignRecipients.
                _ = LoadCampaignRecipientsAsync();
            }
        }
    }

    public string CampaignName { get => campaignName; set => SetProperty(ref campaignName, value); }

    public string Subject
    {
        get => subject;
        set
        {
            if (SetProperty(ref subject, value))
            {
                // The rendered subject preview is derived from Subject, so it is raised on every
                // change; BodyHtml does the same for the body preview.
                OnPropertyChanged(nameof(RenderedSubjectPreview));
            }
        }
    }

    public string BodyHtml
    {
        get => bodyHtml;
        set
        {
            if (SetProperty(ref bodyHtml, value))
            {
                OnPropertyChanged(nameof(RenderedBodyPreview));
            }
        }
    }

    public string TemplateName { get => templateName; set => SetProperty(ref templateName, value); }
    public string StatusMessage { get => statusMessage; set => SetProperty(ref statusMessage, value); }
    public string PreviewSummary { get => previewSummary; set => SetProperty(ref previewSummary, value); }

    public Business? PreviewRecipient
    {
        get => previewRecipient;
        set
        {
            if (SetProperty(ref previewRecipient, value))
            {
                OnPropertyChanged(nameof(RenderedSubjectPreview));
                OnPropertyChanged(nameof(RenderedBodyPreview));
            }
        }
    }

    /// <summary>
    /// With no preview recipient, the raw subject is shown with its merge tokens as typed.
    /// Otherwise the tokens are filled from that business, using the SMTP settings' first-name
    /// fallback once LoadAsync has cached it.
    /// </summary>
    public string RenderedSubjectPreview => PreviewRecipient == null
        ? Subject
        : MergeFields.Render(Subject, PreviewRecipient, cachedSmtpSettings?.FirstNameFallback);

    /// <summary>
    /// The body preview always includes the layout, the optional footer and a placeholder
    /// unsubscribe link. Only the merge-field rendering depends on having a preview recipient.
    /// </summary>
    public string RenderedBodyPreview => PreviewRecipient == null
        ? BuildPreviewBody()
        : MergeFields.Render(BuildPreviewBody(), PreviewRecipient, cachedSmtpSettings?.FirstNameFallback);

    public bool IsSending
    {
        get => isSending;
        set
        {
            if (SetProperty(ref isSending, value))
            {
                (CancelSendCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public double SendProgressPercent { get => sendProgressPercent; set => SetProperty(ref sendProgressPercent, value); }
    public string SendProgressText { get => sendProgressText; set => SetProperty(ref sendProgressText, value); }
    /// <summary>
    /// Toggling scheduled mode also renames the send button through SendButtonLabel.
    /// </summary>
    public bool IsScheduled { get => isScheduled; set { if (SetProperty(ref isScheduled, value)) OnPropertyChanged(nameof(SendButtonLabel)); } }
    public DateTime? ScheduledDate { get => scheduledDate; set => SetProperty(ref scheduledDate, value); }
    public int ScheduledHour { get => scheduledHour; set => SetProperty(ref scheduledHour, value); }
    public int ScheduledMinute { get => scheduledMinute; set => SetProperty(ref scheduledMinute, value); }
    public string ScheduledAmPm { get => scheduledAmPm; set => SetProperty(ref scheduledAmPm, value); }
    public string SendButtonLabel => IsScheduled ? "Schedule Campaign" : "Send Campaign";

    /// <summary>
    /// Hours run from 1 to 12. Minutes run from 0 to 55 in steps of five, because Range(0, 12)
    /// times 5 gives twelve values.
    /// </summary>
    public IReadOnlyList<int> ScheduledHourOptions { get; } = Enumerable.Range(1, 12).ToList();
    public IReadOnlyList<int> ScheduledMinuteOptions { get; } = Enumerable.Range(0, 12).Select(i => i * 5).ToList();
    public IReadOnlyList<string> ScheduledAmPmOptions { get; } = new[] { "AM", "PM" };

    /// <summary>Combines the DatePicker date with the Hour/Min/AM-PM inputs into a UTC send time.</summary>
    private DateTime? ComputeScheduledSendAtUtc()
    {
        if (!ScheduledDate.HasValue)
        {
            return null;
        }

        // Converts 12-hour input to 24-hour: 12 AM gives 0, 9 AM gives 9, 12 PM stays 12 and 3 PM
        // gives 15. Any AmPm value other than PM is treated as AM.
        int hour24 = ScheduledAmPm is "PM"
            ? (ScheduledHour == 12 ? 12 : ScheduledHour + 12)
            : (ScheduledHour == 12 ? 0 : ScheduledHour);

        // Uses only the year, month and day of ScheduledDate; the time comes from the three
        // inputs. Kind is Unspecified because ConvertTimeToUtc with a source zone rejects a Local
        // or Utc kind that does not match that zone.
        var local = new DateTime(
            ScheduledDate.Value.Year, ScheduledDate.Value.Month, ScheduledDate.Value.Day,
            hour24, ScheduledMinute, 0, DateTimeKind.Unspecified);

        // The wall-clock time is read in the application's time zone from AppTimeZoneContext
        // before it is converted to UTC.
        return TimeZoneInfo.ConvertTimeToUtc(local, AppTimeZoneContext.Current);
    }

    public bool IncludeComplianceFooter
    {
        get => includeComplianceFooter;
        set
        {
            if (SetProperty(ref includeComplianceFooter, value))
            {
                // The footer is part of the preview body, so switching it re-renders the preview.
                OnPropertyChanged(nameof(RenderedBodyPreview));
            }
        }
    }

    public bool HasSelectedTemplate => SelectedTemplate != null;

    public bool SkipIfAlreadySentTemplate
    {
        get => skipIfAlreadySentTemplate;
        set
        {
            if (SetProperty(ref skipIfAlreadySentTemplate, value))
            {
                // Whether already-mailed recipients are skipped changes the prepared send list, so
                // any earlier Check Recipients result is dropped.
                lastPrepareResult = null;
                PreviewSummary = "";
            }
        }
    }

    // --- Status / CRM Status filter ------------------------------------------

    public bool ApplyStatusCrmFilterRule
    {
        get => applyStatusCrmFilterRule;
        set
        {
            // Each part of the Status / CRM Status rule clears the prepared result and summary in
            // the same way, since each one changes who passes ApplyStatusCrmFilter.
            if (SetProperty(ref applyStatusCrmFilterRule, value))
            {
                lastPrepareResult = null;
                PreviewSummary = "";
            }
        }
    }

    public string StatusCrmFilterAction
    {
        get => statusCrmFilterAction;
        set
        {
            if (SetProperty(ref statusCrmFilterAction, value))
            {
                lastPrepareResult = null;
                PreviewSummary = "";
            }
        }
    }

    public string StatusCrmFilterStatus
    {
        get => statusCrmFilterStatus;
        set
        {
            if (SetProperty(ref statusCrmFilterStatus, value))
            {
                lastPrepareResult = null;
                PreviewSummary = "";
            }
        }
    }

    public string StatusCrmFilterCrmStatus
    {
        get => statusCrmFilterCrmStatus;
        set
        {
            if (SetProperty(ref statusCrmFilterCrmStatus, value))
            {
                lastPrepareResult = null;
                PreviewSummary = "";
            }
        }
    }

    /// <summary>
    /// CurrentStatusRule passes these option strings unchanged to StatusCrmRule. The field defaults
    /// above are chosen from these lists.
    /// </summary>
    public ObservableCollection<string> StatusCrmFilterActionOptions { get; } = new()
    {
        "Send",
        "Do not Send"
    };

    public ObservableCollection<string> StatusCrmFilterStatusOptions { get; } = new()
    {
        "Active",
        "Inactive",
        "Closed",
        "Unknown"
    };

    public ObservableCollection<string> StatusCrmFilterCrmStatusOptions { get; } = new()
    {
        "New",
        "Prospect",
        "Contacted",
        "Qualified",
        "Customer",
        "Not Interested",
        "Archived"
    };

    public string NewSuppressionEmail { get => newSuppressionEmail; set => SetProperty(ref newSuppressionEmail, value); }
    public string NewSuppressionReason { get => newSuppressionReason; set => SetProperty(ref newSuppressionReason, value); }
    public bool IsBulkSuppressionOpen { get => isBulkSuppressionOpen; set => SetProperty(ref isBulkSuppressionOpen, value); }
    public string BulkSuppressionText { get => bulkSuppressionText; set => SetProperty(ref bulkSuppressionText, value); }
    public string BulkSuppressionReason { get => bulkSuppressionReason; set => SetProperty(ref bulkSuppressionReason, value); }

    /// <summary>
    /// Computed from Recipients, so it only updates when raised. AddRecipients, RemoveRecipient and
    /// ClearRecipients each raise it themselves.
    /// </summary>
    public int RecipientCount => Recipients.Count;

    /// <summary>
    /// History and suppressions page their filtered collections. Recipients and campaign recipients
    /// page the full ones.
    /// </summary>
    public PagedCollection<Business> RecipientsPage
        => recipientsPage ??= new PagedCollection<Business>(Recipients, pageSize: 25);

    public PagedCollection<EmailCampaign> HistoryPage
        => historyPage ??= new PagedCollection<EmailCampaign>(FilteredCampaignHistory, pageSize: 10);

    public PagedCollection<CampaignRecipientRow> CampaignRecipientsPage
        => campaignRecipientsPage ??= new PagedCollection<CampaignRecipientRow>(SelectedCampaignRecipients, pageSize: 25);

    public PagedCollection<EmailSuppression> SuppressionsPage
        => suppressionsPage ??= new PagedCollection<EmailSuppression>(FilteredSuppressions, pageSize: 25);

    /// <summary>
    /// RescheduleCampaign and NewCampaign set 0, which RescheduleCampaign's summary calls the
    /// Compose tab. A successful schedule sets 1 after reloading history.
    /// </summary>
    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set => SetProperty(ref selectedTabIndex, value);
    }

    /// <summary>
    /// An individual send is recognised by the "Individual email:" prefix of its campaign name,
    /// so history can show individual messages apart from bulk campaigns.
    /// </summary>
    private static bool IsIndividualSendCampaign(EmailCampaign campaign)
    {
        return campaign.Name.StartsWith("Individual email:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Date the campaign went out, falling back to its creation time for drafts.</summary>
    private static DateTime SentAtUtc(EmailCampaign campaign)
    {
        return campaign.StartedAt ?? campaign.CreatedAt;
    }

    /// <summary>
    /// Rebuilds FilteredCampaignHistory from CampaignHistory by search text, type and date range.
    /// It is called from each filter setter and after every history reload.
    /// </summary>
    private async Task ApplyHistoryFilterAsync()
    {
        // The version is taken before any await. A later call started while this one waits for the
        // recipient search bumps the counter, and this one then stops.
        int version = ++historyFilterVersion;
        // The filters are stacked lazily and only run when the final foreach enumerates them.
        IEnumerable<EmailCampaign> query = CampaignHistory;

        if (!string.IsNullOrWhiteSpace(HistorySearchText))
        {
            string search = HistorySearchText.Trim();

            // Campaign Name and Subject are already on the EmailCampaign row, but recipient
            // addresses live in the recipient rows, so the matching campaign ids are fetched
            // separately instead of pulling every historical recipient row down.
            HashSet<int> recipientMatchIds;

            try
            {
                recipientMatchIds = await bulkEmailService.GetCampaignIdsMatchingRecipientAsync(search);
            }
            catch
            {
                // A failure here should not also wipe out the name/subject search result.
                recipientMatchIds = new HashSet<int>();
            }

            // Checked only here because this is the only await. With an empty search the method
            // runs to the end without yielding, so no newer call can interleave.
            if (version != historyFilterVersion)
            {
                return;
            }

            // A campaign matches when the search text is in its name or subject, ignoring case, or
            // when the service listed its id for a matching recipient address.
            query = query.Where(c =>
                c.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || c.Subject.Contains(search, StringComparison.OrdinalIgnoreCase)
                || recipientMatchIds.Contains(c.Id));
        }

        // All, or any value other than Individual and Bulk, applies no type filter.
        query = HistoryTypeFilter switch
        {
            "Individual" => query.Where(IsIndividualSendCampaign),
            "Bulk" => query.Where(c => !IsIndividualSendCampaign(c)),
            _ => query
        };

        if (HistoryDateFrom.HasValue)
        {
            // The From day starts at midnight in the app's time zone. SpecifyKind drops the
            // picker's Kind so ConvertTimeToUtc accepts the zone.
            DateTime fromUtc = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(HistoryDateFrom.Value.Date, DateTimeKind.Unspecified),
                AppTimeZoneContext.Current);
            query = query.Where(c => SentAtUtc(c) >= fromUtc);
        }

        if (HistoryDateTo.HasValue)
        {
            // The To day ends one tick before the next midnight, at 23:59:59.9999999 local time,
            // so the <= comparison keeps campaigns sent at any time that day.
            DateTime toUtc = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(HistoryDateTo.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Unspecified),
                AppTimeZoneContext.Current);
            query = query.Where(c => SentAtUtc(c) <= toUtc);
        }

        // Clearing and refilling keeps the same collection instance that HistoryPage wraps.
        FilteredCampaignHistory.Clear();
        foreach (EmailCampaign campaign in query)
        {
            FilteredCampaignHistory.Add(campaign);
        }
    }

    public Task LoadAsync()
    {
        // Runs all loads in one busy operation, in order: Smart Lists, templates, SMTP settings,
        // then history and suppressions. If a step throws, the steps after it do not run and their
        // lists keep their old contents.
        return ExecuteBusyAsync("Loading Bulk Email workspace...", async token =>
        {
            IReadOnlyList<SmartList> smartLists = await smartListService.GetAllAsync(token);
            SmartLists.Clear();
            foreach (SmartList smartList in smartLists)
            {
                SmartLists.Add(smartList);
            }

            IReadOnlyList<EmailTemplate> templates = await templateService.GetAllAsync(token);
            Templates.Clear();
            foreach (EmailTemplate template in templates)
            {
                Templates.Add(template);
            }

            cachedSmtpSettings = await smtpSettingsService.LoadAsync(token);
            // The cached settings feed the body preview's footer and first-name fallback.
            // RenderedBodyPreview has no setter, so it is raised by hand here.
            OnPropertyChanged(nameof(RenderedBodyPreview));

            await LoadHistoryCoreAsync(token);
            await LoadSuppressionsCoreAsync(token);
        }, showOverlay: true);
    }

    private string BuildBodyWithFooter()
    {
        // Applies the layout first and appends the footer second. Both SendAsync paths pass this
        // string as the campaign body, and the preview builds on it too.
        string withFooter = HtmlFormatting.WithDefaultLayout(BodyHtml);
        return IncludeComplianceFooter ? ComplianceFooter.Append(withFooter, cachedSmtpSettings) : withFooter;
    }

    /// <summary>
    /// Body as recipients will actually see it, including the Unsubscribe link. Uses a fixed
    /// placeholder href because the preview's recipient is not the real, per-recipient token
    /// that gets generated at send time.
    /// </summary>
    private string BuildPreviewBody()
    {
        return UnsubscribeLink.Apply(BuildBodyWithFooter(), "#unsubscribe");
    }

    public void SeedManualRecipients(IEnumerable<Business> businesses)
    {
        AddRecipients(businesses);
        // Reports the total now in Recipients, which includes any that were there before this
        // call.
        StatusMessage = $"Added {Recipients.Count:N0} recipient(s) from Business Explorer.";
    }

    private async Task RunSmartListAsync()
    {
        if (SelectedSmartList == null)
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Select a Smart List first.");
            return;
        }

        // Merges the Smart List's businesses through AddRecipients, so ones already present are
        // not added twice. The status message still counts every business the list returned.
        await ExecuteBusyAsync("Running Smart List...", async token =>
        {
            SmartListExecutionResult result = await smartListService.ExecuteAsync(SelectedSmartList, token);
            AddRecipients(result.Businesses);
            StatusMessage = $"Added {result.Businesses.Count:N0} from '{SelectedSmartList.Name}'.";
        }, showOverlay: true);
    }

    private void AddRecipients(IEnumerable<Business> businesses)
    {
        // Seeding the set with existing ids also catches duplicates within the incoming batch,
        // because HashSet.Add returns false for an id already seen in the loop.
        HashSet<int> already = Recipients.Select(x => x.Id).ToHashSet();

        foreach (Business business in businesses)
        {
            if (already.Add(business.Id))
            {
                Recipients.Add(business);
            }
        }

        OnPropertyChanged(nameof(RecipientCount));
        // Any addition moves the preview to the first recipient and drops the prepared result,
        // since the send list no longer matches it.
        PreviewRecipient = Recipients.FirstOrDefault();
        lastPrepareResult = null;
        PreviewSummary = "";
    }

    private void RemoveRecipient(Business? business)
    {
        if (business == null)
        {
            return;
        }

        Recipients.Remove(business);
        OnPropertyChanged(nameof(RecipientCount));

        // The preview moves only when the removed business was the one being previewed. It then
        // goes to the new first recipient, or to null when the list is empty.
        if (ReferenceEquals(PreviewRecipient, business))
        {
            PreviewRecipient = Recipients.FirstOrDefault();
        }
    }

    private void ClearRecipients()
    {
        Recipients.Clear();
        OnPropertyChanged(nameof(RecipientCount));
        PreviewRecipient = null;
        lastPrepareResult = null;
        PreviewSummary = "";
    }

    /// <summary>Applies the Status / CRM Status rule to <paramref name="recipients"/> -- returns the full set unchanged when the rule is off.</summary>
    private IReadOnlyList<Business> ApplyStatusCrmFilter(IEnumerable<Business> recipients)
    {
        // Returns a new list in both cases, so callers can compare its Count with Recipients.Count
        // to work out how many the rule excluded.
        StatusCrmRule? rule = CurrentStatusRule();
        return rule == null
            ? recipients.ToList()
            : recipients.Where(b => rule.Allows(b.Status, b.CrmStatus)).ToList();
    }

    /// <summary>The Status / CRM Status rule exactly as the current composer state says it, or null when the rule toggle is off.</summary>
    private StatusCrmRule? CurrentStatusRule()
    {
        // Builds a new rule object from the three current strings on every call.
        return !ApplyStatusCrmFilterRule
            ? null
            : new StatusCrmRule(StatusCrmFilterAction, StatusCrmFilterStatus, StatusCrmFilterCrmStatus);
    }

    private int? GetExcludeTemplateId()
    {
        // Gives an id only when the skip toggle is on and a template is selected. For example, the
        // toggle on with template Id 12 gives 12, while the toggle off or no template gives null.
        return SkipIfAlreadySentTemplate && SelectedTemplate != null ? SelectedTemplate.Id : null;
    }

    private async Task CancelScheduledCampaignAsync(EmailCampaign? campaign)
    {
        if (campaign == null)
        {
            return;
        }

        // Confirmation comes before going busy, so declining makes no service call.
        if (!await dialogs.ConfirmAsync(
            "Cancel Scheduled Campaign",
            $"Cancel the scheduled send of \"{campaign.Name}\"? It will not be sent."))
        {
            return;
        }

        await ExecuteBusyAsync("Cancelling scheduled campaign...", async token =>
        {
            // False means the service did not cancel the campaign; the message suggests it may
            // already have started sending.
            bool cancelled = await bulkEmailService.CancelScheduledCampaignAsync(campaign.Id, token);

            if (cancelled)
            {
                StatusMessage = $"\"{campaign.Name}\" has been cancelled.";
                await dialogs.ShowInformationAsync(
                    "Campaign Cancelled",
                    $"\"{campaign.Name}\" has been cancelled and will not be sent. Use \"Reschedule\" if you'd like to send it at a later time instead.");
            }
            else
            {
                StatusMessage = $"\"{campaign.Name}\" could not be cancelled.";
                await dialogs.ShowWarningAsync(
                    "Campaign Not Cancelled",
                    $"\"{campaign.Name}\" could not be cancelled -- it may have already started sending.");
            }

            // History is reloaded whether or not the cancel succeeded, so the grid shows the
            // campaign's current state.
            await LoadHistoryCoreAsync(token);
        }, showOverlay: true);
    }

    /// <summary>
    /// Loads a campaign's name, subject and body back into the composer, switches it to
    /// Scheduled mode with no date picked yet, and jumps to the Compose tab.
    /// </summary>
    private void RescheduleCampaign(EmailCampaign? campaign)
    {
        if (campaign == null)
        {
            return;
        }

        CampaignName = campaign.Name;
        Subject = campaign.Subject;
        BodyHtml = campaign.BodyHtml;
        // Cleared after the text is loaded. With a null value the SelectedTemplate setter drops
        // the prepared result but leaves Subject and BodyHtml alone, so the campaign's own text
        // stays.
        SelectedTemplate = null;
        IsScheduled = true;
        // With the date left empty, SendAsync refuses to schedule until the user picks one.
        ScheduledDate = null;
        SelectedTabIndex = 0;

        StatusMessage = $"Loaded \"{campaign.Name}\" for rescheduling. Add recipients and pick a new date/time.";
    }

    /// <summary>
    /// Builds one line of bullet-separated counts. For example, 42 sendable with 3 missing, 1
    /// invalid, 2 duplicate, 4 suppressed and 0 already-sent reads "42 will be sent to • 3 missing
    /// email • ...". The rule part appears only when excludedByRule is above zero.
    /// </summary>
    private static string BuildBreakdownSummary(BulkEmailPrepareResult result, int excludedByRule = 0)
    {
        return $"{result.Sendable.Count:N0} will be sent to  •  "
             + $"{result.MissingEmailCount:N0} missing email  •  "
             + $"{result.InvalidEmailCount:N0} invalid email  •  "
             + $"{result.DuplicateCount:N0} duplicate  •  "
             + $"{result.SuppressedCount:N0} unsubscribed/suppressed  •  "
             + $"{result.AlreadySentTemplateCount:N0} already sent this template"
             + (excludedByRule > 0 ? $"  •  {excludedByRule:N0} excluded by Status/CRM Status rule" : "");
    }

    private async Task PreviewAsync()
    {
        if (Recipients.Count == 0)
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Add at least one recipient first.");
            return;
        }

        // The rule is applied before the service sees the list, so the breakdown only covers
        // recipients that passed it.
        IReadOnlyList<Business> filteredRecipients = ApplyStatusCrmFilter(Recipients);
        if (filteredRecipients.Count == 0)
        {
            await dialogs.ShowWarningAsync("Bulk Email", "The Status / CRM Status rule excludes every current recipient -- nothing to preview.");
            return;
        }

        // For example, 50 recipients with 42 passing the rule gives 8 excluded, shown as the extra
        // part of the summary.
        int excludedByRule = Recipients.Count - filteredRecipients.Count;

        await ExecuteBusyAsync("Checking recipients...", async token =>
        {
            BulkEmailPrepareResult result = await bulkEmailService.PrepareRecipientsAsync(
                filteredRecipients,
                excludeAlreadySentTemplateId: GetExcludeTemplateId(),
                cancellationToken: token);

            lastPrepareResult = result;
            PreviewSummary = BuildBreakdownSummary(result, excludedByRule);
            // Falls back to the first recipient in the full list when nothing is sendable; it is
            // only used to render the merge-field preview.
            PreviewRecipient = result.Sendable.FirstOrDefault() ?? Recipients.FirstOrDefault();
            StatusMessage = "Preview ready. Review the summary, then send.";

            await dialogs.ShowInformationAsync("Check Recipients", PreviewSummary);
        }, showOverlay: true);
    }

    /// <summary>
    /// No campaign goes out until an explicit confirmation has been accepted and its files
    /// have been checked again at the moment it is sent.
    /// </summary>
    private async Task SendAsync()
    {
        // Checks run in order and return on the first failure: name, subject, recipients, the
        // rule's result, then files on disk. No service call starts until all of them pass.
        if (string.IsNullOrWhiteSpace(CampaignName))
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Enter a campaign name.");
            return;
        }

        if (string.IsNullOrWhiteSpace(Subject))
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Enter a subject line.");
            return;
        }

        if (Recipients.Count == 0)
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Add at least one recipient first.");
            return;
        }

        IReadOnlyList<Business> filteredRecipients = ApplyStatusCrmFilter(Recipients);
        if (filteredRecipients.Count == 0)
        {
            await dialogs.ShowWarningAsync("Bulk Email", "The Status / CRM Status rule excludes every current recipient -- nothing to send.");
            return;
        }

        string? attachmentProblem = CheckFilesBeforeSend();
        if (attachmentProblem != null)
        {
            await dialogs.ShowWarningAsync("Bulk Email", attachmentProblem);
            return;
        }

        // Paths are copied into a list now, so the paths saved with the campaign are the ones
        // confirmed here.
        IReadOnlyList<string> attachmentPaths = Attachments.Select(a => a.FullPath).ToList();

        // 0 files adds nothing, 1 gives " with 1 attachment" and 3 gives " with 3 attachments".
        // The text is appended after the subject in the confirmation.
        string attachmentNote = attachmentPaths.Count switch
        {
            0 => "",
            1 => " with 1 attachment",
            _ => $" with {attachmentPaths.Count} attachments",
        };

        int excludedByRule = Recipients.Count - filteredRecipients.Count;

        await ExecuteBusyAsync("Preparing campaign...", async token =>
        {
            // Recipients are prepared again here rather than taken from lastPrepareResult, so the
            // counts reflect the state at send time.
            BulkEmailPrepareResult prepareResult = await bulkEmailService.PrepareRecipientsAsync(
                filteredRecipients,
                excludeAlreadySentTemplateId: GetExcludeTemplateId(),
                cancellationToken: token);

            // Persist the rule this prepare ran under before either send path saves the campaign.
            prepareResult.StatusRule = CurrentStatusRule();

            // Nothing is created or scheduled when no one is sendable, and the full breakdown
            // shows why.
            if (prepareResult.Sendable.Count == 0)
            {
                await dialogs.ShowWarningAsync("Bulk Email",
                    $"None of the current recipients can be sent to.\n\n{BuildBreakdownSummary(prepareResult, excludedByRule)}");
                return;
            }

            if (IsScheduled)
            {
                DateTime? scheduledSendAtUtc = ComputeScheduledSendAtUtc();
                if (scheduledSendAtUtc == null)
                {
                    await dialogs.ShowWarningAsync("Bulk Email", "Pick a date to schedule this campaign for.");
                    return;
                }

                // Compared in UTC against the current clock, so a time even a moment in the past
                // is refused.
                if (scheduledSendAtUtc.Value <= DateTime.UtcNow)
                {
                    await dialogs.ShowWarningAsync("Bulk Email", "The scheduled time must be in the future.");
                    return;
                }

                // The dialog shows the picked date and time as entered, with minutes padded to two
                // digits, such as 9:05 AM.
                if (!await dialogs.ConfirmAsync(
                    "Schedule Bulk Email",
                    $"Schedule \"{Subject}\"{attachmentNote} to send to {prepareResult.Sendable.Count:N0} recipient(s) on {ScheduledDate:MMM d, yyyy} at {ScheduledHour}:{ScheduledMinute:00} {ScheduledAmPm}?\n\n{AppEditionInfo.ProductName} must be running at that time for it to actually send."))
                {
                    return;
                }

                // The scheduled path passes the prepared result, the body with footer, the
                // template id and the current username to the service. It sends nothing itself.
                EmailCampaign scheduledCampaign = await bulkEmailService.ScheduleCampaignAsync(
                    CampaignName,
                    Subject,
                    BuildBodyWithFooter(),
                    SelectedTemplate?.Id,
                    prepareResult,
                    scheduledSendAtUtc.Value,
                    scheduledBy: currentUserService.Username,
                    cancellationToken: token);

                // Attachments are stored under the new campaign's Id, so this call has to wait
                // until the service returns the campaign.
                EmailCampaignFileStore.SaveAttachments(scheduledCampaign.Id, attachmentPaths);

                StatusMessage = $"\"{scheduledCampaign.Name}\" scheduled for {ScheduledDate:MMM d, yyyy} at {ScheduledHour}:{ScheduledMinute:00} {ScheduledAmPm}.";

                await LoadHistoryCoreAsync(token);
                // Switches tabs after the history reload and returns before the immediate-send
                // code below.
                SelectedTabIndex = 1;
                return;
            }

            if (!await dialogs.ConfirmAsync(
                "Send Bulk Email",
                $"Send \"{Subject}\"{attachmentNote} to {prepareResult.Sendable.Count:N0} recipient(s)? This cannot be undone."))
            {
                return;
            }

            EmailCampaign campaign = await bulkEmailService.CreateCampaignAsync(
                CampaignName,
                Subject,
                BuildBodyWithFooter(),
                SelectedTemplate?.Id,
                prepareResult,
                token);

            EmailCampaignFileStore.SaveAttachments(campaign.Id, attachmentPaths);

            // The using declaration disposes the source at the end of the lambda, after the
            // finally block below has cleared sendCancellation.
            using var cts = new CancellationTokenSource();
            sendCancellation = cts;
            // Setting IsSending hides the loading overlay through ShowLoadingOverlay and enables
            // the Cancel command.
            IsSending = true;
            SendProgressPercent = 0;
            SendProgressText = $"Sending 0 / {prepareResult.Sendable.Count}...";

            // Let the progress card actually paint before the send work starts.
            await AsyncOperationViewModel.YieldUntilRenderedAsync();

            // Progress<T> posts callbacks to the synchronization context that is current when it
            // is created. Percent is Processed over TotalRecipients, so 30 of 120 gives 25.0; a
            // zero total gives 0 instead of a division by zero.
            var progress = new Progress<BulkEmailSendProgress>(p =>
            {
                SendProgressPercent = p.TotalRecipients == 0 ? 0 : (double)p.Processed / p.TotalRecipients * 100.0;
                // The skipped part appears only when SkippedCount is above zero.
                string skippedText = p.SkippedCount > 0 ? $", skipped {p.SkippedCount:N0}" : "";
                SendProgressText = $"Sent {p.SentCount:N0}, failed {p.FailedCount:N0}{skippedText} — {p.Processed:N0} / {p.TotalRecipients:N0} ({p.CurrentRecipient})";
            });

            // The error is held rather than thrown at once, so history can be reloaded first.
            Exception? sendError = null;

            try
            {
                await bulkEmailService.SendCampaignAsync(campaign.Id, progress, createdBy: currentUserService.Username, cts.Token);
                StatusMessage = $"Campaign '{campaign.Name}' finished sending.";
            }
            catch (Exception ex)
            {
                sendError = ex;
            }
            finally
            {
                // Runs on success, cancellation and failure alike. Afterwards the Cancel command
                // is disabled and CancelSend has no source left to cancel.
                IsSending = false;
                sendCancellation = null;
            }

            await LoadHistoryCoreAsync(token);

            if (sendError != null)
            {
                // ExceptionDispatchInfo rethrows the original exception with its original stack
                // trace, so it leaves the lambda as if the send call itself had thrown.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(sendError).Throw();
            }
        }, showOverlay: true);
    }

    private void CancelSend()
    {
        // Only signals the token that was passed to SendCampaignAsync. It does nothing when no
        // immediate send is running, because the field is null then.
        sendCancellation?.Cancel();
        SendProgressText = "Cancelling after the current message finishes...";
    }

    private async Task SaveAsTemplateAsync()
    {
        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Enter a name to save this as a template.");
            return;
        }

        if (string.IsNullOrWhiteSpace(Subject))
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Enter a subject line first.");
            return;
        }

        await ExecuteBusyAsync("Saving template...", async token =>
        {
            // The trimmed name is used both for matching and for saving.
            string name = TemplateName.Trim();

            // The selected template is updated in place only when the typed name matches its name,
            // trimmed and ignoring case. For example, with "Promo" selected, typing " promo "
            // updates it, while typing "Promo 2" starts a new template.
            EmailTemplate template = SelectedTemplate != null
                && string.Equals(SelectedTemplate.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
                ? SelectedTemplate
                : new EmailTemplate();

            // Two saved templates with the exact same name would be indistinguishable in the
            // combo box. Saving under a different name is still allowed (a genuine "save as a
            // copy") -- this only stops a silent duplicate.
            IReadOnlyList<EmailTemplate> existing = await templateService.GetAllAsync(token);

            // A template with another Id and the same trimmed name, in any case, blocks the save.
            // A null name counts as empty.
            if (existing.Any(x => x.Id != template.Id
                && string.Equals((x.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                await dialogs.ShowWarningAsync(
                    "Template name already used",
                    $"There is already a template named \"{name}\".\n\n"
                    + "Enter a different name to save this as a new template. To change the existing one instead, load it first, make your changes, then click Save.");
                return;
            }

            // A new template has Id 0 and takes the current user as its creator. An existing one
            // is edited only when CanModify allows it for that creator.
            if (template.Id == 0)
            {
                template.CreatedBy = currentUserService.Username;
            }
            else if (!currentUserService.CanModify(template.CreatedBy))
            {
                await dialogs.ShowWarningAsync("Access Restricted", "Only the template's creator or an Administrator can edit it.");
                return;
            }

            template.Name = name;
            template.CampaignName = CampaignName;
            template.Subject = Subject;
            template.BodyHtml = BodyHtml;

            EmailTemplate saved = await templateService.SaveAsync(template, token);

            IReadOnlyList<EmailTemplate> refreshed = await templateService.GetAllAsync(token);
            Templates.Clear();
            foreach (EmailTemplate item in refreshed)
            {
                Templates.Add(item);
            }

            // Selects the refreshed instance with the saved Id. After an update the Id is
            // unchanged, so the setter sees no change and keeps the composer text. A new template
            // goes through the setter's load path, which clears the prepared result.
            SelectedTemplate = Templates.FirstOrDefault(x => x.Id == saved.Id);
            StatusMessage = $"Saved template '{saved.Name}'.";
        }, showOverlay: true);
    }

    private void LoadTemplate(EmailTemplate? template)
    {
        if (template == null)
        {
            return;
        }

        // Assigning SelectedTemplate already copies the fields when the template differs. The
        // lines below repeat that unconditionally, so loading the template that is already
        // selected still restores its saved text.
        SelectedTemplate = template;
        TemplateName = template.Name;
        if (!string.IsNullOrWhiteSpace(template.CampaignName))
        {
            CampaignName = template.CampaignName;
        }
        Subject = template.Subject;
        BodyHtml = template.BodyHtml;
        StatusMessage = $"Loaded template '{template.Name}'.";
    }

    private async Task DeleteTemplateAsync()
    {
        if (SelectedTemplate == null)
        {
            await dialogs.ShowWarningAsync("Bulk Email", "Select a template to delete.");
            return;
        }

        // The permission check and the confirmation both come before going busy.
        if (!currentUserService.CanModify(SelectedTemplate.CreatedBy))
        {
            await dialogs.ShowWarningAsync("Access Restricted", "Only the template's creator or an Administrator can delete it.");
            return;
        }

        if (!await dialogs.ConfirmAsync("Delete Template", $"Delete '{SelectedTemplate.Name}'?"))
        {
            return;
        }

        // Captured so the delete uses the template the user confirmed.
        EmailTemplate templateToDelete = SelectedTemplate;

        await ExecuteBusyAsync("Deleting template...", async token =>
        {
            await templateService.DeleteAsync(templateToDelete.Id, token);

            IReadOnlyList<EmailTemplate> templates = await templateService.GetAllAsync(token);
            Templates.Clear();
            foreach (EmailTemplate item in templates)
            {
                Templates.Add(item);
            }

            // Clearing the selection with null drops the prepared result but leaves the composer
            // text as it is.
            SelectedTemplate = null;
            StatusMessage = "Template deleted.";
        }, showOverlay: true);
    }

    // ---- History ----------------------------------------------------------------

    private Task LoadHistoryAsync()
    {
        // Loaded without the overlay, unlike most other operations here.
        return ExecuteBusyAsync("Loading campaign history...", token => LoadHistoryCoreAsync(token), showOverlay: false);
    }

    /// <summary>
    /// Shared by every path that reloads history. It replaces CampaignHistory and then re-applies
    /// the current search, type and date filters, so the visible list keeps them after each reload.
    /// </summary>
    private async Task LoadHistoryCoreAsync(System.Threading.CancellationToken token)
    {
        IReadOnlyList<EmailCampaign> items = await bulkEmailService.GetCampaignHistoryAsync(token);
        CampaignHistory.Clear();
        foreach (EmailCampaign item in items)
        {
            CampaignHistory.Add(item);
        }

        await ApplyHistoryFilterAsync();
    }

    /// <summary>
    /// Reloads the campaign history in the background unless another operation is already running.
    /// </summary>
    public void RefreshHistoryIfVisible()
    {
        // Skips the reload while busy, so it never starts a second operation next to a running
        // one. The reload is not awaited.
        if (!IsBusy)
        {
            _ = LoadHistoryAsync();
        }
    }

    /// <summary>
    /// Re-reads Campaign History, the open campaign's recipients (if one is selected) and the
    /// Suppression List after new opens have been synced. Does nothing while another operation
    /// is already running.
    /// </summary>
    public void RefreshAfterOpensSynced()
    {
        if (IsBusy)
        {
            return;
        }

        // Fired without awaiting and without the overlay. Suppressions are reloaded every time
        // here, unlike in SyncOpensAsync.
        _ = ExecuteBusyAsync("Updating email opens...", async token =>
        {
            await LoadHistoryCoreAsync(token);

            if (SelectedHistoryCampaign != null)
            {
                await LoadCampaignRecipientsCoreAsync(token);
            }

            await LoadSuppressionsCoreAsync(token);
        }, showOverlay: false);
    }

    private Task LoadCampaignRecipientsAsync()
    {
        return ExecuteBusyAsync("Loading recipients...", token => LoadCampaignRecipientsCoreAsync(token), showOverlay: true);
    }

    private async Task LoadCampaignRecipientsCoreAsync(System.Threading.CancellationToken token)
    {
        // Cleared first, so the grid ends up empty when no campaign is selected.
        SelectedCampaignRecipients.Clear();

        if (SelectedHistoryCampaign == null)
        {
            return;
        }

        IReadOnlyList<EmailCampaignRecipient> recipients = await bulkEmailService.GetRecipientsAsync(SelectedHistoryCampaign.Id, token);

        // Email open tracking: attach the most recent open's raw User-Agent (if any) to each
        // recipient row this campaign actually reached, so an admin can see who opened what.
        var opensByRecipient = (await bulkEmailService.GetOpenEventsAsync(SelectedHistoryCampaign.Id, token))
            .GroupBy(o => o.RecipientId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.OpenedAtUtc).First().UserAgent);

        foreach (EmailCampaignRecipient recipient in recipients)
        {
            string? lastOpenedUserAgent = opensByRecipient.TryGetValue(recipient.Id, out string? value) ? value : null;
            SelectedCampaignRecipients.Add(new CampaignRecipientRow(recipient, lastOpenedUserAgent));
        }
    }

    /// <summary>Pulls new opens and unsubscribes from the tracking service, then reloads the affected lists.</summary>
    private Task SyncOpensAsync()
    {
        return ExecuteBusyAsync("Syncing opens from tracking service...", async token =>
        {
            TrackingSyncResult result = await trackingSyncService.SyncAsync(token);

            // The service's message goes to the status line whether or not the sync succeeded.
            StatusMessage = result.Message;

            if (!result.Success)
            {
                await dialogs.ShowWarningAsync("Sync Opens", result.Message);
                return;
            }

            await LoadHistoryCoreAsync(token);

            if (SelectedHistoryCampaign != null)
            {
                await LoadCampaignRecipientsCoreAsync(token);
            }

            // A newly pulled unsubscribe must show on the Suppression List tab right away.
            if (result.NewUnsubscribesRecorded > 0)
            {
                await LoadSuppressionsCoreAsync(token);
            }
        }, showOverlay: true);
    }

    private void NewCampaign()
    {
        CampaignName = "";
        Subject = "";
        // Same starting body as the field's initial value.
        BodyHtml = "<p>Hello {{BusinessName}},</p><p></p><p></p>";
        TemplateName = "";
        // With a null value the setter changes no text, so the blanks set above stay.
        SelectedTemplate = null;
        // ClearRecipients also drops the prepared result and the preview recipient;
        // ClearAttachments refreshes the attachment summary.
        ClearRecipients();
        ClearAttachments();
        SelectedTabIndex = 0;
        StatusMessage = "New campaign ready.";
    }

    private Task LoadSuppressionsAsync()
    {
        return ExecuteBusyAsync("Loading suppression list...", token => LoadSuppressionsCoreAsync(token), showOverlay: false);
    }

    private async Task LoadSuppressionsCoreAsync(System.Threading.CancellationToken token)
    {
        // Replacing the contents and then re-running the filter keeps FilteredSuppressions and its
        // count text in step with each reload.
        IReadOnlyList<EmailSuppression> items = await suppressionService.GetAllAsync(token);
        Suppressions.Clear();
        foreach (EmailSuppression item in items)
        {
            Suppressions.Add(item);
        }

        ApplySuppressionFilter();
    }

    private async Task AddSuppressionAsync()
    {
        if (string.IsNullOrWhiteSpace(NewSuppressionEmail))
        {
            await dialogs.ShowWarningAsync("Suppression List", "Enter an email address.");
            return;
        }

        // Trimmed once and reused for the duplicate check, the service call and both messages. The
        // duplicate check ignores case and only sees the list as last loaded.
        string addedEmail = NewSuppressionEmail.Trim();

        // Already here. AddAsync below would simply do nothing for the same address, but silence
        // then looks identical to a save that did nothing at all -- say it plainly instead.
        if (Suppressions.Any(x => string.Equals(x.Email, addedEmail, StringComparison.OrdinalIgnoreCase)))
        {
            await dialogs.ShowInformationAsync(
                "Suppression List",
                $"{addedEmail} is already on the Suppression List.");
            return;
        }

        // Set only at the end of the busy lambda, so the confirmation below appears only when the
        // add and the reload both finished.
        bool added = false;

        await ExecuteBusyAsync("Adding to suppression list...", async token =>
        {
            // A blank reason is stored as "Manual".
            await suppressionService.AddAsync(
                addedEmail,
                string.IsNullOrWhiteSpace(NewSuppressionReason) ? "Manual" : NewSuppressionReason.Trim(),
                token);

            // The inputs are emptied before the reload, so they stay cleared even if the reload
            // fails.
            NewSuppressionEmail = "";
            NewSuppressionReason = "";
            await LoadSuppressionsCoreAsync(token);

            StatusMessage = $"Added to suppression list. They will be skipped on future sends.";
            added = true;
        }, showOverlay: true);

        if (added)
        {
            // The address now shows in the Suppression List grid below -- say that outright, since
            // nothing else on this action confirms it took.
            await dialogs.ShowInformationAsync(
                "Suppression List",
                $"{addedEmail} was added to the Suppression List. It will be skipped on every future send, including campaigns already scheduled.");
        }
    }

    /// <summary>
    /// Bulk counterpart to <see cref="AddSuppressionAsync"/> -- accepts any mix of newlines,
    /// commas and semicolons so a pasted Excel column or comma-separated list works as-is.
    /// One bad entry never blocks the rest. Closes the Bulk Add panel when every pasted entry
    /// was a valid address.
    /// </summary>
    private async Task AddManySuppressionsAsync()
    {
        // Splits the pasted text into Emails and NotEmails. With no emails at all, the service is
        // not called, and the warning depends on whether any text was pasted.
        EmailAddressListResult parsed = EmailAddressList.Parse(BulkSuppressionText);

        if (parsed.Emails.Count == 0)
        {
            await dialogs.ShowWarningAsync("Suppression List",
                parsed.NotEmails.Count > 0
                    ? "None of the pasted text is a complete email address. Check for typos such as a missing dot in the domain."
                    : "Paste one or more email addresses, one per line or separated by commas.");
            return;
        }

        // A blank reason falls back to "Bounced", the same value as the field's default.
        string reason = string.IsNullOrWhiteSpace(BulkSuppressionReason) ? "Bounced" : BulkSuppressionReason.Trim();
        // Stays null unless the busy lambda runs to its end; the code after the busy call uses
        // that to decide whether to report anything.
        string? summary = null;

        await ExecuteBusyAsync("Adding to suppression list...", async token =>
        {
            // The service reports which addresses were newly added and which were already listed.
            SuppressionBulkAddResult result = await suppressionService.AddManyAsync(parsed.Emails, reason, token);

            await LoadSuppressionsCoreAsync(token);

            var lines = new List<string> { $"{result.Added.Count:N0} added as \"{reason}\". They will be skipped on future sends, including campaigns already scheduled." };

            if (result.AlreadyListed.Count > 0)
            {
                lines.Add($"{result.AlreadyListed.Count:N0} already on the list, left as they were.");
            }

            if (parsed.NotEmails.Count > 0)
            {
                // Lists at most five bad entries. For example, 7 bad entries show the first five
                // plus " and 2 more".
                lines.Add("Not added, not a complete email address: " + string.Join(", ", parsed.NotEmails.Take(5))
                    + (parsed.NotEmails.Count > 5 ? $" and {parsed.NotEmails.Count - 5:N0} more" : "") + ".");
            }

            summary = string.Join(Environment.NewLine + Environment.NewLine, lines);

            // Leave anything that did not parse in the box to fix rather than wiping the whole paste.
            BulkSuppressionText = string.Join(Environment.NewLine, parsed.NotEmails);
            // The first summary line also becomes the status message.
            StatusMessage = lines[0];
        }, showOverlay: true);

        // Only close the panel once every pasted entry is actually on the list now.
        if (summary != null)
        {
            if (parsed.NotEmails.Count == 0)
            {
                IsBulkSuppressionOpen = false;
            }

            await dialogs.ShowInformationAsync("Suppression List", summary);
        }
    }

    private async Task RemoveSuppressionAsync(EmailSuppression? suppression)
    {
        if (suppression == null)
        {
            return;
        }

        // Confirmed before going busy. The removal goes by the suppression's Id, not its address.
        if (!await dialogs.ConfirmAsync("Remove Suppression", $"Allow future emails to {suppression.Email} again?"))
        {
            return;
        }

        // As in the add path, the confirmation appears only when the remove and the reload both
        // finished.
        bool removed = false;

        await ExecuteBusyAsync("Removing from suppression list...", async token =>
        {
            await suppressionService.RemoveAsync(suppression.Id, token);
            await LoadSuppressionsCoreAsync(token);
            removed = true;
        }, showOverlay: true);

        if (removed)
        {
            await dialogs.ShowInformationAsync(
                "Suppression List",
                $"{suppression.Email} was removed from the Suppression List and can receive future campaigns again.");
        }
    }
}
