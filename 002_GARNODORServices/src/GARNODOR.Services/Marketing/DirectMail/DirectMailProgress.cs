namespace GARNODOR.Services.Marketing.DirectMail;

/// <summary>
/// Progress snapshot for a direct-mail run; CurrentRecipient starts empty, not null.
/// </summary>
public class DirectMailProgress
{
    public int TotalRecipients { get; set; }
    public int Processed { get; set; }
    public int SuccessCount { get; set; }
    public string CurrentRecipient { get; set; } = "";
}
