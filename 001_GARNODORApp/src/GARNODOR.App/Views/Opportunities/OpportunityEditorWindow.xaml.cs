/*
 * Edits an opportunity in a modal dialog whose controls bind straight to the passed-in entity, and
 * reports the outcome through DialogResult. The constructor gets the current-user and user-account
 * services from the app host and fills the stage and status pickers. Non-admins are made the
 * assignee, and the assignee picker is locked for them; the list of users loads after the window
 * appears. Save checks the bound values, sets the assignee again and closes with true. Cancel,
 * Escape and the business-profile button close with false, and the last one also sets a flag the
 * caller reads after ShowDialog returns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Identity;
using GARNODOR.Services.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.App.Views.Opportunities;

public partial class OpportunityEditorWindow : Window
{
    private readonly ICurrentUserService currentUserService;
    private readonly IUserAccountService userAccountService;

    public OpportunityEditorWindow(Opportunity opportunity)
    {
        InitializeComponent();

        currentUserService = App.Host.Services.GetRequiredService<ICurrentUserService>();
        userAccountService = App.Host.Services.GetRequiredService<IUserAccountService>();

        Opportunity = opportunity;
        DataContext = Opportunity;

        // The stage choices are built from the opportunity's current stage, so an existing record
        // can offer a different list than a new one.
        StageBox.ItemsSource = GARNODOR.Core.Crm.OpportunityStageLabels.Current.EditorStages(opportunity.Stage);
        StatusBox.ItemsSource = GARNODOR.Core.Crm.OpportunityStatuses.All;
        EditorHeading.Text = opportunity.Id == 0 ? "New Opportunity" : "Edit Opportunity";

        bool isAdmin = currentUserService.IsAdmin;
        if (!isAdmin)
        {
            // This is set before any user action, so the bound assignee already shows the current
            // username when the dialog opens.
            Opportunity.AssignedUser = currentUserService.Username;
        }

        AssignedUserBox.IsEnabled = isAdmin;

        Loaded += (_, _) => NameBox.Focus();
        // The user list loads on Loaded instead of in the constructor, so the dialog appears
        // without waiting for the service; LoadAssignableUsersAsync catches its own exceptions.
        Loaded += async (_, _) => await LoadAssignableUsersAsync();
    }

    public Opportunity Opportunity { get; }
    /// <summary>
    /// The caller reads this after the dialog closes, and it is trimmed, so surrounding spaces or
    /// newlines never reach the save.
    /// </summary>
    public string StageNotes => StageNotesBox.Text.Trim();

    private async Task LoadAssignableUsersAsync()
    {
        try
        {
            var users = (await userAccountService.GetAllAsync())
                .Where(u => u.IsActive)
                .OrderBy(u => u.DisplayName)
                .ToList();

            if (currentUserService.IsAdmin)
            {
                // Only admins get this placeholder, and it goes in at index 0, before the names
                // sorted by display name.
                users.Insert(0, new UserAccount { Username = "", DisplayName = "(Unassigned)" });
            }

            AssignedUserBox.ItemsSource = users;
        }
        catch (Exception exception)
        {
            // If loading fails, the picker gets no items but the dialog stays open and can still
            // be saved.
            ModernDialogWindow.ShowWarning(
                "Assigned User",
                "Could not load the list of active users: " + exception.Message);
        }
    }

    public bool OpenBusinessProfileRequested { get; private set; }

    private void OpenBusinessButton_Click(object sender, RoutedEventArgs e)
    {
        OpenBusinessProfileRequested = true;
        // Setting DialogResult closes the modal window. False keeps the caller from saving; the
        // caller opens the business profile instead.
        DialogResult = false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Opportunity.Name))
        {
            ModernDialogWindow.ShowWarning("Opportunity validation", "Opportunity Name is required.");
            NameBox.Focus();
            return;
        }

        // An estimated value below 0 is rejected, and so is a probability outside 0 to 100
        // inclusive: 120 or -1 fail, while 0 and 100 pass.
        if (Opportunity.EstimatedValue < 0 || Opportunity.Probability is < 0 or > 100)
        {
            ModernDialogWindow.ShowWarning(
                "Opportunity validation",
                "Estimated Value cannot be negative and Probability must be between 0 and 100.");
            return;
        }

        if (!currentUserService.IsAdmin)
        {
            // The assignee is forced again at save time, so whatever the binding holds by now, a
            // non-admin always saves as their own username.
            Opportunity.AssignedUser = currentUserService.Username;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove is only called while the left button is still down, because WPF throws from
            // DragMove otherwise.
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marking the key handled keeps Escape from reaching the focused control before the dialog
        // closes with false.
        e.Handled = true;
        DialogResult = false;
    }
}
