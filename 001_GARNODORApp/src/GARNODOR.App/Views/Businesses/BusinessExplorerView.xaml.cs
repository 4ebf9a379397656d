/*
 * Code-behind for a WPF business grid that turns mouse, key and button input into view model calls
 * and opens the modal windows the view model requests. Subscriptions to the view model's
 * BulkEditRequested and SendEmailRequested events follow DataContext changes, so dialogs open only
 * for the view model currently attached. Double-click, Enter and F2 share the same path: set
 * SelectedRow and SelectedBusiness, then run OpenBusinessCommand if it can execute.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GARNODOR.App.ViewModels.Businesses;
using GARNODOR.Core.Entities;

namespace GARNODOR.App.Views.Businesses;

public partial class BusinessExplorerView : UserControl
{
    public BusinessExplorerView()
    {
        InitializeComponent();

        DataContextChanged += BusinessExplorerView_DataContextChanged;
    }

    private void BusinessExplorerView_DataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the replaced view model first stops it from opening dialogs owned by this view
        // after it is no longer bound.
        if (e.OldValue is BusinessExplorerViewModel oldVm)
        {
            oldVm.BulkEditRequested -= OpenBulkEditWindow;
            oldVm.SendEmailRequested -= OpenSendEmailWindow;
        }

        if (e.NewValue is BusinessExplorerViewModel newVm)
        {
            newVm.BulkEditRequested += OpenBulkEditWindow;
            newVm.SendEmailRequested += OpenSendEmailWindow;
        }
    }

    private void OpenSendEmailWindow(Business business)
    {
        var window = new SendEmailWindow(business)
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    private async void OpenBulkEditWindow(int selectedCount)
    {
        if (DataContext is not BusinessExplorerViewModel vm)
        {
            return;
        }

        var window = new BusinessBulkEditWindow(selectedCount)
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog blocks until the window closes; only a confirmed dialog with a non-null
        // Result reaches the bulk edit, and a cancelled one changes nothing.
        var result = window.ShowDialog();

        if (result == true && window.Result != null)
        {
            await vm.ApplyBulkEditAsync(window.Result);
        }
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        // The grid's visual selection and the view model's selection state are both cleared, so
        // the two stay in step.
        BusinessGrid.UnselectAll();

        if (DataContext is BusinessExplorerViewModel vm)
        {
            vm.ClearSelection();
        }
    }

    private void BusinessGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid)
        {
            return;
        }

        // The click source is usually an inner element such as a cell's text, so the walk up the
        // visual tree finds the enclosing row; clicks outside any row yield null and are ignored.
        var clickedRow = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);

        if (clickedRow?.Item is not BusinessExplorerRowViewModel clickedItem)
        {
            return;
        }

        if (DataContext is not BusinessExplorerViewModel vm)
        {
            return;
        }

        // This does not reset all selected rows.
        // It only makes this right-clicked row the current row/selected row.
        vm.SelectRowForContextMenu(clickedItem);

        // This preview handler runs before the grid's own handling, so the row under the pointer
        // is selected and focused before the context menu acts on it.
        clickedRow.IsSelected = true;
        clickedRow.Focus();
        }

    // Return/Enter/F2 opens the selected business record.
    private void BusinessGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Other keys pass through untouched, so normal grid navigation and editing keep working.
        if (e.Key != Key.Enter && e.Key != Key.F2)
        {
            return;
        }

        if (sender is not DataGrid grid)
        {
            return;
        }

        if (grid.SelectedItem is not BusinessExplorerRowViewModel selectedRow)
        {
            return;
        }

        if (DataContext is not BusinessExplorerViewModel vm)
        {
            return;
        }

        // Both properties are set before CanExecute is checked, so the command sees the row that
        // was acted on.
        vm.SelectedRow = selectedRow;
        vm.SelectedBusiness = selectedRow.Business;

        if (vm.OpenBusinessCommand.CanExecute(null))
        {
            vm.OpenBusinessCommand.Execute(null);
        }

        // Marking the key handled stops the grid from also processing Enter, which would otherwise
        // move to the next row.
        e.Handled = true;
    }

    private void BusinessGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid)
        {
            return;
        }

        var row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);

        if (row?.Item is not BusinessExplorerRowViewModel selectedRow)
        {
            return;
        }

        if (DataContext is not BusinessExplorerViewModel vm)
        {
            return;
        }

        vm.SelectedRow = selectedRow;
        vm.SelectedBusiness = selectedRow.Business;

        if (vm.OpenBusinessCommand.CanExecute(null))
        {
            vm.OpenBusinessCommand.Execute(null);
        }

        e.Handled = true;
        }

    /// <summary>
    /// Returns the element itself if it already matches, otherwise climbs through
    /// VisualTreeHelper.GetParent; a null child or reaching the root without a match returns null.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T match)
            {
                return match;
            }

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
