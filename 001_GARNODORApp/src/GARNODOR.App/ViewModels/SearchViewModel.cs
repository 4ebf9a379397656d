/*
 * Keeps a bindable list of businesses that match SearchText. LoadAsync, SearchCommand and
 * ClearCommand all go through SearchAsync, which empties Results, asks the business service for up
 * to 250 matches and selects the first one.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GARNODOR.App.Commands;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Businesses;

namespace GARNODOR.App.ViewModels;

public class SearchViewModel : ViewModelBase
{
    private readonly IBusinessService businessService;
    private Business? selectedBusiness;
    private string searchText = string.Empty;

    public ObservableCollection<Business> Results { get; } = new();

    public SearchViewModel(IBusinessService businessService)
    {
        this.businessService = businessService;

        SearchCommand = new AsyncRelayCommand(async _ => await SearchAsync());
        ClearCommand = new AsyncRelayCommand(async _ =>
        {
            SearchText = string.Empty;
            await SearchAsync();
        });
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            searchText = value;
            OnPropertyChanged(nameof(SearchText));
        }
    }

    public Business? SelectedBusiness
    {
        get => selectedBusiness;
        set
        {
            selectedBusiness = value;
            OnPropertyChanged(nameof(SelectedBusiness));
            OnPropertyChanged(nameof(HasSelectedBusiness));
        }
    }

    public bool HasSelectedBusiness => SelectedBusiness != null;

    public ICommand SearchCommand { get; }
    public ICommand ClearCommand { get; }

    public async Task LoadAsync()
    {
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        // The list is cleared before the await, so it shows empty while the query runs. If the
        // service throws, Results stays empty and SelectedBusiness keeps its previous value.
        Results.Clear();

        var businesses = await businessService.SearchAsync(SearchText, 250);
        foreach (var business in businesses)
        {
            Results.Add(business);
        }

        // FirstOrDefault gives null when nothing matches, so HasSelectedBusiness becomes false.
        SelectedBusiness = Results.FirstOrDefault();
    }
}
