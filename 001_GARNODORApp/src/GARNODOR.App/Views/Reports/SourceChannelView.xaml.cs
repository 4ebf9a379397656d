/*
 * Code-behind for a report view; pressing Enter in the go-to-page box commits its text.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace GARNODOR.App.Views.Reports;

public partial class SourceChannelView : UserControl
{
    public SourceChannelView() => InitializeComponent();

    private void GoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        // Pushes the text to the bound property at once, then stops Enter from routing on.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }
}
