/*
 * Background dispatcher for scheduled email campaigns, with events for each campaign dispatched or
 * failed.
 */
using GARNODOR.Core.Marketing;

namespace GARNODOR.Services.Marketing.Email;

public interface IScheduledCampaignDispatcherService
{
    void Start();
    void Stop();
    event Action<EmailCampaign>? CampaignDispatched;
    event Action<EmailCampaign, Exception>? CampaignDispatchFailed;
}
