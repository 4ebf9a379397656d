using System.IO.Compression;
using System.Text.Json;
using GARNODOR.Core.Diagnostics;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;
using GARNODOR.Data;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Diagnostics;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GARNODOR.Tests;

public class SettingsBackupTests
{
    private static async Task AddBusinessAsync(TestHost host, string name)
    {
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IBusinessService>().AddAsync(new Business { BusinessName = name });
    }

    private static async Task<string> BusinessNamesAsync(TestHost host)
    {
        using var scope = host.Services.CreateScope();
        return string.Join(",", (await scope.ServiceProvider.GetRequiredService<IBusinessService>().GetAllAsync()).Select(b => b.BusinessName));
    }

    [Fact]
    public async Task Preferences_are_saved_and_loaded_with_per_user_settings()
    {
        using var host = new TestHost();
        var preferences = host.Services.GetRequiredService<IUserPreferencesService>();
        var saved = await preferences.LoadAsync();
        saved.ThemeName = "Dark";
        saved.GetPersonal("Ana").ThemeName = "High Contrast";
        saved.GetOrCreateReportFilter("SourceChannel").SelectedPreset = "This Year";
        await preferences.SaveAsync(saved);

        var loaded = await new JsonUserPreferencesService().LoadAsync();

        Assert.Equal("Dark", loaded.ThemeName);
        Assert.Equal("High Contrast", loaded.GetPersonal("ana").ThemeName);
        Assert.Equal("Dark", loaded.GetPersonal("ben").ThemeName);
        Assert.Equal("This Year", loaded.GetOrCreateReportFilter("sourcechannel").SelectedPreset);
    }

    [Fact]
    public async Task Unreadable_preferences_load_as_defaults_and_are_set_aside()
    {
        using var host = new TestHost();
        await File.WriteAllTextAsync(JsonUserPreferencesService.GetPreferencesPath(), "{ not json");

        var loaded = await host.Services.GetRequiredService<IUserPreferencesService>().LoadAsync();

        Assert.Equal("Light", loaded.ThemeName);
        Assert.False(File.Exists(JsonUserPreferencesService.GetPreferencesPath()));
        Assert.Single(Directory.GetFiles(AppEditionInfo.DataDirectory, "preferences-corrupt-*.json"));
    }

    [Fact]
    public async Task A_database_backup_staged_for_restore_replaces_the_database_at_the_next_start()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        await AddBusinessAsync(host, "Kept");
        var backup = await host.Services.GetRequiredService<IDatabaseBackupService>().CreateBackupAsync(Path.Combine(host.Root, "Backups"), "Manual");
        await AddBusinessAsync(host, "Added later");

        PendingRestoreMarker.Stage(backup);
        Assert.True(PendingRestoreMarker.TryConsume(NullLogger.Instance, out var appliedFrom));

        Assert.Equal(backup, appliedFrom);
        Assert.Equal("Kept", await BusinessNamesAsync(host));
        Assert.False(PendingRestoreMarker.TryConsume(NullLogger.Instance, out _));
    }

    [Fact]
    public async Task A_full_backup_zips_data_and_settings_and_its_staged_restore_brings_them_back()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        await AddBusinessAsync(host, "Kept");
        var data = AppEditionInfo.DataDirectory;
        Directory.CreateDirectory(Path.Combine(data, "Documents", "7"));
        await File.WriteAllTextAsync(Path.Combine(data, "Documents", "7", "quote.txt"), "quote");
        await File.WriteAllTextAsync(Path.Combine(data, "smtp-settings.json"), """{ "Host": "smtp.example", "EncryptedPassword": "secret" }""");
        var preferences = host.Services.GetRequiredService<IUserPreferencesService>();
        var settings = await preferences.LoadAsync();
        settings.ThemeName = "Dark";
        await preferences.SaveAsync(settings);
        var accounts = host.Services.GetRequiredService<IUserAccountService>();
        await accounts.CreateFirstAdminAsync("owner", "Owner", "Secret-123");
        var fullBackup = host.Services.GetRequiredService<IFullBackupService>();

        var zip = await fullBackup.CreateFullBackupAsync(Path.Combine(host.Root, "Out", "full.zip"));

        using (var archive = ZipFile.OpenRead(zip))
        {
            Assert.Subset(archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToHashSet(),
                new HashSet<string> { "database.db", "Documents/7/quote.txt", "preferences.json", "smtp-settings.json", "manifest.txt" });
            using var smtp = archive.GetEntry("smtp-settings.json")!.Open();
            var redacted = (await JsonSerializer.DeserializeAsync<SmtpSettings>(smtp))!;
            Assert.Equal(("smtp.example", ""), (redacted.Host, redacted.EncryptedPassword));
        }

        await AddBusinessAsync(host, "Added later");
        settings.ThemeName = "Light";
        await preferences.SaveAsync(settings);
        File.Delete(Path.Combine(data, "Documents", "7", "quote.txt"));
        File.Delete(Path.Combine(data, "users.json"));
        var validation = await fullBackup.PrepareRestoreAsync(zip);
        Assert.True(validation.IsValid, validation.Message);
        PendingFullRestoreMarker.Stage(validation.StagingFolder!);
        Assert.True(PendingFullRestoreMarker.TryConsume(NullLogger.Instance, out _));

        Assert.Equal("Kept", await BusinessNamesAsync(host));
        Assert.Equal("Dark", (await preferences.LoadAsync()).ThemeName);
        Assert.True(File.Exists(Path.Combine(data, "Documents", "7", "quote.txt")));
        Assert.Equal("owner", Assert.Single(await accounts.GetAllAsync()).Username);
        Assert.False(Directory.Exists(validation.StagingFolder));
    }

    [Fact]
    public async Task A_zip_without_a_database_is_refused_for_restore_and_leaves_nothing_staged()
    {
        using var host = new TestHost();
        var zip = Path.Combine(host.Root, "other.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("readme.txt");

        var validation = await host.Services.GetRequiredService<IFullBackupService>().PrepareRestoreAsync(zip);

        Assert.False(validation.IsValid);
        Assert.Contains("database.db", validation.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(AppEditionInfo.DataDirectory, "_pending-full-restore")));
    }

    [Fact]
    public async Task Startup_diagnostics_write_the_latest_report_and_a_dated_copy()
    {
        using var host = new TestHost();
        var result = await host.InitializeDatabaseAsync();
        var diagnostics = host.Services.GetRequiredService<IStartupDiagnosticsService>();

        var report = await diagnostics.GenerateAsync(result);

        Assert.Equal(AppDbContext.GetDatabasePath(), report.DatabasePath);
        Assert.Equal(result.AppliedMigrations.Count.ToString(), report.Values["AppliedMigrations"]);
        var latest = JsonSerializer.Deserialize<StartupDiagnosticReport>(await File.ReadAllTextAsync(Path.Combine(diagnostics.DiagnosticsDirectory, "startup-latest.json")))!;
        Assert.Equal(report.DatabasePath, latest.DatabasePath);
        Assert.Equal(2, Directory.GetFiles(diagnostics.DiagnosticsDirectory, "startup-*.json").Length);
    }

    [Fact]
    public async Task The_backup_dispatcher_makes_a_due_backup_once_and_prunes_old_automatic_ones()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var folder = Path.Combine(host.Root, "Auto");
        Directory.CreateDirectory(folder);
        var old = Enumerable.Range(1, 4).Select(i => Path.Combine(folder, $"{AutoBackupRetention.FilePrefix}2026010{i}-020000.zip")).ToList();
        foreach (var (path, i) in old.Select((p, i) => (p, i)))
        {
            await File.WriteAllTextAsync(path, "");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-30 - i));
        }
        var manual = Path.Combine(folder, "GARNODOR-FullBackup-old.zip");
        await File.WriteAllTextAsync(manual, "");
        File.SetLastWriteTimeUtc(manual, DateTime.UtcNow.AddDays(-90));
        var preferences = host.Services.GetRequiredService<IUserPreferencesService>();
        var settings = await preferences.LoadAsync();
        (settings.AutoBackupEnabled, settings.AutoBackupHourOfDay, settings.BackupFolderPath, settings.AutoBackupKeepDays) = (true, 2, folder, 14);
        await preferences.SaveAsync(settings);
        var dispatcher = (BackupDispatcherService)host.Services.GetRequiredService<IBackupDispatcherService>();
        string? completed = null;
        dispatcher.BackupCompleted += path => completed = path;
        var now = DateTime.Today.AddHours(9);

        var made = await dispatcher.CheckOnceAsync(now);

        Assert.Equal(completed, made);
        Assert.Equal(Path.Combine(folder, $"{AutoBackupRetention.FilePrefix}{now:yyyyMMdd-HHmmss}.zip"), made);
        using (var archive = ZipFile.OpenRead(made!))
            Assert.NotNull(archive.GetEntry("database.db"));
        Assert.Equal(now, (await preferences.LoadAsync()).AutoBackupLastRunAtLocal);
        Assert.Equal(new[] { made!, old[0], old[1], manual }.Order(), Directory.GetFiles(folder).Order());
        Assert.Null(await dispatcher.CheckOnceAsync(now.AddHours(1)));
    }

    [Theory]
    [InlineData(false, 2, 0, null, "2026-03-02 09:00", false)]
    [InlineData(true, 9, 30, null, "2026-03-02 09:29", false)]
    [InlineData(true, 9, 30, null, "2026-03-02 09:30", true)]
    [InlineData(true, 9, 30, "2026-03-02 09:31", "2026-03-02 18:00", false)]
    [InlineData(true, 9, 30, "2026-03-02 08:00", "2026-03-02 18:00", true)]  // a run earlier that day doesn't count
    public void Automatic_backup_is_due_once_a_day_from_its_time(bool enabled, int hour, int minute, string? lastRun, string now, bool expected)
    {
        var preferences = new UserPreferences
        {
            AutoBackupEnabled = enabled,
            AutoBackupHourOfDay = hour,
            AutoBackupMinuteOfDay = minute,
            AutoBackupLastRunAtLocal = lastRun is null ? null : DateTime.Parse(lastRun),
        };

        Assert.Equal(expected, BackupScheduleCalculator.IsDue(preferences, DateTime.Parse(now)));
    }
}
