/*
 * A modal dialog edits the text of a note object that the caller passes in. Save rejects blank
 * input, stores the trimmed text on that object and returns true from ShowDialog. Cancel and
 * Escape return false and leave the note unchanged.
 */
using System.Windows;
using System.Windows.Input;
using GARNODOR.Core.Entities;

namespace GARNODOR.App.Views.Businesses
{
    public partial class NoteEditorWindow : Window
    {
        /// <summary>The note being edited. Its <see cref="BusinessNote.Text"/> is updated
        /// in place when the user clicks Save.</summary>
        public BusinessNote Note { get; }

        public NoteEditorWindow(BusinessNote note)
        {
            InitializeComponent();
            Note = note;
            NoteTextBox.Text = note.Text;
            Loaded += (_, _) => NoteTextBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Text that is only whitespace counts as empty, so a note can never be saved blank.
            if (string.IsNullOrWhiteSpace(NoteTextBox.Text))
            {
                StatusText.Text = "Enter some text first.";
                NoteTextBox.Focus();
                return;
            }

            Note.Text = NoteTextBox.Text.Trim();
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
        /// Escape is handled on the preview pass, so it dismisses the dialog before the text box
        /// can act on it.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            DialogResult = false;
        }
    }
}
