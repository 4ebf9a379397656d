/*
 * Checks each import record, storing issues on the record itself and also collecting them into one
 * result next to the records. A missing name is the only error. Unreadable key dates, an unknown
 * status or CRM status, a malformed email, postal code or website, and a missing city or province
 * are warnings. Records are returned in the order given, with each record's earlier issues
 * cleared.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Core.Importing.Validation;
using System.Text.RegularExpressions;

namespace GARNODOR.Services.Importing.Validation;

public class ImportValidationService : IImportValidationService
{
    /// <summary>
    /// Canadian postal code shape: letter, digit, letter, an optional space or hyphen, then digit,
    /// letter, digit, ignoring case. For example, K1A 0B1 and k1a-0b1 both pass.
    /// </summary>
    private static readonly Regex CanadianPostalCodeRegex = new(
        "^[ABCEGHJ-NPRSTVXY]\\d[ABCEGHJ-NPRSTV-Z][ -]?\\d[ABCEGHJ-NPRSTV-Z]\\d$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex EmailRegex = new(
        "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public ImportValidationResult Validate(
        IEnumerable<BusinessRecord> records)
    {
        ImportValidationResult result = new();

        foreach (BusinessRecord record in records)
        {
            // Validation changes the record in place: issues are stored on it and CompleteNames
            // runs on it again.
            ValidateRecord(record);

            result.Records.Add(record);

            result.Issues.AddRange(record.ValidationIssues);
        }

        return result;
    }

    private static void ValidateRecord(BusinessRecord record)
    {
        // Clearing first stops repeated validation of the same record from piling up duplicate
        // issues.
        record.ValidationIssues.Clear();

        // The name check below reads BusinessName after this call, and its message also accepts
        // First Name / Last Name for a person.
        record.CompleteNames();

        if (string.IsNullOrWhiteSpace(record.BusinessName))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.BusinessName),
                "A name is required: Business Name, or First Name / Last Name for a person.",
                ValidationSeverity.Error);
        }

        // none of these block the import -- GARNODOR-Pro just won't record a value it can't
        // understand.
        (string FieldName, string? Value)[] keyDateFields =
        {
            (nameof(BusinessRecord.Birthday), record.Birthday),
            (nameof(BusinessRecord.Anniversary), record.Anniversary),
            (nameof(BusinessRecord.RenewalDate), record.RenewalDate)
        };

        foreach ((string FieldName, string? Value) keyDateField in keyDateFields)
        {
            // Only non-blank values are parsed; a blank date is simply treated as absent.
            if (!string.IsNullOrWhiteSpace(keyDateField.Value) &&
                !KeyDateLabels.TryParseDate(keyDateField.Value, out _))
            {
                AddIssue(
                    record,
                    keyDateField.FieldName,
                    $"\"{keyDateField.Value}\" isn't a date GARNODOR-Pro can read (try 2026-03-04 or March 4, 2026); it will be skipped.",
                    ValidationSeverity.Warning);
            }
        }

        if (!string.IsNullOrWhiteSpace(record.Status) &&
            !BusinessStatusCatalog.TryNormalize(record.Status, out _))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.Status),
                $"\"{record.Status}\" isn't a Status GARNODOR-Pro knows ({string.Join(", ", BusinessStatusCatalog.All)}); it will be skipped (new records get Active).",
                ValidationSeverity.Warning);
        }

        if (!string.IsNullOrWhiteSpace(record.CrmStatus) &&
            !CrmStatusCatalog.TryNormalize(record.CrmStatus, out _))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.CrmStatus),
                $"\"{record.CrmStatus}\" isn't a CRM Status GARNODOR-Pro knows ({string.Join(", ", CrmStatusCatalog.All)}); it will be skipped (new records get New).",
                ValidationSeverity.Warning);
        }

        // Email — surface a warning when the format is wrong, without
        // blocking the import.
        if (!string.IsNullOrWhiteSpace(record.Email) &&
            !EmailRegex.IsMatch(record.Email.Trim()))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.Email),
                "Email address format is invalid.",
                ValidationSeverity.Warning);
        }

        // The check accepts only the Canadian shape, so postal codes from other countries also get
        // this warning.
        if (!string.IsNullOrWhiteSpace(record.PostalCode) &&
            !CanadianPostalCodeRegex.IsMatch(record.PostalCode.Trim()))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.PostalCode),
                "Canadian postal code format is invalid.",
                ValidationSeverity.Warning);
        }

        if (!string.IsNullOrWhiteSpace(record.Website) &&
            !IsValidWebsite(record.Website))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.Website),
                "Website URL format is invalid.",
                ValidationSeverity.Warning);
        }

        if (string.IsNullOrWhiteSpace(record.City))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.City),
                "City is missing.",
                ValidationSeverity.Warning);
        }

        if (string.IsNullOrWhiteSpace(record.Province))
        {
            AddIssue(
                record,
                nameof(BusinessRecord.Province),
                "Province is missing.",
                ValidationSeverity.Warning);
        }
    }

    private static bool IsValidWebsite(string website)
    {
        website = website.Trim();

        if (!website.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !website.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            website = "https://" + website;
        }

        return Uri.TryCreate(
                   website,
                   UriKind.Absolute,
                   out Uri? uri)
               &&
               (
                   uri.Scheme == Uri.UriSchemeHttp ||
                   uri.Scheme == Uri.UriSchemeHttps
               );
    }

    /// <summary>
    /// Each issue carries the record's source row number so it can be traced back to the file.
    /// </summary>
    private static void AddIssue(
        BusinessRecord record,
        string fieldName,
        string message,
        ValidationSeverity severity)
    {
        record.ValidationIssues.Add(
            new ValidationIssue
            {
                RowNumber = record.SourceRowNumber,
                FieldName = fieldName,
                Message = message,
                Severity = severity
            });
    }
}
