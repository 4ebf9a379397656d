namespace GARNODOR.Services.Marketing.Email;

public class RemoteOpenEventDto
{
    /// <summary>
    /// EventId is the paging cursor for opens; sync sorts and advances by it.
    /// </summary>
    public long EventId { get; set; }
    public string Token { get; set; } = "";
    public DateTime OpenedAtUtc { get; set; }
    public string IpAddress { get; set; } = "";
    public string UserAgent { get; set; } = "";
}
