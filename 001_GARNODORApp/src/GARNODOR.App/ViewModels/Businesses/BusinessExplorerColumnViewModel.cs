/*
 * Describes one explorer grid column: its header, the property it binds, its width, and its
 * visibility and display order, which are the only two properties that raise change notifications
 * when set.
 */
namespace GARNODOR.App.ViewModels.Businesses;

public class BusinessExplorerColumnViewModel : ViewModelBase
{
    private bool isVisible = true;
    private int displayOrder;

    public bool IsVisible
    {
        get => isVisible;
        set => SetProperty(ref isVisible, value);
    }

    public int DisplayOrder
    {
        get => displayOrder;
        set => SetProperty(ref displayOrder, value);
    }

    public string Header { get; set; } = "";
    public string PropertyName { get; set; } = "";
    public double Width { get; set; } = 140;
}
