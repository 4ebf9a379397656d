/*
 * Builds an HTML footer naming the sender and, when set, the mailing address, then hands it to
 * HtmlFormatting.AppendToEmailContent; a body that already carries an unsubscribe marker passes
 * through unchanged.
 */
using System.Net;

using GARNODOR.Core.Marketing;

using GARNODOR.Core.Settings;



namespace GARNODOR.App.Helpers;



/// <summary>

/// Appends the compliance footer (sender identity, mailing address, and the

/// unsubscribe instruction from <see cref="UnsubscribeLink.FooterInstruction"/>) to an email body.

/// </summary>

public static class ComplianceFooter

{

    public static string Append(string body, SmtpSettings? settings)

    {

        // Returning early keeps a second footer from being added when the body already has the
        // marker.
        if (UnsubscribeLink.HasMarker(body)) return body;



        // A null settings object or a blank FromName falls back to the generic sender name.
        var senderName = !string.IsNullOrWhiteSpace(settings?.FromName) ? settings.FromName : "our organization";

        var address = settings?.MailingAddress ?? "";



        var footer = "<hr style=\"margin-top:24px;border:none;border-top:1px solid #ddd;\"/>"

                   + "<p style=\"font-size:11px;color:#888;margin-top:8px;text-align:center;\">"

                   + "You are receiving this email from " + WebUtility.HtmlEncode(senderName)

                   + (string.IsNullOrWhiteSpace(address) ? "." : ", " + WebUtility.HtmlEncode(address) + ".")

                   + " To stop receiving these emails, " + UnsubscribeLink.FooterInstruction() + ".</p>";



        return HtmlFormatting.AppendToEmailContent(body, footer);

    }

}
