/*
 * Binds one import wizard view model to its own dependency-injection scope. The factory creates a
 * scope, resolves the view model from it and wraps both in a session. The session's Dispose calls
 * CancelCurrentOperation on the view model before disposing the scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.App.ViewModels.Import;

public sealed class ImportWizardSession : IDisposable
{
    private readonly IServiceScope scope;
    private bool isDisposed;

    internal ImportWizardSession(IServiceScope scope, ImportWizardViewModel viewModel)
    {
        this.scope = scope;
        ViewModel = viewModel;
    }

    public ImportWizardViewModel ViewModel { get; }

    public bool IsDisposed => isDisposed;

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // Set before cleanup so that repeated Dispose calls return early and the scope is disposed
        // only once.
        isDisposed = true;
        ViewModel.CancelCurrentOperation();
        scope.Dispose();
    }
}

public sealed class ImportWizardSessionFactory : IImportWizardSessionFactory
{
    private readonly IServiceScopeFactory scopeFactory;

    public ImportWizardSessionFactory(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    public ImportWizardSession Create()
    {
        var scope = scopeFactory.CreateScope();
        try
        {
            var viewModel = scope.ServiceProvider.GetRequiredService<ImportWizardViewModel>();
            return new ImportWizardSession(scope, viewModel);
        }
        catch
        {
            // If resolving fails, no session owns the scope yet, so it is disposed here before the
            // exception is rethrown.
            scope.Dispose();
            throw;
        }
    }
}
