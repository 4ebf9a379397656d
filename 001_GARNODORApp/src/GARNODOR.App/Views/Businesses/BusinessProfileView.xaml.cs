/*
 * Turns mouse and keyboard gestures on a business profile screen into view-model commands, and
 * opens modal editors for notes, follow-ups, opportunities, emails and timeline entries. It
 * attaches to one view model at a time through subscribedViewModel. Handlers are attached to its
 * editor-request events when the DataContext changes or the control loads, and removed on unload.
 * Each editor is shown as a dialog owned by the containing window. Only a true dialog result leads
 * to a save or a refresh. Timeline rows are routed by activity type to opportunity, follow-up or
 * email lookups through services resolved from App.Host. The category and industry text boxes
 * share keyboard and click handling for their suggestion lists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GARNODOR.App.Helpers;
using GARNODOR.App.Services;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.App.Views.Opportunities;
using GARNODOR.App.ViewModels.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Opportunities;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.App.Views.Businesses;

public partial class BusinessProfileView : UserControl
{
    /// <summary>
    /// The view model whose events currently point at this view's handlers. It is null after unload
    /// or when DataContext is not a BusinessProfileViewModel. Because Subscribe always detaches the
    /// old one first, at most one view model is wired to this view.
    /// </summary>
    private BusinessProfileViewModel? subscribedViewModel;

    public BusinessProfileView()
    {
        InitializeComponent();
        // Catches DataContext swaps that happen while the view is already loaded, so the new view
        // model's requests reach this view.
        DataContextChanged += OnDataContextChanged;
        // Unloaded clears the subscription, so Loaded restores it when the view returns to the
        // tree. Subscribe removes existing handlers first, so repeated Loaded events don't attach
        // them twice.
        Loaded += (_, _) => Subscribe(DataContext as BusinessProfileViewModel);
        Unloaded += (_, _) => Subscribe(null);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        => Subscribe(e.NewValue as BusinessProfileViewModel);

    /// <summary>
    /// Double-clicking the details card (anywhere that isn't a button -- Visit Website,
    /// the Edit/expander toggles) puts the details card into edit mode. Distinct from the
    /// inline activity-timeline/notes/follow-ups grids, which have their own double-click.
    /// </summary>
    private void BusinessDetails_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the second click of a double-click goes on. The first click passes through
        // untouched, so normal focus and selection still happen.
        if (e.ClickCount != 2) return;
        if (DataContext is not BusinessProfileViewModel vm || vm.IsEditing) return;

        // Don't hijack the double-click if it started on a real button (Visit Website link/button,
        // the Edit button, the expander toggles, etc.).
        var source = e.OriginalSource as DependencyObject;
        // Walks from the clicked element up to the details card itself (sender). Reaching sender
        // or a null parent means no button was in the path.
        while (source is not null && !ReferenceEquals(source, sender))
        {
            if (source is ButtonBase) return;
            // Visual and Visual3D elements have visual parents. Other elements in the path fall
            // back to the logical parent, so the walk doesn't stop early.
            source = (source is Visual or System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }

        if (vm.EditBusinessCommand.CanExecute(null))
        {
            vm.EditBusinessCommand.Execute(null);
            // The event is marked handled only when editing actually starts. A double-click that
            // can't start an edit still reaches the controls inside the card.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Escape cancels the Business Details edit, unless an inner control (e.g. an open
    /// suggestion list) already handled the key. Only does anything while editing.
    /// </summary>
    private void ProfileView_KeyDown(object sender, KeyEventArgs e)
    {
        // Skipping handled keys lets inner handlers take priority. For example,
        // HandleSuggestionKeyDown consumes Escape while a suggestion list is open, so that Escape
        // closes only the list.
        if (e.Key != Key.Escape || e.Handled) return;
        if (DataContext is not BusinessProfileViewModel vm || !vm.IsEditing) return;

        if (vm.CancelEditCommand.CanExecute(null))
        {
            vm.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void Subscribe(BusinessProfileViewModel? viewModel)
    {
        // Detaches from the previous view model before switching, so its events no longer open
        // editors on this view.
        if (subscribedViewModel is not null)
        {
            subscribedViewModel.OpportunityEditorRequested -= OpenOpportunityEditor;
            subscribedViewModel.SendEmailRequested -= OpenSendEmailWindow;
            subscribedViewModel.FollowUpEditorRequested -= OpenFollowUpEditor;
            subscribedViewModel.NoteEditorRequested -= OpenNoteEditor;
            subscribedViewModel.WebsiteOpenFailed -= OnWebsiteOpenFailed;
        }

        // A null argument, from Unloaded or from a DataContext of another type, leaves the view
        // with no subscription.
        subscribedViewModel = viewModel;

        if (subscribedViewModel is not null)
        {
            subscribedViewModel.OpportunityEditorRequested += OpenOpportunityEditor;
            subscribedViewModel.SendEmailRequested += OpenSendEmailWindow;
            subscribedViewModel.FollowUpEditorRequested += OpenFollowUpEditor;
            subscribedViewModel.NoteEditorRequested += OpenNoteEditor;
            subscribedViewModel.WebsiteOpenFailed += OnWebsiteOpenFailed;
        }
    }

    /// <summary>
    /// Shows the error text supplied by the view model as a warning dialog; no further handling.
    /// </summary>
    private static void OnWebsiteOpenFailed(string error)
        => ModernDialogWindow.ShowWarning("Open Website", error);

    private void OpenNoteEditor(BusinessNote item)
    {
        // Fire-and-forget call into the same editor flow the notes grid uses. The returned task is
        // deliberately discarded.
        if (item is not null) _ = OpenNoteEditorAsync(item);
    }

    private async void OpenFollowUpEditor(BusinessFollowUp item)
    {
        if (item is null || subscribedViewModel is null) return;
        // The editor also receives the view model's follow-up type list. The edited result is read
        // back through window.FollowUp only when the dialog returns true.
        var window = new FollowUpEditorWindow(item, subscribedViewModel.FollowUpTypes)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true)
            await subscribedViewModel.SaveFollowUpEditAsync(window.FollowUp);
    }

    private async void OpenSendEmailWindow()
    {
        // The email window needs the loaded Business to address it. Without one, the request is
        // ignored.
        if (subscribedViewModel?.Business is null) return;
        var window = new SendEmailWindow(subscribedViewModel.Business)
        {
            Owner = Window.GetWindow(this)
        };
        // After a successful send, the activity list is reloaded from the view model rather than
        // updated locally.
        if (window.ShowDialog() == true)
            await subscribedViewModel.RefreshActivitiesAsync();
    }

    private async void OpenOpportunityEditor(Opportunity? source)
    {
        if (subscribedViewModel?.Business is null) return;

        // An existing opportunity is edited as a copy, so the view model's object stays unchanged
        // if the dialog is cancelled. A new one starts open, at the configured default stage, at
        // 10 percent probability, closing 30 days after today.
        var opportunity = source is not null
            ? Clone(source)
            : new Opportunity
            {
                BusinessId = subscribedViewModel.Business.Id,
                Stage = GARNODOR.Core.Crm.OpportunityStageLabels.Current.DefaultNewStage,
                Status = "Open",
                Probability = 10,
                ExpectedCloseDate = DateTime.Today.AddDays(30)
            };

        var window = new OpportunityEditorWindow(opportunity)
        {
            Owner = Window.GetWindow(this)
        };
        // Stage notes collected by the window are passed along with the edited opportunity to the
        // view model's save.
        if (window.ShowDialog() == true)
            await subscribedViewModel.SaveOpportunityAsync(window.Opportunity, window.StageNotes);
    }

    /// <summary>
    /// Copies only the listed properties into a fresh Opportunity. Any property not listed here
    /// starts at its default value in the copy that gets saved.
    /// </summary>
    private static Opportunity Clone(Opportunity x) => new()
    {
        Id = x.Id,
        BusinessId = x.BusinessId,
        Name = x.Name,
        Type = x.Type,
        Stage = x.Stage,
        Status = x.Status,
        EstimatedValue = x.EstimatedValue,
        Probability = x.Probability,
        ExpectedCloseDate = x.ExpectedCloseDate,
        AssignedUser = x.AssignedUser,
        Description = x.Description,
        Notes = x.Notes,
        LostReason = x.LostReason,
        WonAt = x.WonAt,
        LostAt = x.LostAt,
        CreatedAt = x.CreatedAt,
        UpdatedAt = x.UpdatedAt
    };

    // The row-level double-click only opens the editor when the interaction landed on an
    // actual row (not a header/scrollbar). Ignoring the double-click when it originated on
    // a ButtonBase descendant avoids hijacking the grid's own inline column buttons.
    private void FollowUpsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(source) is null) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<ButtonBase>(source) is not null) return;
        // Relies on the row having been selected by the earlier click of the double-click, so
        // SelectedItem is the clicked follow-up.
        if (sender is not DataGrid grid || grid.SelectedItem is not BusinessFollowUp item) return;
        if (subscribedViewModel?.EditFollowUpCommand is { } command && command.CanExecute(item))
            command.Execute(item);
    }

    private void FollowUpsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and F2 open the selected follow-up from the keyboard, matching the double-click
        // path.
        if (e.Key is not (Key.Enter or Key.F2)) return;
        if (sender is not DataGrid grid || grid.SelectedItem is not BusinessFollowUp item) return;
        if (subscribedViewModel?.EditFollowUpCommand is { } command && command.CanExecute(item))
            command.Execute(item);
        // Marked handled even when the command can't run, so Enter never falls through to the
        // grid's own Enter handling.
        e.Handled = true;
    }

    private void DocsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Same row and button guards as the other grids. A matched document goes to
        // OpenDocumentCommand instead of an editor window.
        if (e.OriginalSource is not DependencyObject source) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(source) is null) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<ButtonBase>(source) is not null) return;
        if (sender is DataGrid grid && grid.SelectedItem is BusinessDocument doc)
        {
            if (subscribedViewModel?.OpenDocumentCommand is { } command && command.CanExecute(doc))
                command.Execute(doc);
        }
    }

    // Opens the NoteEditorWindow popup for the double-clicked / Enter-pressed row.
    private void NotesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(source) is null) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<ButtonBase>(source) is not null) return;
        if (sender is DataGrid grid && grid.SelectedItem is BusinessNote note)
            _ = OpenNoteEditorAsync(note);
    }

    private void NotesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.F2)) return;
        if (sender is not DataGrid grid || grid.SelectedItem is not BusinessNote note) return;
        // The task is discarded. OpenNoteEditorAsync does its own save and has no result to wait
        // for.
        _ = OpenNoteEditorAsync(note);
        e.Handled = true;
    }

    private async Task OpenNoteEditorAsync(BusinessNote note)
    {
        if (subscribedViewModel is null) return;

        // The note editor is owned by this view's window. The saved value comes from window.Note,
        // and only after a true dialog result.
        var window = new NoteEditorWindow(note)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true)
            await subscribedViewModel.SaveNoteEditAsync(window.Note);
    }

    // Opens the matching editor popup for the double-clicked/Enter-pressed timeline row.
    // Other row types stay read-only in the timeline.
    private void TimelineGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(source) is null) return;
        if (VisualTreeHelpers.FindAncestorOrSelf<ButtonBase>(source) is not null) return;
        if (sender is DataGrid grid && grid.SelectedItem is BusinessActivity activity)
            _ = OpenTimelineEntryAsync(activity);
    }

    private void TimelineGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.F2)) return;
        if (sender is not DataGrid grid || grid.SelectedItem is not BusinessActivity activity) return;
        _ = OpenTimelineEntryAsync(activity);
        e.Handled = true;
    }

    /// <summary>
    /// Both timeline handlers discard this task. The catch turns any failure from the service
    /// lookups into an error dialog instead of leaving it unobserved.
    /// </summary>
    private async Task OpenTimelineEntryAsync(BusinessActivity activity)
    {
        try
        {
            // Routing uses exact string matches on the activity type, so a type such as "email" in
            // lower case falls through to the default branch.
            switch (activity.Type)
            {
                case "Email":
                    await ShowEmailDetailAsync(activity);
                    break;
                case "Opportunity":
                    await OpenRelatedOpportunityAsync(activity);
                    break;
                case "Follow-up":
                    await OpenRelatedFollowUpAsync(activity);
                    break;
                default:
                    // Follow-ups are logged under their own type ("Phone Call", "Meeting", ...) and won/lost
                    // deals as "Customer Won"/"Customer Lost": those open by their link.
                    if (activity.RelatedOpportunityId is not null)
                        await OpenRelatedOpportunityAsync(activity);
                    else if (activity.RelatedFollowUpId is not null)
                        await OpenRelatedFollowUpAsync(activity);
                    break;
            }
        }
        catch (Exception ex)
        {
            ModernDialogWindow.ShowError("Could Not Open Timeline Entry", ex.ToString());
        }
    }

    // Resolves the activity's RelatedOpportunityId, fetches that specific opportunity, and
    // opens it in the opportunity editor.
    private async Task OpenRelatedOpportunityAsync(BusinessActivity activity)
    {
        // The pattern both tests the link for null and unwraps it into opportunityId for the
        // lookup below.
        if (activity.RelatedOpportunityId is not { } opportunityId)
        {
            ModernDialogWindow.ShowWarning("No Opportunity Details",
                "This activity isn't linked to a specific opportunity, so there's nothing to open. " +
                "This can happen for entries logged before this linking feature was added.");
            return;
        }

        var opportunityService = App.Host.Services.GetRequiredService<IOpportunityService>();
        // Loads every opportunity and filters in memory by Id. A missing match yields null and the
        // not-found warning.
        var opportunity = (await opportunityService.GetAllAsync()).FirstOrDefault(x => x.Id == opportunityId);
        if (opportunity is null)
        {
            ModernDialogWindow.ShowWarning("Opportunity Not Found",
                "This opportunity could not be found -- it may have been deleted.");
            return;
        }

        // As on the Dashboard: the owner is checked before the editor makes a rep the owner.
        if (!await App.Host.Services.GetRequiredService<ICurrentUserService>().CanModifyAssignmentAsync(opportunity.AssignedUser))
        {
            ModernDialogWindow.ShowWarning("Access Restricted",
                "Only the opportunity's assigned owner or an Administrator can edit this opportunity.");
            return;
        }

        // The fetched object itself goes to the editor, not a clone. After OK, it is saved
        // straight through the opportunity service rather than through the view model.
        var window = new OpportunityEditorWindow(opportunity) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;

        // "Current User" is passed as the acting-user argument together with the window's stage
        // notes.
        await opportunityService.SaveAsync(opportunity, "Current User", window.StageNotes);

        // Reloads the activity list so the timeline shows the result of the save.
        if (subscribedViewModel is not null)
            await subscribedViewModel.RefreshActivitiesAsync();
    }

    // Resolves the activity's RelatedFollowUpId, fetches that specific follow-up, and
    // opens the same FollowUpEditorWindow popup Edit in the Follow-ups grid uses.
    private async Task OpenRelatedFollowUpAsync(BusinessActivity activity)
    {
        // A missing link and a missing business both show the same "nothing to open" warning.
        if (activity.RelatedFollowUpId is not { } followUpId || subscribedViewModel?.Business is null)
        {
            ModernDialogWindow.ShowWarning("No Follow-up Details",
                "This activity isn't linked to a specific follow-up, so there's nothing to open. " +
                "This can happen for entries logged before this linking feature was added.");
            return;
        }

        var crmService = App.Host.Services.GetRequiredService<IBusinessCrmService>();
        // Only this business's follow-ups are searched. A follow-up id belonging to another
        // business ends in the not-found warning.
        var followUp = (await crmService.GetFollowUpsAsync(subscribedViewModel.Business.Id))
            .FirstOrDefault(x => x.Id == followUpId);
        if (followUp is null)
        {
            ModernDialogWindow.ShowWarning("Follow-up Not Found",
                "This follow-up could not be found -- it may have been deleted.");
            return;
        }

        var window = new FollowUpEditorWindow(followUp, subscribedViewModel.FollowUpTypes)
        {
            Owner = Window.GetWindow(this)
        };
        // Saving goes through the same view-model call that the follow-ups grid editor uses.
        if (window.ShowDialog() == true)
            await subscribedViewModel.SaveFollowUpEditAsync(window.FollowUp);
    }

    // Looks up the actual campaign and this business's recipient row, and shows the
    // sent HTML through TextDetailWindow with the recipient's delivery and open details.
    private async Task ShowEmailDetailAsync(BusinessActivity activity)
    {
        try
        {
            // Returns quietly for any non-Email activity. The switch above only calls this method
            // for "Email".
            if (activity.Type != "Email") return;

            if (activity.RelatedEmailCampaignId is not { } campaignId)
            {
                ModernDialogWindow.ShowWarning("No Email Details",
                    "This Email activity isn't linked to a sent campaign, so there's nothing to show. " +
                    "This can happen for entries logged before this linking feature was added.");
                return;
            }

            if (subscribedViewModel?.Business is null) return;

            var bulkEmailService = App.Host.Services.GetRequiredService<IBulkEmailService>();
            // Fetches the whole campaign history and matches the linked campaign by Id in memory.
            var campaigns = await bulkEmailService.GetCampaignHistoryAsync();
            var campaign = campaigns.FirstOrDefault(c => c.Id == campaignId);

            if (campaign is null)
            {
                ModernDialogWindow.ShowWarning("Email Not Found",
                    $"Campaign #{campaignId} referenced by this activity could not be found (it may have been deleted).");
                return;
            }

            var recipients = await bulkEmailService.GetRecipientsAsync(campaignId);
            // The recipient row is matched by this business's Id. If there are several, the first
            // is used.
            var recipient = recipients.FirstOrDefault(r => r.BusinessId == subscribedViewModel.Business.Id);

            string subtitle;
            if (recipient is not null)
            {
                // Missing timestamps show a dash. Present ones are UTC values formatted through
                // AppTimeZoneContext with a month-abbreviation, day, year, 12-hour time pattern.
                var sentText = recipient.SentAtUtc.HasValue ? AppTimeZoneContext.FormatUtc(recipient.SentAtUtc.Value, "MMM d, yyyy h:mm tt") : "—";
                var lastOpenedText = recipient.LastOpenedAtUtc.HasValue ? AppTimeZoneContext.FormatUtc(recipient.LastOpenedAtUtc.Value, "MMM d, yyyy h:mm tt") : "—";
                // Builds two lines: recipient and status, then send and open figures. An Error
                // line is added only when ErrorMessage is not blank.
                subtitle = $"To: {recipient.BusinessName} <{recipient.Email}>  •  Status: {recipient.Status}\n" +
                           $"Sent: {sentText}  •  Opens: {recipient.OpenCount}  •  Last Opened: {lastOpenedText}" +
                           (string.IsNullOrWhiteSpace(recipient.ErrorMessage) ? "" : "\nError: " + recipient.ErrorMessage);
            }
            else
            {
                // The campaign itself was found, so its content is still shown, with this note in
                // place of the delivery details.
                subtitle = $"(No recipient record found for this business under campaign #{campaignId}.)";
            }

            TextDetailWindow.Show(campaign.Name, campaign.BodyHtml, subtitle, true, campaign.Subject, false);
        }
        catch (Exception ex)
        {
            // This method has its own catch, so a failure here is reported under an email-specific
            // title rather than the generic timeline one.
            ModernDialogWindow.ShowError("Could Not Open Email Detail", ex.ToString());
        }
    }

    // ---- Category / Industry autocomplete --------------------------------------------

    private void CategoryTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        => HandleSuggestionKeyDown(e, CategorySuggestionListBox, isCategory: true);

    private void IndustryTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        => HandleSuggestionKeyDown(e, IndustrySuggestionListBox, isCategory: false);

    private void HandleSuggestionKeyDown(KeyEventArgs e, ListBox listBox, bool isCategory)
    {
        if (DataContext is not BusinessProfileViewModel vm) return;
        // Chooses the open flag for whichever list this text box drives.
        bool isOpen = isCategory ? vm.IsCategoryDropDownOpen : vm.IsIndustryDropDownOpen;
        // With the list closed or empty, every key passes through. A lone Escape then reaches
        // ProfileView_KeyDown and cancels the edit.
        if (!isOpen || listBox.Items.Count == 0) return;

        switch (e.Key)
        {
            case Key.Down:
                // Down wraps around. With three items, index 2 goes to 0, and no selection (-1)
                // also goes to 0.
                listBox.SelectedIndex = listBox.SelectedIndex < listBox.Items.Count - 1
                    ? listBox.SelectedIndex + 1
                    : 0;
                listBox.ScrollIntoView(listBox.SelectedItem);
                PreviewHighlightedSuggestion(vm, listBox, isCategory);
                e.Handled = true;
                break;

            case Key.Up:
                // Up wraps the other way. With three items, index 0 goes to 2, and no selection
                // (-1) also goes to 2.
                listBox.SelectedIndex = listBox.SelectedIndex > 0
                    ? listBox.SelectedIndex - 1
                    : listBox.Items.Count - 1;
                listBox.ScrollIntoView(listBox.SelectedItem);
                PreviewHighlightedSuggestion(vm, listBox, isCategory);
                e.Handled = true;
                break;

            case Key.Enter:
                // Enter with nothing highlighted is still consumed, but commits nothing.
                if (listBox.SelectedItem is string enterValue)
                    CommitSuggestion(vm, isCategory, enterValue);
                e.Handled = true;
                break;

            case Key.Escape:
                // First Escape closes just the suggestion list (restoring what was typed);
                // a second Escape -- with the list already closed -- falls through to cancel
                // the whole edit instead.
                if (isCategory) vm.RevertCategoryPreview();
                else vm.RevertIndustryPreview();
                // After the view model restores the typed text, the caret is placed at its end so
                // typing can continue.
                MoveCaretToEnd(isCategory);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Makes the arrow-highlighted entry show up right in the text box as you navigate it.
    /// </summary>
    private void PreviewHighlightedSuggestion(BusinessProfileViewModel vm, ListBox listBox, bool isCategory)
    {
        if (listBox.SelectedItem is not string value) return;
        // Writes the highlighted entry into the edit field through the view model. The list itself
        // stays open.
        if (isCategory) vm.PreviewCategorySuggestion(value);
        else vm.PreviewIndustrySuggestion(value);
        MoveCaretToEnd(isCategory);
    }

    private void MoveCaretToEnd(bool isCategory)
    {
        var textBox = isCategory ? CategoryTextBox : IndustryTextBox;
        // Puts the caret after the last character. For example, seven characters of text give
        // caret index 7.
        textBox.CaretIndex = textBox.Text.Length;
    }

    private void CategorySuggestionListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        => HandleSuggestionClick(e, CategorySuggestionListBox, isCategory: true);

    private void IndustrySuggestionListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        => HandleSuggestionClick(e, IndustrySuggestionListBox, isCategory: false);

    /// <summary>
    /// Runs on button release. By then the ListBox has already selected the clicked entry, so
    /// SelectedItem is the clicked value.
    /// </summary>
    private void HandleSuggestionClick(MouseButtonEventArgs e, ListBox listBox, bool isCategory)
    {
        if (DataContext is not BusinessProfileViewModel vm) return;

        // A click on the scrollbar track (not on an actual item) shouldn't pick one.
        if (e.OriginalSource is not DependencyObject source
            || VisualTreeHelpers.FindAncestorOrSelf<ListBoxItem>(source) is null)
            return;

        if (listBox.SelectedItem is string value)
            CommitSuggestion(vm, isCategory, value);
    }

    /// <summary>
    /// Sets the edit text and closes the matching list. With the list closed, the next Escape
    /// cancels the whole edit.
    /// </summary>
    private static void CommitSuggestion(BusinessProfileViewModel vm, bool isCategory, string value)
    {
        if (isCategory)
        {
            vm.EditCategory = value;
            vm.IsCategoryDropDownOpen = false;
        }
        else
        {
            vm.EditIndustry = value;
            vm.IsIndustryDropDownOpen = false;
        }
    }
}
