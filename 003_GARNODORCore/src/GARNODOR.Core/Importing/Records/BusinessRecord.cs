using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Validation;

namespace GARNODOR.Core.Importing.Records;

public class BusinessRecord
{
    public int SourceRowNumber { get; set; }

    public string BusinessName { get; set; } = "";

    /// <summary>
    /// Business | Person. Imports usually leave it empty; CompleteNames derives it from the
    /// person name fields (First + Last), defaulting to Business.
    /// </summary>
    public string RecordType { get; set; } = "";

    public string FirstName { get; set; } = "";

    public string LastName { get; set; } = "";

    public string Birthday { get; set; } = "";

    public string Anniversary { get; set; } = "";

    public string RenewalDate { get; set; } = "";

    public bool IsPerson => RecordTypes.IsPerson(RecordType);

    /// <summary>
    /// Normalizes RecordType, then for people fills the names: Business Name composed as
    /// "First Last" when either name is given, otherwise First and Last split from Business Name.
    /// </summary>
    public void CompleteNames()
    {
        // Whitespace-only names count as absent. This is computed before the trims below and
        // drives both the type fallback and the branch further down.
        var anyPerson = !string.IsNullOrWhiteSpace(FirstName) || !string.IsNullOrWhiteSpace(LastName);
        // Fallback passed to Normalize: Person only when a name is given and BusinessName is
        // blank. First "Ann" with BusinessName "" gives Person, but with BusinessName "Acme" it
        // gives Business.
        var fallbackType = anyPerson && string.IsNullOrWhiteSpace(BusinessName)
            ? "Person"
            : "Business";

        RecordType = RecordTypes.Normalize(RecordType, fallbackType);

        // Business records keep all three name fields exactly as imported, untrimmed.
        if (!IsPerson)
        {
            return;
        }

        FirstName = FirstName.Trim();
        LastName = LastName.Trim();

        // Given names win: any existing BusinessName is overwritten by the composed name.
        if (anyPerson)
        {
            BusinessName = RecordTypes.ComposeName(FirstName, LastName);
            return;
        }

        // A person with no names and a blank BusinessName is left with all three empty.
        if (!string.IsNullOrWhiteSpace(BusinessName))
        {
            var split = RecordTypes.SplitName(BusinessName);
            FirstName = split.Item1;
            LastName = split.Item2;
            // Recomposed from the split parts so BusinessName takes the same form as in the branch
            // above.
            BusinessName = RecordTypes.ComposeName(FirstName, LastName);
        }
    }

    /// <summary>
    /// The key dates that parse as real dates: birthday, anniversary and renewal. Each carries
    /// whether the event recurs yearly. Invalid date values are simply skipped.
    /// </summary>
    public IEnumerable<(string Label, DateTime On, bool Recurring)> KeyDates()
    {
        // Lazy iterator that parses again on every enumeration. Order is always Birthday,
        // Anniversary, Renewal, and only Renewal is non-recurring.
        if (KeyDateLabels.TryParseDate(Birthday, out var birthday)) yield return ("Birthday", birthday, true);
        if (KeyDateLabels.TryParseDate(Anniversary, out var anniversary)) yield return ("Anniversary", anniversary, true);
        if (KeyDateLabels.TryParseDate(RenewalDate, out var renewal)) yield return ("Renewal", renewal, false);
    }

    public string Address { get; set; } = "";

    public string City { get; set; } = "";

    public string Province { get; set; } = "";

    public string PostalCode { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Email { get; set; } = "";

    public string RegistrationDate { get; set; } = "";

    public string BusinessNumber { get; set; } = "";

    public string Website { get; set; } = "";

    public string Industry { get; set; } = "";

    public string Country { get; set; } = "";

    public string Status { get; set; } = "";

    public string CrmStatus { get; set; } = "";

    public string ContactPerson { get; set; } = "";

    public string MobileNo { get; set; } = "";

    public string FaxNo { get; set; } = "";

    public string Other1 { get; set; } = "";

    public string Other2 { get; set; } = "";

    public string Other3 { get; set; } = "";

    public string YouTube { get; set; } = "";

    public string Facebook { get; set; } = "";

    public string WhatsApp { get; set; } = "";

    public string Instagram { get; set; } = "";

    public string XTwitter { get; set; } = "";

    public string LinkedIn { get; set; } = "";

    public string TikTok { get; set; } = "";

    public string WeChat { get; set; } = "";

    public string Threads { get; set; } = "";

    public string CorporationNumber { get; set; } = "";

    public List<ValidationIssue> ValidationIssues { get; set; } = new();

    /// <summary>
    /// Evaluated on every access from the current issue list, so issues added later are reflected.
    /// </summary>
    public bool HasErrors => ValidationIssues.Any(x => x.Severity == ValidationSeverity.Error);

    public bool HasWarnings => ValidationIssues.Any(x => x.Severity == ValidationSeverity.Warning);
}
