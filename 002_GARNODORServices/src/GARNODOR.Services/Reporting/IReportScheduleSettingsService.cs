/*
 * Loads and saves the report schedule settings.
 */
using GARNODOR.Core.Reporting;

namespace GARNODOR.Services.Reporting;

public interface IReportScheduleSettingsService
{
    Task<ReportScheduleSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ReportScheduleSettings settings, CancellationToken cancellationToken = default);
}
