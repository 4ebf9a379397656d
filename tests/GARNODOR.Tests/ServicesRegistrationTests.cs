using GARNODOR.Data;
using GARNODOR.Services;
using GARNODOR.Services.Businesses;
using GARNODOR.Services.Crm;
using GARNODOR.Services.DataStudio;
using GARNODOR.Services.Diagnostics;
using GARNODOR.Services.Export;
using GARNODOR.Services.Identity;
using GARNODOR.Services.Importing;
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
using Xunit;

namespace GARNODOR.Tests;

public class ServicesRegistrationTests
{
    /// <summary>What App.OnStartup, MainViewModel, ImportWizardViewModel and the views take from the container.</summary>
    private static readonly Type[] AppResolves =
    [
        typeof(ILicenseService), typeof(IStartupDiagnosticsService), typeof(IBusinessService), typeof(IUserPreferencesService),
        typeof(IUserAccountService), typeof(ICurrentUserService), typeof(IKeyDateReminderService), typeof(IOpportunityService),
        typeof(IBusinessCrmService), typeof(IBulkEmailService), typeof(IEmailTemplateService), typeof(ISmtpSettingsService),
        typeof(IMicrosoftMailSignInService), typeof(IBackupDispatcherService), typeof(ICampaignPerformanceReportService),
        typeof(IColumnMappingService), typeof(IDataCompletenessReportService), typeof(IDataExportService), typeof(IDataStudioService),
        typeof(IDirectMailService), typeof(IEmailDeliveryService), typeof(IEmailSuppressionService), typeof(IFollowUpComplianceReportService),
        typeof(IFullBackupService), typeof(IKeyDateService), typeof(ILeadScoringService), typeof(IPipelineVelocityReportService),
        typeof(IRepProductivityReportService), typeof(IReportEmailSenderService), typeof(IReportScheduleSettingsService),
        typeof(IReportSendHistoryService), typeof(ISalesRepPerformanceReportService), typeof(IScheduledCampaignDispatcherService),
        typeof(IScheduledReportDispatcherService), typeof(ISegmentationService), typeof(ISmartListService), typeof(ISourceChannelReportService),
        typeof(IStaleBusinessesReportService), typeof(ITrackingAutoSyncService), typeof(ITrackingSettingsService), typeof(ITrackingSyncService),
        typeof(IUpdateCheckService), typeof(IWonLostMonthlyTrendReportService), typeof(IBusinessDocumentService),
        typeof(IFileInspectionService), typeof(IImportPreviewService), typeof(IBusinessRecordBuilder), typeof(IImportValidationService),
        typeof(IImportWorkflowService), typeof(IExcelToCsvConverter), typeof(IDuplicateDetectionService),
    ];

    [Fact]
    public void AddServices_and_AddData_register_everything_the_App_resolves_with_all_its_dependencies()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddServices();
        services.AddData();
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var scope = provider.CreateScope();

        Assert.All(AppResolves, type => Assert.NotNull(scope.ServiceProvider.GetService(type)));
        Assert.Same(provider.GetRequiredService<ICurrentUserService>(), scope.ServiceProvider.GetRequiredService<ICurrentUserService>());
    }
}
