/*
 * Shows the monthly won/lost trend report; its one handler lets Enter in the go-to-page box commit
 * the typed page at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GARNODOR.App.ViewModels.Reports;
using GARNODOR.App.Views.Dialogs;

namespace GARNODOR.App.Views.Reports;

public partial class WonLostMonthlyTrendView : UserControl
{
    public WonLostMonthlyTrendView()
    {
        InitializeComponent();
    }

    private void GoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox textBox)
        {
            return;
        }

        // This pushes the typed text to the bound source without waiting for focus to leave the
        // box; it does nothing if the box has no binding.
        textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }
}
