/*
 * Registers the data layer with the dependency-injection container: the EF Core context, a
 * search-normalization service, each repository and the backup service. Each repository is
 * registered twice, once under its own concrete class and once as an interface mapped to a
 * Serialized-prefixed type, all scoped, so one scope shares one instance of each.
 */
using GARNODOR.Core.Search;
using GARNODOR.Data.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace GARNODOR.Data;

public static class DataExtensions
{
    /// <summary>
    /// Returns the same collection so calls can chain; calling it twice appends duplicate
    /// registrations, and the last one wins when a single service is resolved.
    /// </summary>
    public static IServiceCollection AddData(this IServiceCollection services)
    {
        // AddDbContext registers AppDbContext as scoped by default, so each scope gets its own
        // context.
        services.AddDbContext<AppDbContext>();
        // Singletons live for the whole application and must not capture scoped services such as
        // AppDbContext.
        services.AddSingleton<ISearchNormalizationService, SearchNormalizationService>();
        services.AddScoped<ImportSessionRepository>();
        // Code asking for the interface gets the Serialized type; the class above resolves only by
        // its own type.
        services.AddScoped<IImportSessionRepository, SerializedImportSessionRepository>();
        services.AddScoped<MappingTemplateRepository>();
        services.AddScoped<IMappingTemplateRepository, SerializedMappingTemplateRepository>();
        services.AddScoped<BusinessRepository>();
        services.AddScoped<IBusinessRepository, SerializedBusinessRepository>();
        services.AddScoped<BusinessCrmRepository>();
        services.AddScoped<IBusinessCrmRepository, SerializedBusinessCrmRepository>();
        services.AddScoped<KeyDateRepository>();
        services.AddScoped<IKeyDateRepository, SerializedKeyDateRepository>();
        services.AddScoped<BusinessDocumentRepository>();
        services.AddScoped<IBusinessDocumentRepository, SerializedBusinessDocumentRepository>();
        services.AddScoped<OpportunityRepository>();
        services.AddScoped<IOpportunityRepository, SerializedOpportunityRepository>();
        services.AddScoped<SmartListRepository>();
        services.AddScoped<ISmartListRepository, SerializedSmartListRepository>();
        services.AddScoped<SegmentRepository>();
        services.AddScoped<ISegmentRepository, SerializedSegmentRepository>();
        services.AddScoped<EmailTemplateRepository>();
        services.AddScoped<IEmailTemplateRepository, SerializedEmailTemplateRepository>();
        services.AddScoped<EmailCampaignRepository>();
        services.AddScoped<IEmailCampaignRepository, SerializedEmailCampaignRepository>();
        services.AddScoped<EmailSuppressionRepository>();
        services.AddScoped<IEmailSuppressionRepository, SerializedEmailSuppressionRepository>();
        services.AddScoped<EmailOpenEventRepository>();
        services.AddScoped<IEmailOpenEventRepository, SerializedEmailOpenEventRepository>();
        services.AddScoped<DirectMailCampaignRepository>();
        services.AddScoped<IDirectMailCampaignRepository, SerializedDirectMailCampaignRepository>();
        services.AddScoped<LoginHistoryRepository>();
        services.AddScoped<ILoginHistoryRepository, SerializedLoginHistoryRepository>();
        services.AddSingleton<IDatabaseBackupService, DatabaseBackupService>();
        return services;
    }
}
