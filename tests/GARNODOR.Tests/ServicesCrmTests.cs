using GARNODOR.Core.Businesses;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.Opportunities;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GARNODOR.Tests;

public class ServicesCrmTests
{
    /// <summary>A host over a fresh database with one business added through the business service.</summary>
    private static async Task<(TestHost Host, IServiceScope Scope, int BusinessId)> StartAsync(params Business[] extra)
    {
        var host = new TestHost();
        await host.InitializeDatabaseAsync();
        var scope = host.Services.CreateScope();
        var businesses = scope.ServiceProvider.GetRequiredService<IBusinessService>();
        var business = new Business { BusinessName = "Harbour Florist", City = "Victoria", Province = "BC", CreatedBy = "ana" };
        await businesses.AddAsync(business);
        foreach (var other in extra)
            await businesses.AddAsync(other);
        return (host, scope, business.Id);
    }

    [Fact]
    public async Task Search_finds_businesses_by_text_and_city()
    {
        var (host, scope, id) = await StartAsync(new Business { BusinessName = "Harbour Books", City = "Halifax" });
        using var _ = host;
        var service = scope.ServiceProvider.GetRequiredService<IBusinessService>();

        var byText = await service.SearchSmartAsync(new BusinessSearchCriteria { SearchText = "harbour", MaxResults = 50 });
        var byCity = await service.SearchSmartAsync(new BusinessSearchCriteria { SearchText = "harbour", City = "Victoria", MaxResults = 50 });

        Assert.Equal(2, byText.Count);
        Assert.Equal(id, Assert.Single(byCity).Id);
    }

    [Fact]
    public async Task Notes_are_added_updated_and_deleted_and_land_on_the_timeline()
    {
        var (host, scope, id) = await StartAsync();
        using var _ = host;
        var crm = scope.ServiceProvider.GetRequiredService<IBusinessCrmService>();

        var note = await crm.AddNoteAsync(id, "  Called about spring order ", "ana");
        await crm.UpdateNoteAsync(note.Id, "Spring order confirmed", "ana");
        Assert.Equal("Spring order confirmed", Assert.Single(await crm.GetNotesAsync(id)).Text);
        await crm.DeleteNoteAsync(note.Id, "ana");

        Assert.Empty(await crm.GetNotesAsync(id));
        Assert.Equal(["Note deleted", "Note updated", "Note added"], (await crm.GetActivitiesAsync(id)).Select(a => a.Subject));
    }

    [Fact]
    public async Task Follow_ups_complete_and_reopen_and_overdue_ones_are_listed()
    {
        var (host, scope, id) = await StartAsync();
        using var _ = host;
        var crm = scope.ServiceProvider.GetRequiredService<IBusinessCrmService>();

        var followUp = await crm.AddFollowUpAsync(id, FollowUpTypes.Call, "Check delivery", "", DateTime.UtcNow.AddDays(-1), "ana", "ana");
        Assert.Equal(followUp.Id, Assert.Single(await crm.GetOverdueFollowUpsAsync(DateTime.UtcNow)).Id);

        await crm.CompleteFollowUpAsync(followUp.Id);
        var completed = Assert.Single(await crm.GetFollowUpsAsync(id));
        Assert.Equal(("Completed", true), (completed.Status, completed.CompletedAt.HasValue));
        Assert.Empty(await crm.GetOverdueFollowUpsAsync(DateTime.UtcNow));

        await crm.ReopenFollowUpAsync(followUp.Id);
        var reopened = Assert.Single(await crm.GetFollowUpsAsync(id));
        Assert.NotEqual("Completed", reopened.Status);
        Assert.Null(reopened.CompletedAt);
    }

    [Fact]
    public async Task A_key_date_reminder_turns_into_one_follow_up_per_occurrence()
    {
        var (host, scope, id) = await StartAsync();
        using var _ = host;
        var keyDates = scope.ServiceProvider.GetRequiredService<IKeyDateService>();
        var today = DateTime.Today;
        await keyDates.SaveAsync(new BusinessKeyDate
        {
            BusinessId = id, Label = "Birthday", Date = today.AddDays(3).AddYears(-40), RepeatsYearly = true, RemindDaysBefore = 7,
        }, "ana");

        Assert.Equal(1, await keyDates.CreateDueRemindersAsync(today));
        Assert.Equal(0, await keyDates.CreateDueRemindersAsync(today));

        var followUp = Assert.Single(await scope.ServiceProvider.GetRequiredService<IBusinessCrmService>().GetFollowUpsAsync(id));
        Assert.Contains("Harbour Florist (40)", followUp.Subject);
        Assert.NotNull(followUp.KeyDateId);
    }

    [Fact]
    public async Task Activities_are_created_completed_and_their_reminders_marked_sent()
    {
        var (host, scope, id) = await StartAsync();
        using var _ = host;
        var crm = scope.ServiceProvider.GetRequiredService<IBusinessCrmService>();

        var activity = await crm.CreateActivityAsync(new BusinessActivity { BusinessId = id, Type = "Meeting", Subject = " Site visit ", DueAt = DateTime.UtcNow.AddHours(2) });
        Assert.Equal((ActivityPriorities.Normal, "Site visit"), (activity.Priority, activity.Subject));
        var reminder = await crm.AddReminderAsync(activity.Id, DateTime.UtcNow.AddMinutes(-5));
        Assert.Equal(reminder.Id, Assert.Single(await crm.GetPendingRemindersAsync(DateTime.UtcNow)).Id);

        await crm.MarkReminderSentAsync(reminder.Id, DateTime.UtcNow);
        await crm.CompleteActivityAsync(activity.Id, "Signed");

        Assert.Empty(await crm.GetPendingRemindersAsync(DateTime.UtcNow));
        var done = Assert.Single(await crm.GetActivitiesAsync(id));
        Assert.Equal((ActivityStatuses.Completed, "Signed"), (done.Status, done.Outcome));
        await Assert.ThrowsAsync<ArgumentException>(() => crm.CreateActivityAsync(new BusinessActivity { BusinessId = id, Subject = " " }));
    }

    [Fact]
    public async Task Opportunities_move_through_stages_with_history_and_are_won_or_lost()
    {
        var (host, scope, id) = await StartAsync();
        using var _ = host;
        var opportunities = scope.ServiceProvider.GetRequiredService<IOpportunityService>();

        var deal = await opportunities.SaveAsync(new Opportunity { BusinessId = id, Name = "Wedding flowers", Stage = OpportunityStages.Lead, EstimatedValue = 1200, Probability = 20 }, "ana");
        deal.Stage = OpportunityStages.Proposal;
        deal = await opportunities.SaveAsync(deal, "ana", "Sent quote");
        deal.Stage = OpportunityStages.Won;
        deal = await opportunities.SaveAsync(deal, "ana");
        Assert.Equal(("Won", 100, true), (deal.Status, deal.Probability, deal.WonAt.HasValue));

        var lost = await opportunities.SaveAsync(new Opportunity { BusinessId = id, Name = "Funeral wreaths", Stage = OpportunityStages.Lost, Probability = 50, LostReason = "Price" }, "ana");
        Assert.Equal(("Lost", 0), (lost.Status, lost.Probability));

        var history = await opportunities.GetStageHistoryAsync(deal.Id);
        Assert.Equal([OpportunityStages.Proposal, OpportunityStages.Won], history.OrderBy(h => h.Id).Select(h => h.ToStage).Where(s => s != OpportunityStages.Lead));
        Assert.Contains(history, h => h.Notes == "Sent quote");
        var types = (await scope.ServiceProvider.GetRequiredService<IBusinessCrmService>().GetActivitiesAsync(id)).Select(a => a.Type).ToList();
        Assert.Contains("Customer Won", types);
        Assert.Contains("Customer Lost", types);
        Assert.Equal(0, opportunities.CalculateSummary(await opportunities.GetByBusinessAsync(id)).OpenCount);
        await Assert.ThrowsAsync<InvalidOperationException>(() => opportunities.SaveAsync(new Opportunity { BusinessId = id, Name = "X", Stage = "Maybe" }));
    }

    [Fact]
    public async Task Documents_are_copied_into_the_data_folder_and_removed_with_their_record()
    {
        var (host, scope, id) = await StartAsync();
        using var _ = host;
        var documents = scope.ServiceProvider.GetRequiredService<IBusinessDocumentService>();
        var source = Path.Combine(host.Root, "contract.pdf");
        await File.WriteAllTextAsync(source, "%PDF-1.4 tiny");

        var document = await documents.UploadDocumentAsync(id, source, "", "ana", " Signed copy ");

        Assert.Equal(("contract.pdf", "Other", "Signed copy", 13L), (document.FileName, document.Category, document.Description, document.FileSizeBytes));
        Assert.StartsWith(Path.Combine(host.Root), document.StoragePath);
        Assert.True(File.Exists(document.StoragePath));
        await documents.DeleteDocumentAsync(document.Id);
        Assert.False(File.Exists(document.StoragePath));
        Assert.Empty(await documents.GetDocumentsAsync(id));
    }
}
