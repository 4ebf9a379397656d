/*
 * Result of one tracking sync: success, user-facing message, new open and unsubscribe counts.
 */
namespace GARNODOR.Services.Marketing.Email;

public class TrackingSyncResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public int NewOpensRecorded { get; set; }
    public int NewUnsubscribesRecorded { get; set; }
}
