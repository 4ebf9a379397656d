using System.Windows;
using GARNODOR.App.ViewModels.Licensing;

namespace GARNODOR.App.Views.Licensing;

/// <summary>
/// Asks for a licence key at startup when there is no valid licence. It closes with
/// <c>DialogResult = true</c> only when the licence server activated the key; Exit or closing the
/// window leaves the result false and the application shuts down.
/// </summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow(ActivationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Activated += () => DialogResult = true;
    }
}
