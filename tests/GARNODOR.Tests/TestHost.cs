using GARNODOR.Core.Diagnostics;
using GARNODOR.Core.Licensing;
using GARNODOR.Data;
using GARNODOR.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

// AppEditionInfo.DataDirectory follows the process-wide XDG_DATA_HOME, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GARNODOR.Tests;

/// <summary>
/// The program's registrations over a fresh, empty data folder. On Linux
/// <see cref="AppEditionInfo.DataDirectory"/> follows XDG_DATA_HOME, which is pointed at a new temporary folder.
/// </summary>
public sealed class TestHost : IDisposable
{
    public TestHost()
    {
        Root = Path.Combine(Path.GetTempPath(), "garnodor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root); // GetFolderPath gives "" for a folder that doesn't exist
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Directory.CreateDirectory(AppEditionInfo.DataDirectory);

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddServices();
        services.AddData();
        Services = services.BuildServiceProvider();
    }

    /// <summary>The temporary folder standing in for XDG_DATA_HOME.</summary>
    public string Root { get; }

    public ServiceProvider Services { get; }

    /// <summary>Creates or upgrades the database as the program does at startup.</summary>
    public Task<DatabaseInitializationResult> InitializeDatabaseAsync() => DatabaseInitializer.InitializeAsync(Services);

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
