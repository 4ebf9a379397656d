/*
 * Opens a campaign's detail window from the campaign grid when a row is double-clicked or Enter or
 * F2 is pressed, and commits the go-to-page box on Enter. Both grid handlers go through
 * ShowCampaignDetailAsync, which loads the detail through the view model.
 */
using GARNODOR.App.Helpers;
using GARNODOR.App.ViewModels.Reports;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.Services.Reporting;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace GARNODOR.App.Views.Reports;

public partial class CampaignPerformanceView : UserControl
{
    public CampaignPerformanceView() => InitializeComponent();

    private void GoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        // Pushes the typed text to the bound property right away, then marks Enter handled.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }

    private async void CampaignsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks outside a row, such as on a header or empty grid area, are ignored.
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(e.OriginalSource as DependencyObject) is null) return;
        if (sender is DataGrid grid && grid.SelectedItem is CampaignPerformanceRow row)
            await ShowCampaignDetailAsync(row);
    }

    private async void CampaignsGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.F2)) return;
        if (sender is not DataGrid grid || grid.SelectedItem is not CampaignPerformanceRow row) return;
        e.Handled = true;
        await ShowCampaignDetailAsync(row);
    }

    private async Task ShowCampaignDetailAsync(CampaignPerformanceRow row)
    {
        // If the expected view model is missing, nothing loads and nothing is shown.
        if (DataContext is not CampaignPerformanceViewModel vm) return;
        CampaignDetailData? detail = await vm.LoadCampaignDetailAsync(row.CampaignId);
        // A null result gives a warning that names the campaign instead of opening a window.
        if (detail is null)
        {
            ModernDialogWindow.ShowWarning("Campaign Not Found",
                $"\"{row.CampaignName}\" could not be loaded -- it may have been deleted.");
            return;
        }
        CampaignDetailWindow.Show(detail.Campaign, detail.Recipients, detail.OpenEvents);
    }
}
