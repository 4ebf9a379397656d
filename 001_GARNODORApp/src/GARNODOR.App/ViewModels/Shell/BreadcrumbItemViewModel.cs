/*
 * Plain data for one breadcrumb entry: its title, page key and current flag.
 */
namespace GARNODOR.App.ViewModels.Shell;

public class BreadcrumbItemViewModel
{
    public string Title { get; set; } = "";

    public string PageKey { get; set; } = "";

    public bool IsCurrent { get; set; }
}
