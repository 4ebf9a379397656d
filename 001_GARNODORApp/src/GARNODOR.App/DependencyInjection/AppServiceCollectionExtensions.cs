using GARNODOR.App.Navigation;
using GARNODOR.App.Services;
using GARNODOR.App.ViewModels.Import;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.App.DependencyInjection;

public static class AppServiceCollectionExtensions
{
    /// <summary>
    /// Registers the App's own services. They hold UI state for the whole session, so they are
    /// singletons; each import session resolves its own <see cref="ImportWizardViewModel"/> in a new scope.
    /// </summary>
    public static IServiceCollection AddAppServices(this IServiceCollection services)
    {
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IApplicationDialogService, ApplicationDialogService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<INotificationCenterService, NotificationCenterService>();
        services.AddSingleton<IImportWizardSessionFactory, ImportWizardSessionFactory>();
        services.AddTransient<ImportWizardViewModel>();
        return services;
    }
}
