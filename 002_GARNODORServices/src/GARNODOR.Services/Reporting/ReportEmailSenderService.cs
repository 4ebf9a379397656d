/*
 * Emails a report as an Excel attachment and logs each outcome. It first resolves recipients from
 * the saved preferences through ReportRecipientParser, then loads SMTP settings, builds the
 * workbook, and sends one message to all recipients. On success it appends a success record to the
 * send history; RecordFailureAsync appends the failure record. Missing recipients, unconfigured
 * SMTP, or an exception while building, sending or logging success each return a failed
 * ReportSendResult rather than throwing.
 */
using GARNODOR.Core.Reporting;
using GARNODOR.Core.Settings;
using GARNODOR.Services.Export;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Settings;

namespace GARNODOR.Services.Reporting;

/// <summary>
/// Sends a generated report as an Excel attachment, using the user's saved recipients and the global SMTP
/// settings, and records the attempt to the report send history.
/// </summary>
public sealed class ReportEmailSenderService : IReportEmailSenderService
{
    private readonly IUserPreferencesService userPreferencesService;
    private readonly ISmtpSettingsService smtpSettingsService;
    private readonly IEmailDeliveryService emailDeliveryService;
    private readonly IDataExportService dataExportService;
    private readonly IReportSendHistoryService sendHistoryService;

    /// <summary>Creates the report email sender.</summary>
    public ReportEmailSenderService(
        IUserPreferencesService userPreferencesService,
        ISmtpSettingsService smtpSettingsService,
        IEmailDeliveryService emailDeliveryService,
        IDataExportService dataExportService,
        IReportSendHistoryService sendHistoryService)
    {
        this.userPreferencesService = userPreferencesService;
        this.smtpSettingsService = smtpSettingsService;
        this.emailDeliveryService = emailDeliveryService;
        this.dataExportService = dataExportService;
        this.sendHistoryService = sendHistoryService;
    }

    /// <inheritdoc />
    public async Task<ReportSendResult> SendReportAsync<TRow>(
        string reportType,
        string reportDisplayName,
        string fileNamePrefix,
        IReadOnlyList<TRow> rows,
        IReadOnlyList<ExportColumn<TRow>> columns,
        string triggeredBy,
        string dateRangeDescription,
        CancellationToken cancellationToken = default)
    {
        // Captured once so the file-name stamp, the body's "generated" time and the history's
        // SentAtLocal all show the same local instant.
        DateTime nowLocal = DateTime.Now;

        // Recipients resolve fresh at send time — one shared list for every report
        var preferences = await this.userPreferencesService.LoadAsync(cancellationToken);
        // Parse returns an empty list for null or blank text, and also when no entry contains an
        // '@'.
        IReadOnlyList<string> recipients = ReportRecipientParser.Parse(preferences.ReportRecipientEmails);

        // Checked before SMTP settings are loaded, so with no recipients SMTP is never read and
        // this message takes precedence over the SMTP one.
        if (recipients.Count == 0)
        {
            return await this.RecordFailureAsync(
                reportType, nowLocal, triggeredBy, recipients, rows.Count,
                "No recipient emails are configured under Settings > Report Email Recipients.",
                cancellationToken);
        }

        SmtpSettings smtp = await this.smtpSettingsService.LoadAsync(cancellationToken);

        // Reached only with at least one recipient; the failure record keeps that recipient list.
        if (!smtp.IsConfigured)
        {
            return await this.RecordFailureAsync(
                reportType, nowLocal, triggeredBy, recipients, rows.Count,
                "Outgoing email (SMTP) is not configured under Settings.",
                cancellationToken);
        }

        // The prefix is followed by the local date with no time, so two sends on the same day
        // produce the same file name.
        string fileName = $"{fileNamePrefix}-{nowLocal:yyyyMMdd}.xlsx";

        // The try block covers the export, the send and the success-history append, so an
        // exception from any of these becomes a failure record.
        try
        {
            byte[] excelBytes = await this.dataExportService.BuildExcelBytesAsync(rows, columns, reportDisplayName, cancellationToken);

            var attachment = new EmailAttachment(fileName, excelBytes,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

            string body = $"<p>Attached is the <strong>{reportDisplayName}</strong> report from {GARNODOR.Core.Licensing.AppEditionInfo.ProductName}, covering <strong>{dateRangeDescription}</strong>, generated {nowLocal:MMMM d, yyyy h:mm tt}.</p>";

            // Only an exact "Schedule" trigger, ignoring case, adds the footer about changing the
            // schedule; other triggers get only the first paragraph.
            if (string.Equals(triggeredBy, "Schedule", StringComparison.OrdinalIgnoreCase))
            {
                body += "<p style=\"color:#64748b;font-size:13px;\">This is an automatically scheduled report. You can change or turn off its schedule from the Reports page in " + GARNODOR.Core.Licensing.AppEditionInfo.ProductName + ".</p>";
            }

            // One call carries every recipient and the single attachment; the subject is the
            // display name plus " Report".
            await this.emailDeliveryService.SendToManyAsync(
                smtp, recipients, reportDisplayName + " Report", body, cancellationToken, attachment);

            await this.sendHistoryService.AppendAsync(new ReportSendRecord
            {
                ReportType = reportType,
                SentAtLocal = nowLocal,
                TriggeredBy = triggeredBy,
                Recipients = recipients.ToList(),
                Success = true,
                ErrorMessage = null,
                RowCount = rows.Count,
                FileName = fileName
            }, cancellationToken);

            return new ReportSendResult { Success = true, Recipients = recipients };
        }
        catch (Exception ex)
        {
            // catch (Exception) also catches cancellation, so a cancelled send is logged as a
            // failure with that exception's message.
            return await this.RecordFailureAsync(
                reportType, nowLocal, triggeredBy, recipients, rows.Count, ex.Message, cancellationToken);
        }
    }

    /// <summary>Appends a failure history entry and returns a failed <see cref="ReportSendResult" />.</summary>
    private async Task<ReportSendResult> RecordFailureAsync(
        string reportType,
        DateTime nowLocal,
        string triggeredBy,
        IReadOnlyList<string> recipients,
        int rowCount,
        string errorMessage,
        CancellationToken cancellationToken)
    {
        // Failure records always carry an empty FileName because no file is recorded as delivered,
        // and ToList stores a separate copy of the recipient list.
        await this.sendHistoryService.AppendAsync(new ReportSendRecord
        {
            ReportType = reportType,
            SentAtLocal = nowLocal,
            TriggeredBy = triggeredBy,
            Recipients = recipients.ToList(),
            Success = false,
            ErrorMessage = errorMessage,
            RowCount = rowCount,
            FileName = ""
        }, cancellationToken);

        return new ReportSendResult { Success = false, ErrorMessage = errorMessage, Recipients = recipients };
    }
}

/// <summary>
/// Reads the user's report-recipient setting (a comma/semicolon separated list saved in their preferences)
/// into the recipient list the report sender uses.
/// </summary>
public static class ReportRecipientParser
{
    /// <summary>
    /// Splits, trims and dedupes the raw recipient text, keeping only entries that contain an '@'.
    /// Empty/garbage entries are dropped silently — the caller surfaces an empty result as
    /// "no recipients configured".
    /// </summary>
    public static IReadOnlyList<string> Parse(string raw)
    {
        // Null, empty or whitespace-only settings give an empty list, which the sender reports as
        // "no recipients configured".
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        // Take an input holding a blank entry, a bare name without '@', and one address written
        // twice in different case. The split removes the blank entry and trims the rest, the '@'
        // filter drops the bare name, and the case-insensitive Distinct keeps the address once, in
        // its first spelling.
        return raw
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(entry => entry.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
