using System.Runtime;
using System.Windows;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using GARNODOR.App.DependencyInjection;
using GARNODOR.App.Helpers;
using GARNODOR.App.Services;
using GARNODOR.App.ViewModels;
using GARNODOR.App.ViewModels.Identity;
using GARNODOR.App.ViewModels.Licensing;
using GARNODOR.App.Views.Dialogs;
using GARNODOR.App.Views.Identity;
using GARNODOR.App.Views.Licensing;
using GARNODOR.Core.Diagnostics;
using GARNODOR.Core.Identity;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;
using GARNODOR.Data;
using GARNODOR.Data.Repositories;
using GARNODOR.Services;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Diagnostics;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Licensing;
using GARNODOR.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace GARNODOR.App;

public partial class App : Application
{
    /// <summary>
    /// The display name of this build, taken from the active edition. This is what every
    /// error dialog and the startup log label the application as.
    /// </summary>
    private static string ProductName => AppEditionInfo.ProductName;

    public static IHost Host { get; private set; } = null!;

    /// <summary>
    /// Application data folder of the active edition: holds the logs and is created at startup.
    /// </summary>
    private static string ApplicationDataDirectory => AppEditionInfo.DataDirectory;

    private static string LogDirectory => Path.Combine(ApplicationDataDirectory, "Logs");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        WindowFit.RegisterForAllWindows();
        ConfigureGlobalExceptionHandling();
        ConfigureHost();

        try
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Directory.CreateDirectory(ApplicationDataDirectory);
            Directory.CreateDirectory(LogDirectory);

            Log.Information("Startup: beginning Host.StartAsync()");
            await Host.StartAsync();
            Log.Information("Startup: Host.StartAsync() completed");

            Log.Information("Startup: checking license activation");
            var licenseService = Host.Services.GetRequiredService<ILicenseService>();
            var activationViewModel = new ActivationViewModel(licenseService);

            if (!await activationViewModel.CheckExistingLicenseAsync())
            {
                var activationWindow = new ActivationWindow(activationViewModel);
                var activationResult = activationWindow.ShowDialog();
                Log.Information(
                    "Startup: activation completed, result={ActivationResult}",
                    activationResult);

                if (activationResult != true)
                {
                    Log.Information(
                        "Startup: activation was cancelled/exited -- shutting down");
                    Shutdown();
                    return;
                }
            }

            Log.Information("Startup: license check completed");

            // A database left behind at a legacy location is migrated BEFORE anything opens
            // the database, so every path below resolves to the one copy of the customer data.
            var databaseErrorLog = Host.Services.GetRequiredService<ILogger<App>>();
            Log.Information("Startup: checking for a legacy-location database to migrate");
            DatabaseLocationMigrator.MigrateIfNeeded(databaseErrorLog);
            Log.Information("Startup: legacy-location database check completed");

            // A database restore staged by the previous session lands here, strictly before
            // the database is opened below.
            Log.Information("Startup: checking for a staged database restore");
            if (PendingRestoreMarker.TryConsume(databaseErrorLog, out var restoredFrom))
            {
                Log.Information("Startup: database was restored from {RestoredFrom}", restoredFrom);
            }
            Log.Information("Startup: staged database restore check completed");

            Log.Information("Startup: checking for a staged full restore");
            if (PendingFullRestoreMarker.TryConsume(databaseErrorLog, out var stagingFolder))
            {
                Log.Information("Startup: full backup was restored from {StagingFolder}", stagingFolder);
            }
            Log.Information("Startup: staged full restore check completed");

            Log.Information("Startup: beginning DatabaseInitializer.InitializeAsync()");
            var databaseResult = await DatabaseInitializer.InitializeAsync(Host.Services);
            Log.Information("Startup: DatabaseInitializer.InitializeAsync() completed");

            var diagnosticsService = Host.Services.GetRequiredService<IStartupDiagnosticsService>();
            Log.Information("Startup: beginning diagnostics report generation");
            var diagnostics = await diagnosticsService.GenerateAsync(databaseResult);
            Log.Information("Startup: diagnostics report generation completed");

            Log.Information(
                "Startup diagnostics written. Version: {Version}; Database: {DatabasePath}; Diagnostics directory: {DiagnosticsDirectory}",
                diagnostics.ApplicationVersion,
                diagnostics.DatabasePath,
                diagnosticsService.DiagnosticsDirectory);

            Log.Information("Startup: beginning legacy sample data cleanup");
            using (var scope = Host.Services.CreateScope())
            {
                var businessService = scope.ServiceProvider.GetRequiredService<IBusinessService>();
                var removed = await businessService.RemoveSampleDataAsync();

                if (removed > 0)
                {
                    Log.Information("Startup: removed {Count} legacy sample business(es)", removed);
                }
            }

            Log.Information("Startup: legacy sample data cleanup completed");

            Log.Information("Startup: beginning theme load/apply");
            using (var scope = Host.Services.CreateScope())
            {
                var preferences = scope.ServiceProvider.GetRequiredService<IUserPreferencesService>();
                var theme = scope.ServiceProvider.GetRequiredService<IThemeService>();
                var userPreferences = await preferences.LoadAsync();

                Log.Information("Startup: preferences loaded, theme={ThemeName}", userPreferences.ThemeName);
                theme.ApplyTheme(userPreferences.ThemeName);
                Log.Information("Startup: theme applied");
            }

            Log.Information("Startup: theme load/apply completed");

            Log.Information("Startup: beginning login");
            // Resolved here so the pre-login user list can also record login events.
            var loginHistoryRepository = Host.Services.GetRequiredService<ILoginHistoryRepository>();
            var loginViewModel = new LoginViewModel(
                Host.Services.GetRequiredService<IUserAccountService>(),
                Host.Services.GetRequiredService<ICurrentUserService>(),
                loginHistoryRepository);

            await loginViewModel.InitializeAsync();

            var loginWindow = new LoginWindow(loginViewModel);
            var loginResult = loginWindow.ShowDialog();
            Log.Information("Startup: login completed, result={LoginResult}", loginResult);

            if (loginResult != true)
            {
                Log.Information("Startup: login was cancelled -- shutting down");
                Shutdown();
                return;
            }

            // The activation and login windows are modal dialogs shown under OnExplicitShutdown;
            // from here on, closing the main window exits the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            Log.Information("Startup: resolving MainWindow");
            var mainWindow = Host.Services.GetRequiredService<MainWindow>();
            Log.Information("Startup: MainWindow resolved, calling Show()");
            MainWindow = mainWindow;
            mainWindow.Show();
            Log.Information("Startup: MainWindow.Show() returned");

            // Diagnostic heartbeat -- does the UI thread ever stop being serviced?
            var heartbeat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            heartbeat.Tick += (_, _) => Log.Information("UI thread heartbeat");
            heartbeat.Start();

            var renderHeartbeat = DateTime.MinValue;
            System.Windows.Media.CompositionTarget.Rendering += (_, _) =>
            {
                var now = DateTime.UtcNow;
                if ((now - renderHeartbeat).TotalMilliseconds >= 500)
                {
                    renderHeartbeat = now;
                    Log.Information("Render pipeline heartbeat");
                }
            };

            Host.Services.GetRequiredService<IKeyDateReminderService>().Start();

            Log.Information(
                "{ProductName} started successfully. Database: {DatabasePath}. Pending migrations at startup: {PendingCount}. Integrity: {IntegrityMessage}",
                ProductName,
                databaseResult.DatabasePath,
                databaseResult.PendingMigrations.Count,
                databaseResult.IntegrityMessage);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "{ProductName} failed during startup", ProductName);
            ModernDialogWindow.ShowError(
                $"{ProductName} Startup Error",
                BuildStartupErrorMessage(ex));
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (Host is not null)
            {
                // OnExit runs on the UI thread, so awaiting the host's shutdown directly would deadlock;
                // record the departure and stop the host on a worker, then block the exit until it finishes.
                Task.Run(async () =>
                {
                    await RecordAppClosedIfSignedInAsync();
                    await Host.StopAsync(TimeSpan.FromSeconds(5));
                    Host.Dispose();
                }).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while stopping application host");
        }
        finally
        {
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Records an "application closed" login-history entry when someone is signed in. The pre-login
    /// user list does not count as signed-in, so it is skipped.
    /// </summary>
    private static async Task RecordAppClosedIfSignedInAsync()
    {
        try
        {
            var user = Host.Services.GetRequiredService<ICurrentUserService>().Current;

            if (user is null)
            {
                return; // Exited at the pre-login user list -- nobody signed in.
            }

            var repository = Host.Services.GetRequiredService<ILoginHistoryRepository>();
            await repository.RecordAsync(user.Username, user.DisplayName, "AppClosed");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "App.OnExit: failed to record app-closed history");
        }
    }

    private static void ConfigureHost()
    {
        Directory.CreateDirectory(LogDirectory);

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(LogDirectory, "garnodor-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 262_144_000, // 250 MB soft cap before roll
                rollOnFileSizeLimit: true,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(2),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(services =>
            {
                services.AddTransient<MainWindow>();
                services.AddTransient<MainViewModel>();

                services.AddServices();
                services.AddData();
                services.AddAppServices();
            })
            .Build();
    }

    private void ConfigureGlobalExceptionHandling()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            if (args.Exception is HostAbortedException)
            {
                // EF Core's design-time tooling voluntarily aborts Host startup; not a real error.
                Log.Debug(args.Exception, "Host build aborted by EF Core design-time tooling (expected).");
                args.Handled = true;
                return;
            }

            Log.Error(args.Exception, "Unhandled WPF dispatcher exception");

            ModernDialogWindow.ShowError(
                ProductName + " Error",
                BuildRuntimeErrorMessage(args.Exception));

            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is HostAbortedException)
            {
                // EF Core design-time tooling; expected.
                return;
            }

            if (args.ExceptionObject is Exception ex)
            {
                Log.Fatal(
                    ex,
                    "Unhandled application-domain exception. IsTerminating: {IsTerminating}",
                    args.IsTerminating);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            args.SetObserved();
        };
    }

    private static string BuildStartupErrorMessage(Exception exception)
    {
        var message = exception.InnerException?.Message ?? exception.Message;

        return
            "GARNODOR could not complete startup.\n\n" +
            message +
            "\n\nA detailed error was written to:\n" +
            LogDirectory +
            "\n\nStartup stopped safely. The database was not opened for normal use.";
    }

    private static string BuildRuntimeErrorMessage(Exception exception)
    {
        return
            "GARNODOR encountered an unexpected error.\n\n" +
            exception.Message +
            "\n\nThe error was logged. Save your work and restart GARNODOR if the current workspace behaves unexpectedly.";
    }
}
