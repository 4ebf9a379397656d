using GARNODOR.Core.Settings;
using GARNODOR.Services.Settings;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>
/// <see cref="IEmailDeliveryService"/> over MailKit: one SMTP connection per send, STARTTLS or
/// implicit TLS as the settings say, password or Microsoft XOAUTH2 sign-in.
/// </summary>
public class EmailDeliveryService : IEmailDeliveryService
{
    private const int TimeoutMilliseconds = 30000;

    private readonly ISmtpSettingsService smtpSettingsService;
    private readonly IMicrosoftMailSignInService microsoftSignInService;

    public EmailDeliveryService(
        ISmtpSettingsService smtpSettingsService,
        IMicrosoftMailSignInService microsoftSignInService)
    {
        this.smtpSettingsService = smtpSettingsService;
        this.microsoftSignInService = microsoftSignInService;
    }

    public Task SendAsync(
        SmtpSettings settings,
        string toEmail,
        string toName,
        string subject,
        string html,
        CancellationToken cancellationToken,
        params IReadOnlyList<EmailAttachment> attachments)
    {
        return SendCoreAsync(settings, [new MailboxAddress(toName, toEmail.Trim())], subject, html, null, attachments, cancellationToken);
    }

    public Task SendWithHeadersAsync(
        SmtpSettings settings,
        string toEmail,
        string toName,
        string subject,
        string html,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken,
        params IReadOnlyList<EmailAttachment> attachments)
    {
        return SendCoreAsync(settings, [new MailboxAddress(toName, toEmail.Trim())], subject, html, headers, attachments, cancellationToken);
    }

    public Task SendToManyAsync(
        SmtpSettings settings,
        IReadOnlyList<string> toEmails,
        string subject,
        string html,
        CancellationToken cancellationToken,
        params IReadOnlyList<EmailAttachment> attachments)
    {
        var to = toEmails.Select(e => MailboxAddress.Parse(e.Trim())).ToList();
        return SendCoreAsync(settings, to, subject, html, null, attachments, cancellationToken);
    }

    public async Task TestConnectionAsync(SmtpSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAsync(settings, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
    }

    private async Task SendCoreAsync(
        SmtpSettings settings,
        IReadOnlyList<MailboxAddress> to,
        string subject,
        string html,
        IReadOnlyDictionary<string, string>? headers,
        IReadOnlyList<EmailAttachment> attachments,
        CancellationToken cancellationToken)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(settings.FromName, settings.FromEmail.Trim()));
        message.To.AddRange(to);
        message.Subject = subject;

        if (headers != null)
        {
            foreach (var header in headers)
                message.Headers.Add(header.Key, header.Value);
        }

        var builder = new BodyBuilder();
        builder.HtmlBody = EmbedLocalPictures(html ?? "", builder);
        foreach (var attachment in attachments)
            builder.Attachments.Add(attachment.FileName, attachment.Content, ContentType.Parse(attachment.ContentType));
        message.Body = builder.ToMessageBody();

        using var client = await ConnectAsync(settings, cancellationToken);
        await client.SendAsync(message, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>Sends pictures placed from this computer inside the email, pointing their img tags at them.</summary>
    private static string EmbedLocalPictures(string html, BodyBuilder builder)
    {
        foreach (var (source, path) in EmailCampaignFileStore.LocalPictures(html).DistinctBy(p => p.Source).ToList())
        {
            if (!File.Exists(path))
                continue;

            var picture = builder.LinkedResources.Add(path);
            picture.ContentId = MimeUtils.GenerateMessageId();
            html = html.Replace(source, "cid:" + picture.ContentId, StringComparison.Ordinal);
        }

        return html;
    }

    private async Task<SmtpClient> ConnectAsync(SmtpSettings settings, CancellationToken cancellationToken)
    {
        var host = settings.Host.Trim();
        var client = new SmtpClient { Timeout = TimeoutMilliseconds };
        try
        {
            var security = !settings.UseSsl
                ? SecureSocketOptions.None
                : settings.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

            try
            {
                await client.ConnectAsync(host, settings.Port, security, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new InvalidOperationException(
                    $"Could not connect to the mail server {host}:{settings.Port}. {ex.Message}", ex);
            }

            try
            {
                if (settings.UsesMicrosoftSignIn)
                {
                    var accessToken = await microsoftSignInService.GetAccessTokenAsync(settings, cancellationToken);
                    await client.AuthenticateAsync(new SaslMechanismOAuth2(settings.MicrosoftAccount, accessToken), cancellationToken);
                }
                else if (!string.IsNullOrWhiteSpace(settings.Username))
                {
                    await client.AuthenticateAsync(
                        settings.Username.Trim(), smtpSettingsService.DecryptPassword(settings), cancellationToken);
                }
            }
            catch (AuthenticationException ex)
            {
                if (settings.UsesMicrosoftSignIn)
                    microsoftSignInService.ForgetCachedToken();

                throw new InvalidOperationException(
                    $"The mail server {host} refused the sign-in. Check the username and password (or sign in again). {ex.Message}", ex);
            }

            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
