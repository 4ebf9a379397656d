/*
 * Exposes RunAsync so callers can run a report and await it.
 */
using System.Threading.Tasks;

namespace GARNODOR.App.ViewModels.Reports;

public interface IRefreshableReport
{
    Task RunAsync();
}
