using System.Windows.Controls;

namespace GARNODOR.App.Views;

/// <summary>
/// 검색 뷰. 코드비하인드는 의도적으로 작게 유지한다 (MVVM).
/// </summary>
public partial class SearchView : UserControl
{
    public SearchView()
    {
        // Only builds the controls declared in the XAML; this view has no other code-behind logic.
        InitializeComponent();
    }
}
