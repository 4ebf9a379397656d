/*
 * Builds a startup diagnostic report from the database initialization result and exposes the
 * folder that holds diagnostics.
 */
using GARNODOR.Core.Diagnostics;

namespace GARNODOR.Services.Diagnostics;

public interface IStartupDiagnosticsService
{
    string DiagnosticsDirectory { get; }
    Task<StartupDiagnosticReport> GenerateAsync(DatabaseInitializationResult databaseResult, CancellationToken cancellationToken = default);
}
