namespace GARNODOR.Services.Marketing.Email;

/// <summary>Running counts reported while a campaign sends.</summary>
public class BulkEmailSendProgress
{
    public int TotalRecipients { get; set; }
    public int Processed { get; set; }
    public int SentCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public string CurrentRecipient { get; set; } = "";
}
