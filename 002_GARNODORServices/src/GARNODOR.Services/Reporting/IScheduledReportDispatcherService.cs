/*
 * Background dispatcher for scheduled reports, with events for each report dispatched or failed.
 */
namespace GARNODOR.Services.Reporting;

public interface IScheduledReportDispatcherService
{
    void Start();
    void Stop();
    event Action<string>? ReportDispatched;
    event Action<string, Exception>? ReportDispatchFailed;
}
