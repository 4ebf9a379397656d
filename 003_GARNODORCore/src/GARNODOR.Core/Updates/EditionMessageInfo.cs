namespace GARNODOR.Core.Updates;

/// <summary>
/// One parsed in-app edition/licensing message. The shape mirrors
/// <see cref="ReleaseNotesInfo"/>: serializable, no parsing or networking.
/// <para>
/// Display-only and optional. Never put real license or activation keys in <see cref="Message"/>.
/// </para>
/// </summary>
public sealed class EditionMessageInfo
{
    /// <summary>
    /// Optional stable identifier for the message, e.g. "trial-expiring-7-days".
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// Edition or channel the message is for, e.g. Stable, Pilot, Individual, Standard, SME,
    /// Enterprise. Empty or omitted means the message is for every edition.
    /// </summary>
    public string Edition { get; set; } = "";

    /// <summary>
    /// Banner tone, e.g. Info, Warning, or Success. Defaults to Info.
    /// </summary>
    public string Style { get; set; } = "Info";

    /// <summary>Primary banner text shown to the user.</summary>
    public string? Message { get; set; }

    /// <summary>
    /// Optional expiry. Omit for no expiry.
    /// </summary>
    public DateTime? EndsAt { get; set; }

    /// <summary>
    /// Optional follow-up link the banner opens in the browser, e.g. a renewal page.
    /// </summary>
    public string? Link { get; set; }

    /// <summary>Display text for the link.</summary>
    public string? LinkText { get; set; }
}
