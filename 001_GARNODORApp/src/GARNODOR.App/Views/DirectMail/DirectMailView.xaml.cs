/*
 * Code-behind for the direct-mail screen that turns mouse and keyboard input into calls on the
 * DirectMailViewModel found in DataContext, doing nothing when that context is anything else.
 * Double-click, Enter or F2 on the recipients list copies the selected Business into
 * SelectedRecipient and runs OpenBusinessCommand. The category and industry text boxes each drive
 * their own suggestion list: arrow keys move the highlight and preview it in the text box, Enter
 * or a click commits it and closes that drop-down, and Escape restores the previous text. The view
 * model's drop-down-open flags decide whether the text boxes treat keys as suggestion navigation
 * at all.
 */
using GARNODOR.App.Helpers;
using GARNODOR.App.ViewModels.DirectMail;
using GARNODOR.Core.Entities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GARNODOR.App.Views.DirectMail;

public partial class DirectMailView : UserControl
{
    public DirectMailView()
    {
        InitializeComponent();
    }

    private void RecipientsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListBox listBox)
        {
            return;
        }

        // Only react to a double click that landed on an item, not on the list's empty area below
        // the last row.
        if (VisualTreeHelpers.FindAncestorOrSelf<ListBoxItem>(e.OriginalSource as DependencyObject) is null)
        {
            return;
        }

        OpenSelectedRecipient(listBox);
        // Marking the event handled stops the double click from bubbling on to ancestor elements.
        e.Handled = true;
    }

    /// <summary>
    /// Mirrors <see cref="RecipientsListBox_MouseDoubleClick"/> for keyboard users: Enter or F2 opens the
    /// highlighted row in Business Search, so this list is keyboard-reachable rather than mouse-only.
    /// </summary>
    private void RecipientsListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.F2)
        {
            return;
        }

        if (sender is not System.Windows.Controls.ListBox listBox)
        {
            return;
        }

        OpenSelectedRecipient(listBox);
        e.Handled = true;
    }

    /// <summary>
    /// Shared by the mouse and keyboard paths; items that are not a Business and a missing view
    /// model both make it a no-op.
    /// </summary>
    private void OpenSelectedRecipient(System.Windows.Controls.ListBox listBox)
    {
        if (listBox.SelectedItem is not Business business)
        {
            return;
        }

        if (DataContext is not DirectMailViewModel viewModel)
        {
            return;
        }

        viewModel.SelectedRecipient = business;
        // The selection is stored first so the command sees the chosen row; if CanExecute is false
        // the selection still changes but nothing opens.
        if (viewModel.OpenBusinessCommand.CanExecute(null))
        {
            viewModel.OpenBusinessCommand.Execute(null);
        }
    }

    private void CategoryTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        HandleSuggestionKeyDown(e, CategorySuggestionListBox, isCategory: true);
    }

    private void IndustryTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        HandleSuggestionKeyDown(e, IndustrySuggestionListBox, isCategory: false);
    }

    /// <summary>
    /// The flag picks which drop-down flag, preview and revert methods and text box apply. Keys
    /// pass through untouched unless that drop-down is open and non-empty, so Enter and the arrows
    /// keep their usual text-box meaning otherwise.
    /// </summary>
    private void HandleSuggestionKeyDown(KeyEventArgs e, System.Windows.Controls.ListBox listBox, bool isCategory)
    {
        if (DataContext is not DirectMailViewModel viewModel)
        {
            return;
        }

        bool dropDownOpen = isCategory ? viewModel.IsCategoryDropDownOpen : viewModel.IsIndustryDropDownOpen;
        if (!dropDownOpen || listBox.Items.Count == 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                // Wraps around: with 3 items, index 2 goes to 0, and no selection (-1) also goes
                // to 0.
                listBox.SelectedIndex = listBox.SelectedIndex < listBox.Items.Count - 1
                    ? listBox.SelectedIndex + 1
                    : 0;
                // Keeps the newly highlighted row visible when the list is longer than its
                // viewport.
                listBox.ScrollIntoView(listBox.SelectedItem);
                PreviewHighlightedSuggestion(viewModel, listBox, isCategory);
                e.Handled = true;
                break;

            case Key.Up:
                // Up from index 0 or from no selection (-1) wraps to the last item, so with 3
                // items it lands on index 2.
                listBox.SelectedIndex = listBox.SelectedIndex > 0
                    ? listBox.SelectedIndex - 1
                    : listBox.Items.Count - 1;
                listBox.ScrollIntoView(listBox.SelectedItem);
                PreviewHighlightedSuggestion(viewModel, listBox, isCategory);
                e.Handled = true;
                break;

            case Key.Enter:
                // Enter is swallowed even with nothing highlighted, so it never reaches the text
                // box while the drop-down is open.
                if (listBox.SelectedItem is string confirmed)
                {
                    CommitSuggestion(viewModel, isCategory, confirmed);
                }

                e.Handled = true;
                break;

            case Key.Escape:
                if (isCategory)
                {
                    viewModel.RevertCategoryPreview();
                }
                else
                {
                    viewModel.RevertIndustryPreview();
                }

                MoveCaretToEnd(isCategory);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Shows the highlighted suggestion in the text box as a preview and keeps the caret at the end.
    /// </summary>
    private void PreviewHighlightedSuggestion(DirectMailViewModel viewModel, System.Windows.Controls.ListBox listBox, bool isCategory)
    {
        if (listBox.SelectedItem is not string highlighted)
        {
            return;
        }

        if (isCategory)
        {
            viewModel.PreviewCategorySuggestion(highlighted);
        }
        else
        {
            viewModel.PreviewIndustrySuggestion(highlighted);
        }

        // Done after the view model has replaced the text, so further typing continues after the
        // previewed value.
        MoveCaretToEnd(isCategory);
    }

    private void MoveCaretToEnd(bool isCategory)
    {
        var textBox = isCategory ? CategoryTextBox : IndustryTextBox;
        textBox.CaretIndex = textBox.Text.Length;
    }

    private void CategorySuggestionListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        HandleSuggestionClick(e, CategorySuggestionListBox, isCategory: true);
    }

    private void IndustrySuggestionListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        HandleSuggestionClick(e, IndustrySuggestionListBox, isCategory: false);
    }

    /// <summary>
    /// By mouse-up, the list has already selected the clicked item on mouse-down, so SelectedItem
    /// is the clicked suggestion.
    /// </summary>
    private void HandleSuggestionClick(MouseButtonEventArgs e, System.Windows.Controls.ListBox listBox, bool isCategory)
    {
        if (DataContext is not DirectMailViewModel viewModel)
        {
            return;
        }

        // Only react to a click that landed on an item, not on the list's empty area below the last
        // row.
        if (VisualTreeHelpers.FindAncestorOrSelf<ListBoxItem>(e.OriginalSource as DependencyObject) is null)
        {
            return;
        }

        if (listBox.SelectedItem is string value)
        {
            CommitSuggestion(viewModel, isCategory, value);
        }
    }

    /// <summary>
    /// Used by both the Enter and the click paths, and the only place here that closes a drop-down.
    /// </summary>
    private static void CommitSuggestion(DirectMailViewModel viewModel, bool isCategory, string value)
    {
        if (isCategory)
        {
            viewModel.Category = value;
            viewModel.IsCategoryDropDownOpen = false;
        }
        else
        {
            viewModel.Industry = value;
            viewModel.IsIndustryDropDownOpen = false;
        }
    }
}
