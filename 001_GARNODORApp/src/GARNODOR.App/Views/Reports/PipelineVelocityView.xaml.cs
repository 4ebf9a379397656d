/*
 * Opens the opportunity editor from the pipeline grid when a row is double-clicked or Enter or F2
 * is pressed, and commits the go-to-page box on Enter. OpenOpportunityAsync finds the opportunity
 * by id and checks the user's right to edit it. It then shows the editor modally, and afterwards
 * either asks the view model to open the linked business or saves and reloads the report.
 */
using GARNODOR.App.Helpers;
using GARNODOR.App.ViewModels.Reports;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.App.Views.Opportunities;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Reporting;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace GARNODOR.App.Views.Reports;

public partial class PipelineVelocityView : UserControl
{
    /// <summary>
    /// Set while the modal editor is up and cleared in the finally block, so requests made in that
    /// time return early.
    /// </summary>
    private bool isEditorOpen;

    public PipelineVelocityView() => InitializeComponent();

    private void GoToPageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }

    private void OpportunitiesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(e.OriginalSource as DependencyObject) is null) return;
        if (sender is DataGrid grid && grid.SelectedItem is PipelineVelocityRow row)
            _ = OpenOpportunityAsync(row.OpportunityId);
    }

    private void OpportunitiesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the preview event handled keeps the grid's own key handling from also acting on
        // Enter or F2.
        if (e.Key is not (Key.Enter or Key.F2)) return;
        if (sender is not DataGrid grid || grid.SelectedItem is not PipelineVelocityRow row) return;
        _ = OpenOpportunityAsync(row.OpportunityId);
        e.Handled = true;
    }

    private async Task OpenOpportunityAsync(int opportunityId)
    {
        if (isEditorOpen) return;

        var opportunityService = App.Host.Services.GetRequiredService<IOpportunityService>();
        var allOpportunities = await opportunityService.GetAllAsync();
        // Searches the full opportunity list for the id; no match gives a warning, and the flag is
        // never set.
        var opportunity = allOpportunities.FirstOrDefault(x => x.Id == opportunityId);
        if (opportunity is null)
        {
            ModernDialogWindow.ShowWarning(
                "Opportunity Not Found",
                "This opportunity could not be found -- it may have been deleted.");
            return;
        }

        isEditorOpen = true;
        try
        {
            var currentUserService = App.Host.Services.GetRequiredService<ICurrentUserService>();
            // Permission is judged against the opportunity's assigned user, and a refusal returns
            // before any editor opens.
            bool canEdit = await currentUserService.CanModifyAssignmentAsync(opportunity.AssignedUser);
            if (!canEdit)
            {
                ModernDialogWindow.ShowWarning(
                    "Access Restricted",
                    "Only the opportunity's assigned owner or an Administrator can edit this opportunity.");
                return;
            }

            var editor = new OpportunityEditorWindow(opportunity)
            {
                Owner = Window.GetWindow(this),
            };
            // ShowDialog blocks until the editor closes; only an explicit true result counts as
            // saved.
            bool saved = editor.ShowDialog() == true;

            // A business-profile request wins: the view model opens the business and nothing is
            // saved, even if the dialog returned true.
            if (editor.OpenBusinessProfileRequested)
            {
                if (DataContext is PipelineVelocityViewModel vm)
                    await vm.RequestOpenBusinessAsync(opportunity.BusinessId);
                return;
            }

            if (!saved) return;

            var currentUserService2 = App.Host.Services.GetRequiredService<ICurrentUserService>();
            // Saves the same instance given to the editor, along with the current username and the
            // editor's stage notes.
            await opportunityService.SaveAsync(opportunity, currentUserService2.Username, editor.StageNotes);

            if (DataContext is PipelineVelocityViewModel refreshVm)
                await refreshVm.LoadAsync();
        }
        catch (Exception ex)
        {
            // Exceptions from the permission check, editor, save or reload end up in this error
            // dialog.
            ModernDialogWindow.ShowError("Opportunity Save Error", ex.Message);
        }
        finally
        {
            isEditorOpen = false;
        }
    }
}
