using System.Windows.Controls;

namespace GARNODOR.App.Views.Help;

/// <summary>
/// Read-only, scrollable documentation for analysts and admins.
/// </summary>
public partial class HelpView : UserControl
{
    /// <summary>
    /// The help content lives in the markup; the constructor only loads it.
    /// </summary>
    public HelpView()
    {
        InitializeComponent();
    }
}
