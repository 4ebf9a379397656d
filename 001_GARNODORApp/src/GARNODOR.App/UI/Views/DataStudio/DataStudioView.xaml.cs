/*
 * Code-behind for the data studio control, handling Enter in three text boxes. One box runs the
 * view model's go-to-template command. The other two push their typed page numbers into their
 * bindings at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GARNODOR.App.ViewModels.DataStudio;

namespace GARNODOR.App.Views.DataStudio;

public partial class DataStudioView : UserControl
{
    public DataStudioView()
    {
        InitializeComponent();
    }

    private void GoToTemplateTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is ignored unless the DataContext is a DataStudioViewModel and its command can
        // execute.
        if (DataContext is DataStudioViewModel vm && vm.GoToTemplateCommand.CanExecute(null))
        {
            vm.GoToTemplateCommand.Execute(null);
        }
    }

    /// <summary>Commits the typed recent-activity page on Enter — it binds by LostFocus.</summary>
    private void RecentActivityGoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box)
        {
            return;
        }

        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Marking Enter handled stops it from going further once the page has been committed.
        e.Handled = true;
    }

    /// <summary>Commits the typed import-sessions page on Enter — it binds by LostFocus.</summary>
    private void ImportSessionsGoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box)
        {
            return;
        }

        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }
}
