using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Marketing;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data;

/// <summary>
/// The application's single SQLite database. Relations are plain foreign-key ints (no navigation properties);
/// repositories join explicitly.
/// </summary>
public class AppDbContext : DbContext
{
    private const string DatabaseFileName = "GARNODOR.db";

    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    public DbSet<Business> Businesses => Set<Business>();
    public DbSet<BusinessNote> BusinessNotes => Set<BusinessNote>();
    public DbSet<BusinessFollowUp> BusinessFollowUps => Set<BusinessFollowUp>();
    public DbSet<BusinessActivity> BusinessActivities => Set<BusinessActivity>();
    public DbSet<ActivityAttachment> ActivityAttachments => Set<ActivityAttachment>();
    public DbSet<ActivityReminder> ActivityReminders => Set<ActivityReminder>();
    public DbSet<BusinessKeyDate> BusinessKeyDates => Set<BusinessKeyDate>();
    public DbSet<BusinessDocument> BusinessDocuments => Set<BusinessDocument>();
    public DbSet<ImportSession> ImportSessions => Set<ImportSession>();
    public DbSet<MappingTemplate> MappingTemplates => Set<MappingTemplate>();
    public DbSet<Opportunity> Opportunities => Set<Opportunity>();
    public DbSet<OpportunityStageHistory> OpportunityStageHistory => Set<OpportunityStageHistory>();
    public DbSet<LoginHistoryEntry> LoginHistory => Set<LoginHistoryEntry>();
    public DbSet<SmartList> SmartLists => Set<SmartList>();
    public DbSet<SegmentDefinition> SegmentDefinitions => Set<SegmentDefinition>();
    public DbSet<EmailTemplate> EmailTemplates => Set<EmailTemplate>();
    public DbSet<EmailCampaign> EmailCampaigns => Set<EmailCampaign>();
    public DbSet<EmailCampaignRecipient> EmailCampaignRecipients => Set<EmailCampaignRecipient>();
    public DbSet<EmailOpenEvent> EmailOpenEvents => Set<EmailOpenEvent>();
    public DbSet<EmailSuppression> EmailSuppressions => Set<EmailSuppression>();
    public DbSet<DirectMailCampaign> DirectMailCampaigns => Set<DirectMailCampaign>();
    public DbSet<DirectMailCampaignRecipient> DirectMailCampaignRecipients => Set<DirectMailCampaignRecipient>();

    /// <summary>The database file in the per-user data folder.</summary>
    public static string GetDatabasePath() => Path.Combine(AppEditionInfo.DataDirectory, DatabaseFileName);

    /// <summary>Where earlier versions kept the database: next to the executable.</summary>
    public static string GetLegacyDatabasePath() => Path.Combine(AppContext.BaseDirectory, DatabaseFileName);

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
            optionsBuilder.UseSqlite("Data Source=" + GetDatabasePath());
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<BusinessNote>().HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId);
        modelBuilder.Entity<BusinessDocument>().HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId);
        modelBuilder.Entity<BusinessKeyDate>().HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId);
        modelBuilder.Entity<BusinessActivity>().HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId);
        modelBuilder.Entity<Opportunity>().HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId);

        var followUp = modelBuilder.Entity<BusinessFollowUp>();
        followUp.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId);
        followUp.HasOne<BusinessKeyDate>().WithMany().HasForeignKey(x => x.KeyDateId).OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ActivityAttachment>().HasOne<BusinessActivity>().WithMany().HasForeignKey(x => x.ActivityId);
        modelBuilder.Entity<ActivityReminder>().HasOne<BusinessActivity>().WithMany().HasForeignKey(x => x.ActivityId);
        modelBuilder.Entity<OpportunityStageHistory>().HasOne<Opportunity>().WithMany().HasForeignKey(x => x.OpportunityId);

        modelBuilder.Entity<EmailCampaignRecipient>().HasOne<EmailCampaign>().WithMany().HasForeignKey(x => x.CampaignId);
        modelBuilder.Entity<EmailOpenEvent>().HasOne<EmailCampaignRecipient>().WithMany().HasForeignKey(x => x.RecipientId);
        modelBuilder.Entity<EmailOpenEvent>().HasIndex(x => x.RemoteEventId);
        modelBuilder.Entity<EmailCampaignRecipient>().HasIndex(x => x.TrackingToken);
        modelBuilder.Entity<DirectMailCampaignRecipient>().HasOne<DirectMailCampaign>().WithMany().HasForeignKey(x => x.CampaignId);
    }
}
