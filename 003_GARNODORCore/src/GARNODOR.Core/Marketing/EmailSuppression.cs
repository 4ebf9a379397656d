namespace GARNODOR.Core.Marketing;

/// <summary>
/// An email address that must never be sent to, to protect sender reputation (spam complaints,
/// hard bounces). Checked on every campaign recipient refresh so the skip count is visible
/// before launch. Stored in the local database only; never sent to audit storage.
/// </summary>
public class EmailSuppression
{
    public int Id { get; set; }

    public string Email { get; set; } = "";

    /// <summary>Why the address was suppressed, for example "unsubscribed", "bounced", "complaint".</summary>
    public string Reason { get; set; } = "";

    /// <summary>
    /// Set in UTC when the object is constructed, not when the row is saved.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
