using System.Windows.Controls;

namespace GARNODOR.App.Views.Marketing;

public partial class SmartListsView : UserControl
{
    public SmartListsView()
    {
        InitializeComponent();
    }
}
