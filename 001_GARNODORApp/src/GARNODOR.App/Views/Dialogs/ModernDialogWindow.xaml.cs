/*
 * A frameless message box that takes a title, a message, a severity and a button set. The
 * constructor sets the icon colour and glyph from the severity and builds either a No/Yes pair or
 * a single OK button. Each button calls Finish, which records DialogChoice, sets DialogResult and
 * closes the window; Escape closes it with DialogChoice left at null. Static helpers create the
 * dialog, show it modally and, in Confirm's case, read DialogChoice back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GARNODOR.App.Views.Dialogs
{
    public partial class ModernDialogWindow : Window
    {
        /// <summary>True when the user confirmed (OK or Yes), false when they chose No, null when dismissed with Escape or closed.</summary>
        public bool? DialogChoice { get; private set; }

        /// <summary>
        /// Sets the owner the same way as the campaign window: it uses the main window when that is
        /// loaded and is not this dialog, and otherwise centers on the screen.
        /// </summary>
        public ModernDialogWindow(string title, string message, DialogSeverity severity, DialogButtons buttons)
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;
            ApplySeverity(severity);
            BuildButtons(buttons);

            if (Application.Current?.MainWindow is { IsLoaded: true } main && main != this)
                Owner = Application.Current.MainWindow;
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Info and Question share the blue colour, and Warning and Error share the "!" glyph but
        /// differ in colour. Any value outside the four cases falls back to the Info look.
        /// </summary>
        private void ApplySeverity(DialogSeverity severity)
        {
            string color;
            string glyph;
            switch (severity)
            {
                case DialogSeverity.Info:
                    color = "#009CDE"; glyph = "i"; break;
                case DialogSeverity.Warning:
                    color = "#F59E0B"; glyph = "!"; break;
                case DialogSeverity.Error:
                    color = "#DC2626"; glyph = "!"; break;
                case DialogSeverity.Question:
                    color = "#009CDE"; glyph = "?"; break;
                default:
                    color = "#009CDE"; glyph = "i"; break;
            }
            // The hex string is parsed through ColorConverter into a Color for a new solid brush.
            IconBadge.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
            IconText.Text = glyph;
        }

        /// <summary>
        /// Only YesNo gives two buttons; every other DialogButtons value gives a single OK button.
        /// SetResourceReference looks up the named styles dynamically, so they must exist in the
        /// app's resources.
        /// </summary>
        private void BuildButtons(DialogButtons buttons)
        {
            ButtonPanel.Children.Clear();
            if (buttons == DialogButtons.YesNo)
            {
                var no = new Button
                {
                    Content = "No",
                    MinWidth = 90,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                no.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButtonStyle");
                no.Click += (_, _) => Finish(false);
                ButtonPanel.Children.Add(no);

                var yes = new Button { Content = "Yes", MinWidth = 90 };
                yes.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButtonStyle");
                yes.Click += (_, _) => Finish(true);
                ButtonPanel.Children.Add(yes);
                // Yes is focused right away while the window is built, whereas OK's focus is
                // deferred to the Loaded event.
                yes.Focus();
            }
            else
            {
                var ok = new Button { Content = "OK", MinWidth = 100 };
                ok.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButtonStyle");
                ok.Click += (_, _) => Finish(true);
                ButtonPanel.Children.Add(ok);
                Loaded += (_, _) => ok.Focus();
            }
        }

        /// <summary>
        /// Assigning DialogResult is only allowed on a window opened with ShowDialog, which every
        /// helper here uses.
        /// </summary>
        private void Finish(bool choice)
        {
            DialogChoice = choice;
            DialogResult = choice;
            Close();
        }

        /// <summary>
        /// Escape leaves DialogResult unset and clears DialogChoice, so it is treated as dismissal
        /// rather than No.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogChoice = null;
                Close();
            }
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Convenience helpers so call sites don't have to construct the
        /// dialog and call ShowDialog manually.
        /// </summary>
        public static void ShowInfo(string title, string message)
        {
            new ModernDialogWindow(title, message, DialogSeverity.Info, DialogButtons.Ok).ShowDialog();
        }

        public static void ShowWarning(string title, string message)
        {
            new ModernDialogWindow(title, message, DialogSeverity.Warning, DialogButtons.Ok).ShowDialog();
        }

        public static void ShowError(string title, string message)
        {
            new ModernDialogWindow(title, message, DialogSeverity.Error, DialogButtons.Ok).ShowDialog();
        }

        /// <summary>
        /// Returns true only for Yes; No, Escape and closing the window all return false.
        /// </summary>
        public static bool Confirm(string title, string message)
        {
            var dialog = new ModernDialogWindow(title, message, DialogSeverity.Question, DialogButtons.YesNo);
            dialog.ShowDialog();
            return dialog.DialogChoice == true;
        }
    }
}
