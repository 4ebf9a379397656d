namespace GARNODOR.Core.Marketing;

/// <summary>
/// One HTML-view query rule from the Marketing tab ("Send if Status is ...",
/// "Do not Send if CRM Status is ...").
/// </summary>
public sealed record StatusCrmRule(string Action, string Status, string CrmStatus)
{
    /// <summary>
    /// Allows tests Action against Send exactly, so any other action text behaves as an exclusion,
    /// not just DoNotSend.
    /// </summary>
    public const string Send = "Send";
    /// <summary>
    /// Matching is ordinal and case-sensitive; a null record value compares as an empty string.
    /// </summary>
    public const string DoNotSend = "Do not Send";

    /// <summary>True when the record's Status and CRM status both match this rule's filters.</summary>
    public bool Matches(string status, string crmStatus) =>
        string.Equals(status ?? "", Status, StringComparison.Ordinal)
        && string.Equals(crmStatus ?? "", CrmStatus, StringComparison.Ordinal);

    /// <summary>
    /// True when the rule permits sending to a record with these field values: a Send rule
    /// matches only the rows that pass, a Do not Send rule matches only the rows to exclude.
    /// </summary>
    public bool Allows(string status, string crmStatus) =>
        Action == Send ? Matches(status, crmStatus) : !Matches(status, crmStatus);

    /// <summary>Readable one-liner in the view's own wording.</summary>
    public string Describe() => $"{Action} if Status is {Status} and CRM Status is {CrmStatus}";
}
