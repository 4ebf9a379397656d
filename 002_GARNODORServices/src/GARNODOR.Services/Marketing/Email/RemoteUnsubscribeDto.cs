namespace GARNODOR.Services.Marketing.Email;

public class RemoteUnsubscribeDto
{
    /// <summary>
    /// Id is the unsubscribe paging cursor, kept apart from open event ids.
    /// </summary>
    public long Id { get; set; }
    public string Token { get; set; } = "";
    public DateTime UnsubscribedAtUtc { get; set; }
}
