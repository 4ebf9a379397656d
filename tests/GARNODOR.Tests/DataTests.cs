using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Core.Segmentation;
using GARNODOR.Data;
using GARNODOR.Data.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

public class DataTests
{
    private static readonly string[] Tables =
    [
        "Businesses", "BusinessNotes", "BusinessFollowUps", "BusinessActivities", "ActivityAttachments",
        "ActivityReminders", "BusinessKeyDates", "BusinessDocuments", "ImportSessions", "MappingTemplates",
        "Opportunities", "OpportunityStageHistory", "LoginHistory", "SmartLists", "SegmentDefinitions",
        "EmailTemplates", "EmailCampaigns", "EmailCampaignRecipients", "EmailOpenEvents", "EmailSuppressions",
        "DirectMailCampaigns", "DirectMailCampaignRecipients",
    ];

    [Fact]
    public async Task Initializer_creates_a_new_database_then_finds_it_up_to_date()
    {
        using var host = new TestHost();

        var created = await host.InitializeDatabaseAsync();
        Assert.Equal("New database created.", created.IntegrityMessage);
        Assert.Equal(AppDbContext.GetDatabasePath(), created.DatabasePath);
        var tables = await TableNamesAsync(created.DatabasePath);
        Assert.All(Tables.Append("BusinessSearchIndex"), table => Assert.Contains(table, tables));

        var again = await host.InitializeDatabaseAsync();
        Assert.Equal("Database is up to date.", again.IntegrityMessage);
        Assert.Empty(again.PendingMigrations);
    }

    [Fact]
    public async Task Initializer_baselines_an_EnsureCreated_database_and_sets_aside_an_older_one()
    {
        using (var host = new TestHost())
        {
            using (var scope = host.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                await db.Database.EnsureCreatedAsync();
                db.Businesses.Add(new Business { BusinessName = "Kept Bakery" });
                await db.SaveChangesAsync();
            }

            var result = await host.InitializeDatabaseAsync();
            Assert.Equal("Database is up to date.", result.IntegrityMessage);
            Assert.Equal(["20261020183626_InitialCreate"], result.AppliedMigrations);

            using var search = host.Services.CreateScope();
            var found = await search.ServiceProvider.GetRequiredService<IBusinessRepository>()
                .SearchSmartAsync(new BusinessSearchCriteria { SearchText = "Kept", MaxResults = 10 });
            Assert.Equal("Kept Bakery", Assert.Single(found).BusinessName);
        }

        using (var host = new TestHost())
        {
            await ExecuteAsync(AppDbContext.GetDatabasePath(), "CREATE TABLE Businesses (Id INTEGER PRIMARY KEY, BusinessName TEXT);");

            var result = await host.InitializeDatabaseAsync();
            Assert.Equal("New database created; the earlier test database was set aside.", result.IntegrityMessage);
            Assert.True(File.Exists(result.BackupPath));
            Assert.Contains("EmailCampaigns", await TableNamesAsync(result.DatabasePath));
        }
    }

    [Fact]
    public async Task Business_repository_adds_finds_and_imports()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        using var scope = host.Services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IBusinessRepository>();

        await repository.AddAsync(new Business { BusinessName = "Maple Leaf Bakery", City = "Toronto" });
        await repository.AddAsync(new Business { BusinessName = "Harbour Tools", City = "Halifax" });

        var bakery = Assert.Single(await repository.SearchSmartAsync(
            new BusinessSearchCriteria { SearchText = "mapl", MaxResults = 50 }));
        Assert.Equal("Maple Leaf Bakery", bakery.BusinessName);

        var result = await repository.ExecuteImportAsync(
        [
            new ImportBusinessInstruction
            {
                Record = new BusinessRecord { SourceRowNumber = 1, BusinessName = "North Star Cafe", City = "Ottawa" },
                Action = ImportBusinessAction.CreateNew,
            },
            new ImportBusinessInstruction
            {
                Record = new BusinessRecord
                {
                    SourceRowNumber = 2, BusinessName = "Maple Leaf Bakery Inc", City = "Montreal", Email = "hello@maple.example",
                },
                Action = ImportBusinessAction.UpdateExisting,
                ExistingBusinessId = bakery.Id,
                UpdateMode = ImportUpdateMode.FillBlankExistingFieldsOnly,
            },
        ], "Test import");

        Assert.Equal((1, 1, 0, 0), (result.CreatedCount, result.UpdatedCount, result.SkippedCount, result.FailedCount));
        var updated = await repository.GetByIdAsync(bakery.Id);
        Assert.Equal(("Maple Leaf Bakery", "Toronto", "hello@maple.example"), (updated!.BusinessName, updated.City, updated.Email));
        Assert.Equal(3, await repository.CountAsync());
        Assert.Equal("Test import", Assert.Single(await repository.SearchSmartAsync(
            new BusinessSearchCriteria { SearchText = "north star", MaxResults = 50 })).Source);

        // Text matching more than 5000 rows: every match is counted and returned.
        await repository.ExecuteImportAsync(Enumerable.Range(1, 5001).Select(i => new ImportBusinessInstruction
        {
            Record = new BusinessRecord { SourceRowNumber = i, BusinessName = $"Cedar Shop {i:D4}" },
            Action = ImportBusinessAction.CreateNew,
        }).ToList(), "Cedar import");
        var cedar = new BusinessSearchCriteria { SearchText = "cedar", MaxResults = 25000 };
        Assert.Equal(5001, await repository.CountForSmartSearchAsync(cedar));
        Assert.Equal(5001, (await repository.SearchSmartAsync(cedar)).Count);
    }

    [Fact]
    public async Task Segment_operators_select_the_matching_businesses()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        using var scope = host.Services.CreateScope();
        var businesses = scope.ServiceProvider.GetRequiredService<IBusinessRepository>();
        await businesses.AddAsync(new Business { BusinessName = "A", City = "Toronto", Email = "a@example.com" });
        await businesses.AddAsync(new Business { BusinessName = "B", City = "Halifax" });
        await businesses.AddAsync(new Business { BusinessName = "C", City = "North Toronto", Email = "c@example.com" });
        var segments = scope.ServiceProvider.GetRequiredService<ISegmentRepository>();

        async Task<string> NamesAsync(string field, SegmentOperator op, string value = "")
        {
            var criteria = new SegmentCriteria
            {
                Groups = [new SegmentGroup { Rules = [new SegmentRule { Field = field, Operator = op, Value = value }] }],
            };
            var result = await segments.ExecuteAsync(criteria);
            return string.Concat(result.Businesses.Select(x => x.BusinessName).Order());
        }

        Assert.Equal("BC", await NamesAsync("City", SegmentOperator.NotEquals, "toronto"));
        Assert.Equal("B", await NamesAsync("City", SegmentOperator.NotContains, "Toronto"));
        Assert.Equal("B", await NamesAsync("Email", SegmentOperator.IsEmpty));
        Assert.Equal("AC", await NamesAsync("Email", SegmentOperator.IsNotEmpty));
    }

    [Fact]
    public async Task Backup_validation_accepts_a_backup_and_rejects_other_files()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var backups = host.Services.GetRequiredService<IDatabaseBackupService>();

        var backup = await backups.CreateBackupAsync(Path.Combine(host.Root, "Backups"), "Manual");
        Assert.True((await backups.ValidateBackupFileAsync(backup)).IsValid);

        var notDatabase = Path.Combine(host.Root, "notes.db");
        await File.WriteAllTextAsync(notDatabase, "not a database at all");
        Assert.False((await backups.ValidateBackupFileAsync(notDatabase)).IsValid);

        var older = Path.Combine(host.Root, "older.db");
        await ExecuteAsync(older, "CREATE TABLE Businesses (Id INTEGER PRIMARY KEY, BusinessName TEXT);");
        Assert.Contains("earlier test version", (await backups.ValidateBackupFileAsync(older)).Message);
    }

    private static async Task ExecuteAsync(string databasePath, string sql)
    {
        await using var connection = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    private static async Task<List<string>> TableNamesAsync(string databasePath)
    {
        await using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
        await using var reader = await command.ExecuteReaderAsync();
        var names = new List<string>();
        while (await reader.ReadAsync())
            names.Add(reader.GetString(0));
        return names;
    }
}
