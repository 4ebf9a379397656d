/*
 * A modal dialog edits a follow-up object that the caller passes in. The constructor copies the
 * type, subject, description and due date into the controls. Save checks the input and writes the
 * values back into that same object, so the caller reads the changes from it after ShowDialog
 * returns true. Cancel and Escape close the dialog without touching the object.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using GARNODOR.Core.Entities;

namespace GARNODOR.App.Views.Businesses
{
    public partial class FollowUpEditorWindow : Window
    {
        public BusinessFollowUp FollowUp { get; }

        /// <param name="followUp">The follow-up being edited.</param>
        /// <param name="followUpTypes">Suggested types to populate the combo box.</param>
        public FollowUpEditorWindow(BusinessFollowUp followUp, IEnumerable<string> followUpTypes)
        {
            InitializeComponent();
            FollowUp = followUp;

            TypeBox.ItemsSource = followUpTypes;
            // If the current type is not among the suggestions, the combo box may show no
            // selection; Save then keeps the existing type.
            TypeBox.SelectedItem = followUp.Type;
            SubjectBox.Text = followUp.Subject;
            DescriptionBox.Text = followUp.Description;
            DueDatePicker.SelectedDate = followUp.DueAt;

            Loaded += (_, _) => SubjectBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SubjectBox.Text))
            {
                StatusText.Text = "Enter a subject first.";
                SubjectBox.Focus();
                return;
            }
            // The pattern unwraps the nullable date into due and rejects an empty picker.
            if (DueDatePicker.SelectedDate is not { } due)
            {
                StatusText.Text = "Pick a due date first.";
                return;
            }

            // With no selection, the as-cast yields null and the current type is kept.
            FollowUp.Type = TypeBox.SelectedItem as string ?? FollowUp.Type;
            FollowUp.Subject = SubjectBox.Text.Trim();
            FollowUp.Description = DescriptionBox.Text.Trim();
            FollowUp.DueAt = due;

            // Setting DialogResult closes the window, and ShowDialog returns true to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Escape is caught on the preview pass, so it closes the dialog even when a child control
        /// has focus.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            DialogResult = false;
        }
    }
}
