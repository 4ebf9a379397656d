using System.Text.Json;
using ClosedXML.Excel;
using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Importing.Csv;
using GARNODOR.Services.Importing.Duplicates;
using GARNODOR.Services.Importing.Excel;
using GARNODOR.Services.Importing.Workflow;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

public class ServicesImportTests
{
    private const string Header = "Business Name,City,Phone,Email\n";

    /// <summary>
    /// The import wizard's path: convert Excel to CSV, load (inspect, preview, map, build, validate),
    /// match against existing businesses, execute, record the session.
    /// </summary>
    private static async Task<ImportExecutionResult> ImportAsync(TestHost host, string path)
    {
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;
        var source = path.EndsWith(".xlsx")
            ? await services.GetRequiredService<IExcelToCsvConverter>().ConvertToTempCsvAsync(path)
            : path;

        var state = await services.GetRequiredService<IImportWorkflowService>().LoadFileAsync(source);
        Assert.True(state.Inspection!.IsSupported, state.Inspection.Message);
        Assert.True(state.Preview!.Success, state.Preview.Message);
        Assert.Equal(["BusinessName", "City", "Phone", "Email"], state.Mapping!.Columns.Select(c => c.TargetFieldKey));
        Assert.Equal(0, state.Validation!.ErrorRecords);

        var businessService = services.GetRequiredService<IBusinessService>();
        var matches = services.GetRequiredService<IDuplicateDetectionService>()
            .DetectDuplicates(state.BusinessRecords, await businessService.GetDuplicateDetectionCandidatesAsync())
            .Matches;
        var instructions = state.BusinessRecords.Select(record =>
        {
            var match = matches.Where(m => m.IncomingRecord == record).MaxBy(m => m.OverallScore);
            return match is null
                ? new ImportBusinessInstruction { Record = record, Action = ImportBusinessAction.CreateNew }
                : new ImportBusinessInstruction
                {
                    Record = record,
                    Action = ImportBusinessAction.UpdateExisting,
                    ExistingBusinessId = match.Candidate.ExistingBusinessId,
                    UpdateMode = ImportUpdateMode.ReplaceWithIncomingValues,
                };
        }).ToList();

        var result = await businessService.ExecuteImportAsync(instructions, Path.GetFileName(path));
        await services.GetRequiredService<IDataStudioService>().RecordImportSessionAsync(new ImportSession
        {
            Name = Path.GetFileName(path),
            SourceFile = Path.GetFileName(path),
            TotalRows = state.BusinessRecords.Count,
            ImportedRows = result.CreatedCount + result.UpdatedCount,
            Status = "Completed",
        });
        return result;
    }

    private static async Task<List<Business>> SearchAsync(TestHost host, string text)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IBusinessService>()
            .SearchSmartAsync(new BusinessSearchCriteria { SearchText = text, MaxResults = 100 });
    }

    [Fact]
    public async Task Csv_import_creates_rows_and_a_session_and_a_reimport_updates_the_changed_row()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var csv = Path.Combine(host.Root, "leads.csv");
        await File.WriteAllTextAsync(csv, Header +
            "Maple Bakery,Toronto,416-555-0100,hello@maple.example\n\"Birch, Cedar & Co\",Ottawa,613-555-0101,info@birch.example\n");

        var first = await ImportAsync(host, csv);
        Assert.Equal((2, 0), (first.CreatedCount, first.UpdatedCount));
        Assert.Single(await SearchAsync(host, "Birch, Cedar"));

        await File.WriteAllTextAsync(csv, Header + "Maple Bakery,Toronto,416-555-0199,hello@maple.example\n");
        var second = await ImportAsync(host, csv);
        Assert.Equal((0, 1), (second.CreatedCount, second.UpdatedCount));

        var maple = Assert.Single(await SearchAsync(host, "Maple"));
        Assert.Equal("416-555-0199", maple.Phone);
        using var scope = host.Services.CreateScope();
        var sessions = await scope.ServiceProvider.GetRequiredService<IDataStudioService>().GetRecentSessionsAsync();
        Assert.Equal(2, sessions.Count);

        // A name match stays scored when more than 75 businesses share the incoming postal code.
        var samePostalCode = Enumerable.Range(1, 80)
            .Select(i => new DuplicateCandidate { ExistingBusinessId = i, BusinessName = $"Zeta {i}", PostalCode = "M5V 2T6" })
            .Append(new DuplicateCandidate { ExistingBusinessId = 81, BusinessName = "Maple Bakery", PostalCode = "M5V 2T6" });
        var incoming = new BusinessRecord { BusinessName = "Maple Bakery", PostalCode = "M5V 2T6" };
        var match = Assert.Single(scope.ServiceProvider.GetRequiredService<IDuplicateDetectionService>()
            .DetectDuplicates([incoming], samePostalCode).Matches);
        Assert.Equal(81, match.Candidate.ExistingBusinessId);
    }

    [Fact]
    public async Task Xlsx_import_goes_through_the_converted_csv()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var xlsx = Path.Combine(host.Root, "leads.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Leads");
            string[][] rows =
            [
                ["Business Name", "City", "Phone", "Email"],
                ["Oak Hardware", "Calgary", "403-555-0102", "sales@oak.example"],
                ["Pine, Spruce Ltd", "Halifax", "902-555-0103", "hi@pine.example"],
            ];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).Value = rows[r][c];
            workbook.SaveAs(xlsx);
        }

        var result = await ImportAsync(host, xlsx);

        Assert.Equal(2, result.CreatedCount);
        Assert.Equal("Halifax", Assert.Single(await SearchAsync(host, "Pine, Spruce")).City);
    }

    [Fact]
    public async Task A_saved_mapping_template_maps_columns_that_auto_mapping_missed()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var csv = Path.Combine(host.Root, "shops.csv");
        await File.WriteAllTextAsync(csv, "Shop,Hometown\nWillow Books,Regina\n");
        using var scope = host.Services.CreateScope();
        var dataStudio = scope.ServiceProvider.GetRequiredService<IDataStudioService>();
        await dataStudio.SaveTemplateAsync(new MappingTemplate
        {
            Name = "Shops",
            MappingJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["Shop"] = "BusinessName", ["Hometown"] = "City" }),
            FieldCount = 2,
        });

        var workflow = scope.ServiceProvider.GetRequiredService<IImportWorkflowService>();
        var state = await workflow.LoadFileAsync(csv);
        var template = Assert.Single(await dataStudio.GetTemplatesAsync());
        var pairs = JsonSerializer.Deserialize<Dictionary<string, string>>(template.MappingJson)!;
        foreach (var column in state.Mapping!.Columns)
            column.TargetFieldKey = pairs[column.SourceColumn];
        state = await workflow.RebuildFromMappingsAsync(state.Mapping.Columns);

        var record = Assert.Single(state.BusinessRecords);
        Assert.Equal(("Willow Books", "Regina"), (record.BusinessName, record.City));
    }

    [Fact]
    public async Task Loading_flags_rows_without_a_name_and_refuses_a_file_over_the_per_import_limit()
    {
        using var host = new TestHost();
        var csv = Path.Combine(host.Root, "people.csv");
        await File.WriteAllTextAsync(csv, "First Name,Last Name,Business Name,Email\nMia,Wong,,mia@example.com\n,,,nobody@example.com\n");
        using var scope = host.Services.CreateScope();
        var workflow = scope.ServiceProvider.GetRequiredService<IImportWorkflowService>();
        var preferences = host.Services.GetRequiredService<GARNODOR.Services.Settings.IUserPreferencesService>();
        var settings = await preferences.LoadAsync();
        settings.MaxRecordsPerImport = 2;
        await preferences.SaveAsync(settings);

        var state = await workflow.LoadFileAsync(csv);
        Assert.Equal("Mia Wong", state.BusinessRecords[0].BusinessName);
        Assert.Equal((2, 1, 1), (state.Validation!.TotalRecords, state.Validation.ValidRecords, state.Validation.ErrorRecords));

        settings.MaxRecordsPerImport = 1;
        await preferences.SaveAsync(settings);
        state = await workflow.LoadFileAsync(csv);
        Assert.False(state.Inspection!.IsSupported);
        Assert.Null(state.Preview);
    }

    [Fact]
    public async Task Csv_reader_keeps_quoted_delimiters_quotes_and_line_breaks_and_skips_blank_lines()
    {
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, "  \nName;Note\n\n\"A;B\";\"said \"\"hi\"\"\nthen left\"\nC;\n");
        var rows = new List<CsvStreamRecord>();
        await foreach (var row in new CsvStreamReader().ReadAsync(path, ";"))
            rows.Add(row);
        File.Delete(path);

        Assert.Equal([1, 2, 3], rows.Select(r => r.RowNumber));
        Assert.Equal(["A;B", "said \"hi\"\nthen left"], rows[1].Values);
        Assert.Equal(["C", ""], rows[2].Values);
    }
}
