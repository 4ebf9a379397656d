/*
 * Suggests which import field each source column fills by scoring the column name against every
 * field's synonyms, display name and key. Names are normalized first. A match scores 1.0 when
 * exact, 0.90 when one name contains the other as a term, and Levenshtein similarity otherwise.
 * The highest score across all fields wins, and a column scoring 0.85 or more is marked
 * auto-mapped. The three Other fields take their display names from CustomFieldLabels before each
 * mapping run.
 */
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Importing.Mapping;

public class ColumnMappingService : IColumnMappingService
{
    /// <summary>
    /// Overwrites DisplayName for Other1 to Other3 on the list this service holds, on every call.
    /// The display name is also a match candidate, so a custom label such as "Account Manager" lets
    /// a column with that heading map to its Other field.
    /// </summary>
    private void ApplyCustomFieldLabels()
    {
        foreach (var field in fields)
        {
            field.DisplayName = field.FieldKey switch
            {
                "Other1" => CustomFieldLabels.Current.Other1,
                "Other2" => CustomFieldLabels.Current.Other2,
                "Other3" => CustomFieldLabels.Current.Other3,
                _ => field.DisplayName
            };
        }
    }

    /// <summary>
    /// AvailableFields is the very list this service holds, with the blank-key skip entry first.
    /// </summary>
    public ImportMappingResult MapColumns(IEnumerable<PreviewColumn> sourceColumns)
    {
        ApplyCustomFieldLabels();
        var mapping = new ImportMappingResult { AvailableFields = fields };

        foreach (var column in sourceColumns)
        {
            var best = FindBestMatch(column.Name);
            // Every column gets its best guess, even a weak one. A column that scores above 0
            // against nothing gets a null target and 0 confidence.
            mapping.Columns.Add(new ColumnMappingResult
            {
                SourceColumn      = column.Name,
                TargetFieldKey    = best.field?.FieldKey,
                TargetDisplayName = best.field?.DisplayName,
                Confidence        = best.confidence,
                IsAutoMapped      = best.confidence >= 0.85
            });
        }
        return mapping;
    }

    private (ImportFieldDefinition? field, double confidence) FindBestMatch(string sourceColumn)
    {
        // A column name that normalizes to empty scores 0 against every candidate and so stays
        // unmapped.
        var normalized = Normalize(sourceColumn);
        ImportFieldDefinition? best  = null;
        // Starting at 0 means only a score above zero can pick a field.
        double bestScore = 0;

        foreach (var field in fields)
        {
            // Skips the skip entry, whose key is empty, so it is never suggested.
            if (string.IsNullOrEmpty(field.FieldKey)) continue;
            // Each field is tried under every synonym plus its display name and its key. For
            // example, the key BusinessName normalizes to "businessname", so a column headed
            // "BusinessName" matches it exactly.
            var candidates = field.Synonyms.Append(field.DisplayName).Append(field.FieldKey);
            foreach (var candidate in candidates)
            {
                var score = Score(normalized, Normalize(candidate));
                // Strict greater-than, so when two fields tie the earlier field in the list keeps
                // the match.
                if (score > bestScore) { bestScore = score; best = field; }
            }
        }
        return (best, bestScore);
    }

    /// <summary>
    /// Lowercases the value, drops everything except letters, digits and whitespace, and does one
    /// pass replacing double spaces. For example, "E-Mail  Address" becomes "email address".
    /// </summary>
    private static string Normalize(string value) =>
        new string(value.Trim().ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray())
        .Replace("  ", " ");

    /// <summary>
    /// For example, "Business Phone" contains the term "phone" and scores 0.90 for Phone. "emial"
    /// against "email" has edit distance 2 over length 5, giving 0.6, which is below the 0.85
    /// auto-map line.
    /// </summary>
    private static double Score(string source, string target)
    {
        if (source == target)             return 1.0;
        if (ContainsTerm(source, target) ||
            ContainsTerm(target, source))  return 0.90;

        var dist = LevenshteinDistance(source, target);
        var max  = Math.Max(source.Length, target.Length);
        return max == 0 ? 0 : 1.0 - ((double)dist / max);
    }

    // A short term ("x", "ig", "tel") counts only as a whole word; a longer one also inside a word ("BusinessPhone").
    private static bool ContainsTerm(string text, string term) =>
        term.Length > 3 ? text.Contains(term) : (" " + text + " ").Contains(" " + term + " ");

    /// <summary>
    /// Full-matrix edit distance in which an insertion, deletion or substitution each costs 1.
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        var dp = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) dp[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) dp[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost);
            }
        return dp[a.Length, b.Length];
    }

    // Business + Person central fields
    private readonly List<ImportFieldDefinition> fields = new()
    {
        new ImportFieldDefinition { FieldKey = "",                DisplayName = "-- Skip this column --", IsRequired = false, Synonyms = new List<string>() },
        new ImportFieldDefinition { FieldKey = "BusinessName",    DisplayName = "Business Name",          IsRequired = false, Synonyms = new List<string> { "business name", "company", "company name", "organization", "organisation", "legal name", "trade name", "name" } },
        new ImportFieldDefinition { FieldKey = "FirstName",       DisplayName = "First Name",             Synonyms = new List<string> { "first name", "firstname", "given name", "forename", "fname" } },
        new ImportFieldDefinition { FieldKey = "LastName",        DisplayName = "Last Name",              Synonyms = new List<string> { "last name", "lastname", "surname", "family name", "lname" } },
        new ImportFieldDefinition { FieldKey = "RecordType",      DisplayName = "Record Type (Business or Person)", Synonyms = new List<string> { "record type", "client type", "customer type", "contact type", "entity type" } },
        new ImportFieldDefinition { FieldKey = "Status",          DisplayName = "Status",                 Synonyms = new List<string> { "status", "business status", "operating status", "company status" } },
        new ImportFieldDefinition { FieldKey = "CrmStatus",       DisplayName = "CRM Status",             Synonyms = new List<string> { "crm status", "crmstatus", "crm stage", "lead status", "lead stage" } },
        new ImportFieldDefinition { FieldKey = "Birthday",        DisplayName = "Birthday",               Synonyms = new List<string> { "birthday", "birth date", "birthdate", "date of birth", "dob", "born" } },
        new ImportFieldDefinition { FieldKey = "Anniversary",     DisplayName = "Anniversary",            Synonyms = new List<string> { "anniversary", "anniversary date", "home purchase date", "closing date", "purchase date", "wedding anniversary" } },
        new ImportFieldDefinition { FieldKey = "RenewalDate",     DisplayName = "Renewal Date",           Synonyms = new List<string> { "renewal", "renewal date", "policy renewal", "mortgage renewal", "contract renewal", "expiry date", "expiration date", "maturity date", "term end" } },
        new ImportFieldDefinition { FieldKey = "Address",         DisplayName = "Street Address",         Synonyms = new List<string> { "address", "street", "street address", "mailing address", "business address", "location" } },
        new ImportFieldDefinition { FieldKey = "City",            DisplayName = "City",                   Synonyms = new List<string> { "city", "town", "municipality", "locality" } },
        new ImportFieldDefinition { FieldKey = "Province",        DisplayName = "Province",               Synonyms = new List<string> { "province", "prov", "state", "region" } },
        new ImportFieldDefinition { FieldKey = "PostalCode",      DisplayName = "Postal Code",            Synonyms = new List<string> { "postal code", "postcode", "zip", "zip code", "postal" } },
        new ImportFieldDefinition { FieldKey = "Phone",           DisplayName = "Phone",                  Synonyms = new List<string> { "phone", "phone number", "telephone", "tel", "contact number" } },
        new ImportFieldDefinition { FieldKey = "Email",           DisplayName = "Email",                  Synonyms = new List<string> { "email", "email address", "e-mail", "mail" } },
        new ImportFieldDefinition { FieldKey = "Website",         DisplayName = "Website",                Synonyms = new List<string> { "website", "web site", "url", "domain", "site" } },
        new ImportFieldDefinition { FieldKey = "Industry",        DisplayName = "Industry",               Synonyms = new List<string> { "industry", "category", "sector", "business category", "business type" } },
        new ImportFieldDefinition { FieldKey = "RegistrationDate", DisplayName = "Registration Date",      Synonyms = new List<string> { "registration date", "registered date", "incorporation date", "created date", "date registered" } },
        new ImportFieldDefinition { FieldKey = "BusinessNumber",  DisplayName = "Business Number",        Synonyms = new List<string> { "business number", "bn", "cra business number", "gst number", "business no", "business #" } },
        new ImportFieldDefinition { FieldKey = "CorporationNumber", DisplayName = "Corporation Number",   Synonyms = new List<string> { "corporation number", "corp number", "corporation no", "corp no", "corporation #", "registry number" } },
        new ImportFieldDefinition { FieldKey = "Country",         DisplayName = "Country",                Synonyms = new List<string> { "country", "nation" } },
        new ImportFieldDefinition { FieldKey = "ContactPerson",   DisplayName = "Contact Person",         Synonyms = new List<string> { "contact", "contact person", "contact name", "attention", "attn" } },
        new ImportFieldDefinition { FieldKey = "MobileNo",        DisplayName = "Mobile No.",             Synonyms = new List<string> { "mobile", "mobile no", "mobile number", "cell", "cell phone", "cell number" } },
        new ImportFieldDefinition { FieldKey = "FaxNo",           DisplayName = "Fax No.",                Synonyms = new List<string> { "fax", "fax no", "fax number", "facsimile" } },
        new ImportFieldDefinition { FieldKey = "Other1",          DisplayName = "Other 1",                Synonyms = new List<string> { "other 1", "other1" } },
        new ImportFieldDefinition { FieldKey = "Other2",          DisplayName = "Other 2",                Synonyms = new List<string> { "other 2", "other2" } },
        new ImportFieldDefinition { FieldKey = "Other3",          DisplayName = "Other 3",                Synonyms = new List<string> { "other 3", "other3" } },
        new ImportFieldDefinition { FieldKey = "YouTube",         DisplayName = "YouTube",                Synonyms = new List<string> { "youtube", "youtube url", "youtube channel" } },
        new ImportFieldDefinition { FieldKey = "Facebook",        DisplayName = "Facebook",               Synonyms = new List<string> { "facebook", "facebook url", "facebook page" } },
        new ImportFieldDefinition { FieldKey = "WhatsApp",        DisplayName = "WhatsApp",               Synonyms = new List<string> { "whatsapp", "whats app", "whatsapp number" } },
        new ImportFieldDefinition { FieldKey = "Instagram",       DisplayName = "Instagram",              Synonyms = new List<string> { "instagram", "instagram url", "instagram handle", "ig" } },
        new ImportFieldDefinition { FieldKey = "XTwitter",        DisplayName = "X (Twitter)",            Synonyms = new List<string> { "x", "twitter", "x twitter", "twitter handle", "x handle" } },
        new ImportFieldDefinition { FieldKey = "LinkedIn",        DisplayName = "LinkedIn",               Synonyms = new List<string> { "linkedin", "linkedin url", "linkedin page" } },
        new ImportFieldDefinition { FieldKey = "TikTok",          DisplayName = "TikTok",                 Synonyms = new List<string> { "tiktok", "tik tok", "tiktok handle" } },
        new ImportFieldDefinition { FieldKey = "WeChat",          DisplayName = "WeChat",                 Synonyms = new List<string> { "wechat", "we chat", "wechat id" } },
        new ImportFieldDefinition { FieldKey = "Threads",         DisplayName = "Threads",                Synonyms = new List<string> { "threads", "threads handle", "threads url" } },
    };
}
