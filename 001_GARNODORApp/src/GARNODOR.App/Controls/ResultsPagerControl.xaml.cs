using System.Windows.Controls;

namespace GARNODOR.App.Controls;

/// <summary>
/// The pager under a paged list: first/previous/next/last, go-to-page and page size. Its DataContext is the
/// list's <see cref="GARNODOR.App.ViewModels.PagerViewModel"/>.
/// </summary>
public partial class ResultsPagerControl : UserControl
{
    public ResultsPagerControl()
    {
        InitializeComponent();
    }
}
