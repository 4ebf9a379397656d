using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>
/// Sends HTML email through the user's SMTP server, signing in with the stored password or
/// the Microsoft account (XOAUTH2) that <see cref="SmtpSettings"/> names.
/// </summary>
public interface IEmailDeliveryService
{
    /// <summary>Sends one message to one recipient.</summary>
    Task SendAsync(
        SmtpSettings settings,
        string toEmail,
        string toName,
        string subject,
        string html,
        CancellationToken cancellationToken,
        params IReadOnlyList<EmailAttachment> attachments);

    /// <summary>Sends one message to one recipient with extra headers (e.g. List-Unsubscribe).</summary>
    Task SendWithHeadersAsync(
        SmtpSettings settings,
        string toEmail,
        string toName,
        string subject,
        string html,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken,
        params IReadOnlyList<EmailAttachment> attachments);

    /// <summary>Sends one message addressed to every recipient in <paramref name="toEmails"/>.</summary>
    Task SendToManyAsync(
        SmtpSettings settings,
        IReadOnlyList<string> toEmails,
        string subject,
        string html,
        CancellationToken cancellationToken,
        params IReadOnlyList<EmailAttachment> attachments);

    /// <summary>Connects and signs in without sending; throws with a readable message on failure.</summary>
    Task TestConnectionAsync(SmtpSettings settings, CancellationToken cancellationToken = default);
}
