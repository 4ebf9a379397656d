/*
 * Code-behind for the dashboard: the at-risk opportunities grid and the follow-up list respond to
 * double-click, Enter or F2 on the selected item. Opportunities are opened in a modal editor here
 * and saved through IOpportunityService, with services taken from App.Host, after which the
 * dashboard view model reloads. Follow-up rows are passed to DashboardViewModel by business Id,
 * and the four go-to-page text boxes commit their text on Enter.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using GARNODOR.Services.Identity;
using GARNODOR.App.Services;
using GARNODOR.Services.Opportunities;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.App.Views.Opportunities;
using GARNODOR.App.ViewModels;
using GARNODOR.App.ViewModels.Dashboard;
using GARNODOR.App.Helpers;
using MessageBox = System.Windows.MessageBox; namespace GARNODOR.App.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Set while the editor dialog is up so a second double-click or key press opens no other
    /// editor; cleared in finally.
    /// </summary>
    private bool isEditorOpen;

    public DashboardView()
    {
        InitializeComponent();
    }

    private void AtRiskGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only open on a real row, not header/column-divider clicks.
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(e.OriginalSource as DependencyObject) == null)
        {
            return;
        }

        // The opened item is the grid's SelectedItem; the row check above only filters out header
        // and divider clicks.
        if (sender is DataGrid grid && grid.SelectedItem is AtRiskOpportunityRow row)
        {
            _ = OpenOpportunityAsync(row.OpportunityId);
        }
    }

    private void AtRiskGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and F2 are marked handled only when a row is selected and opened, so with nothing
        // selected the key keeps its default DataGrid behaviour.
        if (e.Key == Key.Return || e.Key == Key.F2)
        {
            if (sender is DataGrid grid && grid.SelectedItem is AtRiskOpportunityRow row)
            {
                _ = OpenOpportunityAsync(row.OpportunityId);
                e.Handled = true;
            }
        }
    }

    private void FollowUpList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (VisualTreeHelpers.FindAncestorOrSelf<ListBoxItem>(e.OriginalSource as DependencyObject) == null)
        {
            return;
        }

        // Follow-up rows are opened by the view model through BusinessId; nothing happens when
        // DataContext isn't a DashboardViewModel.
        if (sender is ListBox list && list.SelectedItem is DashboardFollowUpRow row &&
            DataContext is DashboardViewModel dashboardViewModel)
        {
            _ = dashboardViewModel.RequestOpenBusinessFollowUpAsync(row.BusinessId);
        }
    }

    private void FollowUpList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.F2)
        {
            if (sender is ListBox list && list.SelectedItem is DashboardFollowUpRow row &&
                DataContext is DashboardViewModel dashboardViewModel)
            {
                _ = dashboardViewModel.RequestOpenBusinessFollowUpAsync(row.BusinessId);
                e.Handled = true;
            }
        }
    }

    private void AtRiskOpportunitiesGoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter pushes the typed page number into the bound source at once and is marked handled;
        // the three handlers below do the same for their own pagers.
        if (e.Key == Key.Return && sender is TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }
    }

    private void OverdueFollowUpsGoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && sender is TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }
    }

    private void UpcomingFollowUpsGoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && sender is TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }
    }

    private void RecentActivitiesGoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && sender is TextBox textBox)
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }
    }

    private async Task OpenOpportunityAsync(int opportunityId)
    {
        if (isEditorOpen)
        {
            return;
        }

        IOpportunityService opportunityService = App.Host.Services.GetRequiredService<IOpportunityService>();
        // The opportunity is looked up by Id in the full list; a missing Id, such as one deleted
        // since the dashboard loaded, shows a warning and opens nothing.
        var all = await opportunityService.GetAllAsync();
        var opportunity = System.Linq.Enumerable.FirstOrDefault(all, x => x.Id == opportunityId);
        if (opportunity == null)
        {
            ModernDialogWindow.ShowWarning("Opportunity Not Found",
                "This opportunity could not be found -- it may have been deleted.");
            return;
        }

        // From here on every exit, including the permission refusal and errors, clears the flag in
        // finally.
        isEditorOpen = true;
        try
        {
            ICurrentUserService currentUser = App.Host.Services.GetRequiredService<ICurrentUserService>();
            // Editing needs CanModifyAssignmentAsync to accept the assigned user; otherwise a
            // warning is shown and no editor opens.
            if (!await currentUser.CanModifyAssignmentAsync(opportunity.AssignedUser))
            {
                ModernDialogWindow.ShowWarning("Access Restricted",
                    "Only the opportunity's assigned owner or an Administrator can edit this opportunity.");
                return;
            }

            OpportunityEditorWindow editor = new(opportunity)
            {
                Owner = Window.GetWindow(this)
            };
            bool? result = editor.ShowDialog();
            // A request to open the business profile wins over the dialog result: nothing is saved
            // and the dashboard is asked to open the opportunity's business.
            if (editor.OpenBusinessProfileRequested)
            {
                if (DataContext is DashboardViewModel dashboard)
                {
                    await dashboard.RequestOpenBusinessAsync(opportunity.BusinessId);
                }

                return;
            }

            // Only an explicit true saves; false or null discards.
            if (result != true)
            {
                return;
            }

            ICurrentUserService cu = App.Host.Services.GetRequiredService<ICurrentUserService>();
            // The same opportunity instance given to the editor is saved, with the current
            // username and the editor's stage notes, and the dashboard then reloads.
            await opportunityService.SaveAsync(opportunity, cu.Username, editor.StageNotes);

            if (DataContext is DashboardViewModel vm)
            {
                await vm.LoadAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures in the permission check, save or reload show the exception message in an
            // error dialog.
            ModernDialogWindow.ShowError("Opportunity Save Error", ex.Message);
        }
        finally
        {
            isEditorOpen = false;
        }
    }
}
