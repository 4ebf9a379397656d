/*
 * Copies one stored sign-in event into a read-only table row and formats its event name and local
 * timestamp for display.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.App.ViewModels.Identity;

public class LoginHistoryRowViewModel
{
    public LoginHistoryRowViewModel(LoginHistoryEntry entry)
    {
        Username = entry.Username;
        DisplayName = entry.DisplayName;
        EventType = entry.EventType;
        TimestampLocal = entry.TimestampLocal;
    }

    public string? Username { get; }
    public string DisplayName { get; }
    public string EventType { get; }
    public DateTime TimestampLocal { get; }

    /// <summary>
    /// Any value other than SignedOut or AppClosed, unknown ones included, reads as Logged In.
    /// </summary>
    public string EventDisplay => EventType switch
    {
        "SignedOut" => "Signed Out",
        "AppClosed" => "App Closed",
        _ => "Logged In"
    };

    public string TimestampDisplay => TimestampLocal.ToString("g");
}
