using System;
using System.IO;
using System.Linq;
using System.Windows;
using GARNODOR.App.ViewModels;
using GARNODOR.Core.Marketing;
using GARNODOR.Services.Marketing.Email;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.App.ViewModels.Marketing;

/// <summary>
/// One file attached to the outgoing email, with its size passed in.
/// </summary>
public sealed class EmailAttachmentItem
{
    public EmailAttachmentItem(string fullPath, long sizeBytes)
    {
        FullPath = fullPath;
        SizeBytes = sizeBytes;
    }

    public string FullPath { get; }
    public long SizeBytes { get; }

    /// <summary>
    /// Derived on each read, e.g. "C:\docs\offer.pdf" gives "offer.pdf".
    /// </summary>
    public string FileName => Path.GetFileName(FullPath);
    public string SizeDisplay => EmailCampaignFileStore.FormatSize(SizeBytes);
}

/// <summary>
/// One row in the recipients grid: the persisted recipient plus "which email
/// client did this recipient open the newsletter in last?", parsed from that
/// recipient's stored last User-Agent (EmailClientNames.Describe).
/// </summary>
public sealed class CampaignRecipientRow
{
    public CampaignRecipientRow(EmailCampaignRecipient recipient, string lastOpenUserAgent)
    {
        Recipient = recipient;
        // Null is stored as empty, so this property never returns null.
        LastOpenUserAgent = lastOpenUserAgent ?? "";
        // The client name is filled in once the recipient has opened at least once or a User-Agent
        // is known; otherwise the column stays empty.
        LastOpenedWith = (recipient.OpenCount > 0 || !string.IsNullOrWhiteSpace(lastOpenUserAgent))
            ? EmailClientNames.Describe(lastOpenUserAgent)
            : "";
    }

    public EmailCampaignRecipient Recipient { get; }
    /// <summary>
    /// These read through to Recipient on every access; the row itself raises no change
    /// notifications.
    /// </summary>
    public string BusinessName => Recipient.BusinessName;
    public string Email => Recipient.Email;
    public string Status => Recipient.Status;
    public DateTime? SentAtUtc => Recipient.SentAtUtc;
    public int OpenCount => Recipient.OpenCount;
    public DateTime? LastOpenedAtUtc => Recipient.LastOpenedAtUtc;
    public string ErrorMessage => Recipient.ErrorMessage;

    /// <summary>Empty when never opened and no User-Agent is known, otherwise the
    /// email client parsed from the last User-Agent recorded for this recipient.</summary>
    public string LastOpenedWith { get; }
    public string LastOpenUserAgent { get; }
}
