/*
 * Contract for view-model navigation with a current view, back navigation and a Navigated event.
 */
using System;

namespace GARNODOR.App.Navigation;

public interface INavigationService
{
    object? CurrentView { get; }

    event Action<object?> Navigated;

    void Navigate(object? viewModel);

    void GoBack();

    bool CanGoBack { get; }
}
