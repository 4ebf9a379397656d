/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GARNODOR.App.Views.DataExport;

public partial class DataExportView : UserControl
{
    public DataExportView()
    {
        InitializeComponent();
    }
}
