using GARNODOR.Core.Entities;

namespace GARNODOR.App.ViewModels.Businesses;

/// <summary>
/// Wraps a <see cref="Business"/> so the master grid can carry per-row selection state.
/// All presentation properties below just read from <see cref="Business"/>; the record itself
/// doesn't change when a row is selected or deselected.
/// </summary>
public sealed class BusinessExplorerRowViewModel : ViewModelBase
{
    private bool isSelected;
    private readonly Action<BusinessExplorerRowViewModel> selectionChanged;

    /// <summary>
    /// The callback runs synchronously from the IsSelected setter, so it must not be null. The
    /// owner gets each real change as it happens.
    /// </summary>
    public BusinessExplorerRowViewModel(Business business, Action<BusinessExplorerRowViewModel> selectionChanged)
    {
        Business = business;
        this.selectionChanged = selectionChanged;
    }

    public Business Business { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // The callback fires only when the value actually changes, so assigning the current
            // value again does not notify the owner.
            if (SetProperty(ref isSelected, value))
                selectionChanged(this);
        }
    }

    public int Id => Business.Id;
    public string BusinessName => Business.BusinessName;
    /// <summary>
    /// The label comes from IsPerson alone, so every record shows as exactly one of the two types.
    /// </summary>
    public string RecordType => Business.IsPerson ? "Person" : "Business";
    public string City => Business.City;
    public string Province => Business.Province;
    public string PostalCode => Business.PostalCode;
    public string Phone => Business.Phone;
    public string Email => Business.Email;
    public string Website => Business.Website;
    public string Category => Business.Category;
    public string Industry => Business.Industry;
    public string CrmStatus => Business.CrmStatus;
    public string Status => Business.Status;
    public string Source => Business.Source;
}
