/*
 * Defines the activity type names as string constants, an All list in display order, and a mapping
 * from follow-up types to activity types.
 */
namespace GARNODOR.Core.Crm;

public static class ActivityTypes
{
    public const string System = "System";
    /// <summary>
    /// All can name constants declared below it because const values are fixed at compile time; the
    /// array order, not declaration order, is what callers see.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        System, PhoneCall, Email, DirectMail, Meeting, Note, FollowUp, Task,
        Proposal, Quote, SiteVisit, CustomerWon, CustomerLost, Opportunity, BusinessRecord, Other
    };
    public const string PhoneCall = "Phone Call";
    public const string Email = "Email";
    public const string DirectMail = "Direct Mail";
    public const string Meeting = "Meeting";
    public const string Note = "Note";
    public const string FollowUp = "Follow-up";
    public const string Task = "Task";
    public const string Proposal = "Proposal";
    public const string Quote = "Quote";
    public const string SiteVisit = "Site Visit";
    public const string CustomerWon = "Customer Won";
    public const string CustomerLost = "Customer Lost";
    public const string Opportunity = "Opportunity";
    public const string Other = "Other";
    public const string BusinessRecord = "Business Record";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Call" gives "Phone Call" but "call", null or
    /// anything else falls to "Follow-up".
    /// </summary>
    public static string FromFollowUpType(string? followUpType) => followUpType switch
    {
        "Call" => PhoneCall,
        "Meeting" => Meeting,
        "Task" => Task,
        _ => FollowUp
    };
}
