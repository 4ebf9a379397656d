using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Diagnostics;
using GARNODOR.Services.Export;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Importing;
using GARNODOR.Services.Importing.Csv;
using GARNODOR.Services.Importing.Duplicates;
using GARNODOR.Services.Importing.Excel;
using GARNODOR.Services.Importing.Mapping;
using GARNODOR.Services.Importing.Preview;
using GARNODOR.Services.Importing.Records;
using GARNODOR.Services.Importing.Validation;
using GARNODOR.Services.Importing.Workflow;
using GARNODOR.Services.Licensing;
using GARNODOR.Services.Marketing;
using GARNODOR.Services.Marketing.DirectMail;
using GARNODOR.Services.Marketing.Email;
using GARNODOR.Services.Opportunities;
using GARNODOR.Services.Reporting;
using GARNODOR.Services.Segmentation;
using GARNODOR.Services.Settings;
using GARNODOR.Services.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace GARNODOR.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the application services. Settings files, the signed-in user and the
    /// background dispatchers are singletons; services over the repositories are scoped
    /// like the repositories themselves; stateless import steps are transient.
    /// </summary>
    public static IServiceCollection AddServices(this IServiceCollection services)
    {
        services.AddHttpClient();

        // Settings, identity and background dispatchers.
        services.AddSingleton<IUserPreferencesService, JsonUserPreferencesService>();
        services.AddSingleton<ITrackingSettingsService, TrackingSettingsService>();
        services.AddSingleton<IReportScheduleSettingsService, ReportScheduleSettingsService>();
        services.AddSingleton<IReportSendHistoryService, ReportSendHistoryService>();
        services.AddSingleton<IUserAccountService, UserAccountService>();
        services.AddSingleton<ICurrentUserService, CurrentUserService>();
        services.AddSingleton<IStartupDiagnosticsService, StartupDiagnosticsService>();
        services.AddSingleton<IFullBackupService, FullBackupService>();
        services.AddSingleton<IBackupDispatcherService, BackupDispatcherService>();
        services.AddSingleton<IKeyDateReminderService, KeyDateReminderService>();
        services.AddSingleton<IScheduledReportDispatcherService, ScheduledReportDispatcherService>();
        services.AddSingleton<ILeadScoringService, LeadScoringService>();
        services.AddSingleton<IDataExportService, DataExportService>();

        // Businesses, CRM, lists and segments.
        services.AddScoped<IBusinessService, BusinessService>();
        services.AddScoped<IBusinessDocumentService, BusinessDocumentService>();
        services.AddScoped<IBusinessCrmService, BusinessCrmService>();
        services.AddScoped<IKeyDateService, KeyDateService>();
        services.AddScoped<IOpportunityService, OpportunityService>();
        services.AddScoped<IDataStudioService, DataStudioService>();
        services.AddScoped<ISegmentationService, SegmentationService>();
        services.AddScoped<ISmartListService, SmartListService>();
        services.AddScoped<IDirectMailService, DirectMailService>();

        // Import.
        services.AddTransient<IFileInspectionService, FileInspectionService>();
        services.AddTransient<ICsvStreamReader, CsvStreamReader>();
        services.AddTransient<ICsvPreviewProvider, CsvPreviewService>();
        services.AddTransient<IImportPreviewService, ImportPreviewService>();
        services.AddTransient<IColumnMappingService, ColumnMappingService>();
        services.AddTransient<IBusinessRecordBuilder, BusinessRecordBuilder>();
        services.AddTransient<IImportValidationService, ImportValidationService>();
        services.AddTransient<IExcelToCsvConverter, ExcelToCsvConverter>();
        services.AddTransient<ISimilarityService, SimilarityService>();
        services.AddTransient<IDuplicateDetectionService, DuplicateDetectionService>();
        services.AddScoped<IImportWorkflowService, ImportWorkflowService>();

        // Reports.
        services.AddScoped<IPipelineVelocityReportService, PipelineVelocityReportService>();
        services.AddScoped<ISalesRepPerformanceReportService, SalesRepPerformanceReportService>();
        services.AddScoped<IWonLostMonthlyTrendReportService, WonLostMonthlyTrendReportService>();
        services.AddScoped<ICampaignPerformanceReportService, CampaignPerformanceReportService>();
        services.AddScoped<IRepProductivityReportService, RepProductivityReportService>();
        services.AddScoped<IDataCompletenessReportService, DataCompletenessReportService>();
        services.AddScoped<ISourceChannelReportService, SourceChannelReportService>();
        services.AddScoped<IFollowUpComplianceReportService, FollowUpComplianceReportService>();
        services.AddScoped<IStaleBusinessesReportService, StaleBusinessesReportService>();
        services.AddScoped<IReportEmailSenderService, ReportEmailSenderService>();

        // E-mail, licence, tracking and updates.
        services.AddSingleton<ISmtpSettingsService, SmtpSettingsService>();
        services.AddSingleton<IMicrosoftMailSignInService, MicrosoftMailSignInService>();
        services.AddSingleton<IEmailDeliveryService, EmailDeliveryService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IUpdateCheckService, UpdateCheckService>();
        services.AddSingleton<ITrackingAutoSyncService, TrackingAutoSyncService>();
        services.AddSingleton<IScheduledCampaignDispatcherService, ScheduledCampaignDispatcherService>();
        services.AddScoped<IEmailTemplateService, EmailTemplateService>();
        services.AddScoped<IEmailSuppressionService, EmailSuppressionService>();
        services.AddScoped<IBulkEmailService, BulkEmailService>();
        services.AddScoped<ITrackingSyncService, TrackingSyncService>();

        return services;
    }
}
