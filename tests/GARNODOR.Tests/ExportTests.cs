using System.Text;
using ClosedXML.Excel;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Export;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

/// <summary>The Data Export page's datasets, loaded through the services it calls and written by the export service.</summary>
public class ExportTests
{
    [Fact]
    public async Task Each_dataset_exports_to_csv_and_excel_in_the_chosen_export_folder()
    {
        using var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var services = host.Services.CreateScope().ServiceProvider;
        var business = new Business { BusinessName = "Harbour, \"Books\"", City = "Victoria" };
        await services.GetRequiredService<IBusinessService>().AddAsync(business);
        var opportunities = services.GetRequiredService<IOpportunityService>();
        await opportunities.SaveAsync(new Opportunity { BusinessId = business.Id, Name = "Shelving", EstimatedValue = 1234.5m, ExpectedCloseDate = new DateTime(2026, 3, 1, 9, 30, 0) }, "ana");
        var crm = services.GetRequiredService<IBusinessCrmService>();
        await crm.CreateActivityAsync(new BusinessActivity { BusinessId = business.Id, Type = ActivityTypes.PhoneCall, Subject = "Old", ActivityAt = DateTime.UtcNow.AddDays(-40) });
        await crm.RecordActivityAsync(business.Id, ActivityTypes.PhoneCall, "Called", "Line one\nline two", "ana");

        var preferences = host.Services.GetRequiredService<IUserPreferencesService>();
        var settings = await preferences.LoadAsync();
        settings.ExportFolderPath = Path.Combine(host.Root, "My Exports");
        await preferences.SaveAsync(settings);
        var export = services.GetRequiredService<IDataExportService>();
        var folder = await export.ResolveExportFolderAsync();
        Assert.Equal(settings.ExportFolderPath, folder);
        Assert.True(Directory.Exists(folder));

        var businesses = await services.GetRequiredService<IBusinessService>().GetAllAsync();
        ExportColumn<Business>[] businessColumns = [new("Name", b => b.BusinessName), new("City", b => b.City), new("Active", b => b.Status == "Active"), new("Created", b => b.CreatedAt)];
        await export.ExportToCsvAsync(businesses, businessColumns, Path.Combine(folder, "businesses.csv"));
        await export.ExportToExcelAsync(businesses, businessColumns, Path.Combine(folder, "businesses.xlsx"), "Businesses");

        var deals = await opportunities.GetAllAsync();
        ExportColumn<Opportunity>[] dealColumns = [new("Opportunity Name", o => o.Name), new("Estimated Value", o => o.EstimatedValue), new("Expected Close Date", o => o.ExpectedCloseDate), new("Won", o => o.WonAt)];
        await export.ExportToCsvAsync(deals, dealColumns, Path.Combine(folder, "opportunities.csv"));
        await export.ExportToExcelAsync(deals, dealColumns, Path.Combine(folder, "opportunities.xlsx"), "Opportunities");

        var activities = await crm.SearchActivitiesAsync(new ActivityQuery { FromUtc = DateTime.Today.AddDays(-7), Type = ActivityTypes.PhoneCall, Take = int.MaxValue });
        ExportColumn<BusinessActivity>[] activityColumns = [new("Type", a => a.Type), new("Subject", a => a.Subject), new("Description", a => a.Description)];
        await export.ExportToCsvAsync(activities, activityColumns, Path.Combine(folder, "activities.csv"));
        await export.ExportToExcelAsync(activities, activityColumns, Path.Combine(folder, "activities.xlsx"), "Activities");

        var nl = Environment.NewLine;
        var businessCsv = await File.ReadAllBytesAsync(Path.Combine(folder, "businesses.csv"));
        Assert.Equal(Encoding.UTF8.GetPreamble(), businessCsv[..3]);
        Assert.Equal(
            $"Name,City,Active,Created{nl}\"Harbour, \"\"Books\"\"\",Victoria,True,{businesses[0].CreatedAt:yyyy-MM-dd HH:mm}{nl}",
            Encoding.UTF8.GetString(businessCsv[3..]));
        Assert.Equal(
            $"Opportunity Name,Estimated Value,Expected Close Date,Won{nl}Shelving,1234.5,2026-03-01 09:30,{nl}",
            await File.ReadAllTextAsync(Path.Combine(folder, "opportunities.csv")));
        Assert.Equal(
            $"Type,Subject,Description{nl}Phone Call,Called,\"Line one\nline two\"{nl}",
            await File.ReadAllTextAsync(Path.Combine(folder, "activities.csv")));

        using (var workbook = new XLWorkbook(Path.Combine(folder, "businesses.xlsx")))
        {
            var row = workbook.Worksheet("Businesses").Row(2);
            Assert.Equal("Harbour, \"Books\"", row.Cell(1).GetString());
            Assert.True(row.Cell(3).GetBoolean());
            Assert.Equal(businesses[0].CreatedAt, row.Cell(4).GetDateTime(), TimeSpan.FromMilliseconds(1));
        }

        using (var workbook = new XLWorkbook(Path.Combine(folder, "opportunities.xlsx")))
        {
            var row = workbook.Worksheet("Opportunities").Row(2);
            Assert.Equal(1234.5, row.Cell(2).GetDouble());
            Assert.Equal(new DateTime(2026, 3, 1, 9, 30, 0), row.Cell(3).GetDateTime());
            Assert.True(row.Cell(4).IsEmpty());
        }

        using (var workbook = new XLWorkbook(Path.Combine(folder, "activities.xlsx")))
        {
            var sheet = workbook.Worksheet("Activities");
            Assert.Equal("Line one\nline two", sheet.Cell(2, 3).GetString());
            Assert.Equal(2, sheet.LastRowUsed()!.RowNumber());
        }
    }
}
