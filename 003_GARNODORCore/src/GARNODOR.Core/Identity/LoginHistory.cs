namespace GARNODOR.Core.Identity;

/// <summary>Event types recorded in LoginHistories (PRD §23.10).</summary>
public static class LoginHistoryEventTypes
{
    /// <summary>
    /// Plain strings. SignedOut and AppClosed are recorded as separate events.
    /// </summary>
    public const string SignedIn = "SignedIn";
    public const string SignedOut = "SignedOut";
    public const string AppClosed = "AppClosed";
}
