/*
 * Shows sales opportunities as cards in stage columns. Cards can be dragged to another column or
 * opened for editing with a double-click, Enter or F2. On load the view registers its own edit
 * routine with the view model, and it loads data only when every column is empty; on unload it
 * removes that routine only if it is still this view's. A mouse-down records the card and the
 * start point, a mouse-move past the system drag distance starts the drag, and a drop on a column
 * hands the card and that column's Tag to the view model's move method. The isEditorOpen flag lets
 * only one editor be open at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GARNODOR.App.ViewModels.Opportunities;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Opportunities;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.App.Views.Opportunities;

public partial class SalesPipelineView : UserControl
{
    /// <summary>
    /// Where the mouse went down, in the list's coordinates; later moves are measured from this
    /// point.
    /// </summary>
    private Point dragStartPoint;
    /// <summary>
    /// The card under the last mouse-down. When it is null, mouse moves never start a drag.
    /// </summary>
    private PipelineOpportunityCardViewModel? dragCard;
    /// <summary>
    /// Set once a drag has begun, so further mouse moves during the same press don't start a second
    /// DoDragDrop.
    /// </summary>
    private bool dragStarted;
    /// <summary>
    /// True while EditOpportunityAsync is running, including the time its modal editor is open.
    /// </summary>
    private bool isEditorOpen;

    public SalesPipelineView()
    {
        InitializeComponent();
        Loaded += SalesPipelineView_Loaded;
        Unloaded += SalesPipelineView_Unloaded;
    }

    /// <summary>
    /// This is async void because it is an event handler; an exception from LoadAsync is not caught
    /// here.
    /// </summary>
    private async void SalesPipelineView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SalesPipelineViewModel viewModel)
        {
            return;
        }

        // The view model calls back through this delegate to show the editor, so the view must
        // exist before any edit can open a window.
        viewModel.EditOpportunityHandler = EditOpportunityAsync;

        // When a shell keeps this view alive between section switches, the
        // already-loaded pipeline state is left as-is instead of being
        // reloaded.
        if (!viewModel.Columns.Any(x => x.Count > 0))
        {
            await viewModel.LoadAsync();
        }
    }

    private void SalesPipelineView_Unloaded(object sender, RoutedEventArgs e)
    {
        // A new delegate for the same method on the same instance compares equal. So this clears
        // the handler only if it still points at this view, and leaves one that another view has
        // set.
        if (DataContext is SalesPipelineViewModel viewModel
            && viewModel.EditOpportunityHandler == new Func<Opportunity, Task<bool>>(EditOpportunityAsync))
        {
            viewModel.EditOpportunityHandler = null;
        }

        ResetDrag();
    }

    private void OpportunityList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox pipelineList)
        {
            return;
        }

        // This finds the ListBoxItem around whatever element was clicked. A click on empty list
        // space gives null, which clears the selection and any pending drag.
        var item = ItemsControl.ContainerFromElement(pipelineList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (item?.DataContext is not PipelineOpportunityCardViewModel card)
        {
            pipelineList.SelectedItem = null;
            ResetDrag();
            return;
        }

        // Selection and keyboard focus are set here, so that Enter or F2 in
        // OpportunityList_KeyDown then act on this card.
        pipelineList.SelectedItem = card;
        item.Focus();
        Keyboard.Focus(item);
        dragStartPoint = e.GetPosition(pipelineList);
        dragCard = card;
        dragStarted = false;

        // On a double-click the event is marked handled and the drag state is cleared, so the
        // editor opens without a stray drag starting from the same press.
        if (e.ClickCount == 2)
        {
            e.Handled = true;
            ResetDrag();
            ExecuteEdit(card);
        }
    }

    private void OpportunityList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not ListBox pipelineList
            || e.LeftButton != MouseButtonState.Pressed
            || dragCard is null
            || dragStarted)
        {
            return;
        }

        var movement = e.GetPosition(pipelineList) - dragStartPoint;
        // A drag starts once either axis moves past the system threshold. With thresholds of 4, a
        // move of (2, 3) does nothing, but (5, 0) starts the drag.
        if (Math.Abs(movement.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(movement.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // This is set before DoDragDrop, which blocks until the drop ends, so any mouse moves
        // handled in the meantime return early.
        dragStarted = true;
        var dragged = dragCard;
        try
        {
            var data = new DataObject(typeof(PipelineOpportunityCardViewModel), dragged);
            DragDrop.DoDragDrop(pipelineList, data, DragDropEffects.Move);
        }
        finally
        {
            // The finally block clears the drag state whether the drop succeeds, is cancelled or
            // throws.
            ResetDrag();
        }
    }

    private void OpportunityList_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ListBox pipelineList)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            pipelineList.SelectedItem = null;
            ResetDrag();
            e.Handled = true;
            return;
        }

        if ((e.Key == Key.Enter || e.Key == Key.F2)
            && pipelineList.SelectedItem is PipelineOpportunityCardViewModel card)
        {
            e.Handled = true;
            ExecuteEdit(card);
        }
    }

    private void StageColumn_DragOver(object sender, DragEventArgs e)
    {
        // Only card payloads get the Move effect; any other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(typeof(PipelineOpportunityCardViewModel))
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void StageColumn_Drop(object sender, DragEventArgs e)
    {
        // The column's Tag must hold the target stage as a string; drops that lack it or carry no
        // card are ignored and left unhandled.
        if (DataContext is not SalesPipelineViewModel viewModel
            || sender is not FrameworkElement element
            || element.Tag is not string targetStage
            || e.Data.GetData(typeof(PipelineOpportunityCardViewModel)) is not PipelineOpportunityCardViewModel card)
        {
            return;
        }

        e.Handled = true;
        ResetDrag();
        await viewModel.MoveOpportunityAsync(card, targetStage);
    }

    private void ExecuteEdit(PipelineOpportunityCardViewModel? card)
    {
        // The CanExecute check is skipped whenever an editor is already open or the DataContext is
        // not the pipeline view model.
        if (isEditorOpen || DataContext is not SalesPipelineViewModel viewModel || !viewModel.EditOpportunityCommand.CanExecute(card))
        {
            return;
        }

        viewModel.EditOpportunityCommand.Execute(card);
    }

    private async Task<bool> EditOpportunityAsync(Opportunity opportunity)
    {
        if (isEditorOpen)
        {
            return false;
        }

        isEditorOpen = true;

        try
        {
            // New opportunities (Id 0) skip the ownership check; existing ones need the current
            // user to pass CanModifyAssignmentAsync for the assigned user.
            if (opportunity.Id != 0)
            {
                var userService = App.Host.Services.GetRequiredService<ICurrentUserService>();
                if (!await userService.CanModifyAssignmentAsync(opportunity.AssignedUser))
                {
                    ModernDialogWindow.ShowWarning(
                        "Access Restricted",
                        "Only the opportunity's assigned owner or an Administrator can edit this opportunity.");
                    return false;
                }
            }

            var editor = new OpportunityEditorWindow(opportunity)
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog blocks until the editor closes, and it returns true only when Save passes
            // validation.
            var saved = editor.ShowDialog() == true;

            // The business-profile request is checked before the save result, so the opportunity
            // is not saved and false is returned.
            if (editor.OpenBusinessProfileRequested)
            {
                if (DataContext is SalesPipelineViewModel pipelineViewModel)
                {
                    await pipelineViewModel.RequestOpenBusinessAsync(opportunity.BusinessId);
                }

                return false;
            }

            if (!saved)
            {
                return false;
            }

            var service = App.Host.Services.GetRequiredService<IOpportunityService>();
            var currentUserService = App.Host.Services.GetRequiredService<ICurrentUserService>();
            // The entity was edited in place through binding, so it is saved as is, together with
            // the acting username and the trimmed stage notes.
            await service.SaveAsync(
                opportunity,
                currentUserService.Username,
                editor.StageNotes);
            return true;
        }
        catch (Exception exception)
        {
            // Errors from the permission check, the editor or the save are shown to the user and
            // reported as not saved.
            ModernDialogWindow.ShowError("Opportunity Save Error", exception.Message);
            return false;
        }
        finally
        {
            // The guard is cleared on every path, including early returns and exceptions, so a
            // failed edit never blocks later ones.
            isEditorOpen = false;
        }
    }

    private void ResetDrag()
    {
        dragCard = null;
        dragStarted = false;
    }
}
