namespace GARNODOR.Core.Entities;

/// <summary>A record of a sign-in or sign-out, kept in the database so it travels with backups.</summary>
public class LoginHistoryEntry
{
    /// <summary>
    /// The timestamp here defaults to local time, unlike the UTC creation dates on the other
    /// entities, so comparing them needs a conversion.
    /// </summary>
    public int Id { get; set; }

    /// <summary>The username that was signed in; for a failed attempt, what was typed.</summary>
    public string Username { get; set; } = "";

    /// <summary>The account's display name, snapshotted at the time.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Login, Logout, or Failed Login.</summary>
    public string EventType { get; set; } = "";

    /// <summary>When it happened, in the local time on this machine.</summary>
    public DateTime TimestampLocal { get; set; } = DateTime.Now;
}
