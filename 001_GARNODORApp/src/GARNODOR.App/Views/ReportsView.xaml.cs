using System.Windows;
using System.Windows.Controls;

namespace GARNODOR.App.Views;

/// <summary>
/// 보고서 탭을 모아 보여주는 뷰.
/// </summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// TabControl 탭 전환 시 탭에 있는 보고서 데이터를 리로드한다.
    /// TabControl의 SelectionChanged 이벤트에서 탭이 전환됐을 때 항상 호출됩니다.
    /// </summary>
    private async void ReportsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 자식 탭의 SelectionChanged가 버블링될 수 있으므로 직접 트리거된 경우만 처리
        if (e.OriginalSource != ReportsTabControl) return;

        // Only tabs whose content has an IRefreshableReport DataContext are reloaded; any other
        // tab does nothing. The report reruns on every switch, including returning to a tab
        // already shown.
        if (ReportsTabControl.SelectedItem is TabItem tab &&
            tab.Content is FrameworkElement content &&
            content.DataContext is ViewModels.Reports.IRefreshableReport vm)
        {
            await vm.RunAsync();
        }
    }
}
