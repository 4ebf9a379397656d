/*
 * Tracks the current view model with a back stack. Navigate pushes the previous view unless it is
 * null or the same instance, and GoBack pops it. Both raise Navigated with the new current view.
 */
namespace GARNODOR.App.Navigation;



public class NavigationService : INavigationService

{

    public object? CurrentView { get; private set; }



    public event Action<object?>? Navigated;



    private readonly Stack<object?> history = new();



    public bool CanGoBack => history.Count > 0;



    public void Navigate(object viewModel)

    {

        if (CurrentView != null && CurrentView != viewModel)

        {

            history.Push(CurrentView);

        }

        CurrentView = viewModel;

        Navigated?.Invoke(viewModel);

    }



    public void GoBack()

    {

        if (!CanGoBack)

        {

            return;

        }



        CurrentView = history.Pop();

        Navigated?.Invoke(CurrentView);

    }

}
