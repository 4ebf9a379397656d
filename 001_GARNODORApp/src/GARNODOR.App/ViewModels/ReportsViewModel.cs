/*
 * Holds the nine report view models handed to the constructor and exposes each one as a read-only
 * property for binding. LoadAsync awaits each report's InitializeAsync one after another through
 * SafeLoadAsync, then runs only the pipeline velocity report. RefreshHistoryIfVisible forwards the
 * call to each report's Schedule in the same order.
 */
using GARNODOR.App.ViewModels.Reports;
using Serilog;

namespace GARNODOR.App.ViewModels;

/// <summary>
/// Facade over the Reports module's child view models — one per report/graph. Each child is self-contained (its own
/// filters, history and schedule); this type just owns their lifetime and drives first-load for all of them.
/// </summary>
public sealed class ReportsViewModel : ViewModelBase
{
    public ReportsViewModel(
        PipelineVelocityViewModel pipelineVelocity,
        SalesRepPerformanceViewModel salesRepPerformance,
        WonLostMonthlyTrendViewModel wonLostMonthlyTrend,
        CampaignPerformanceViewModel campaignPerformance,
        RepProductivityViewModel repProductivity,
        DataCompletenessViewModel dataCompleteness,
        SourceChannelViewModel sourceChannel,
        FollowUpComplianceViewModel followUpCompliance,
        StaleBusinessesViewModel staleBusinesses)
    {
        PipelineVelocity = pipelineVelocity;
        SalesRepPerformance = salesRepPerformance;
        WonLostMonthlyTrend = wonLostMonthlyTrend;
        CampaignPerformance = campaignPerformance;
        RepProductivity = repProductivity;
        DataCompleteness = dataCompleteness;
        SourceChannel = sourceChannel;
        FollowUpCompliance = followUpCompliance;
        StaleBusinesses = staleBusinesses;
    }

    public PipelineVelocityViewModel PipelineVelocity { get; }
    public SalesRepPerformanceViewModel SalesRepPerformance { get; }
    public WonLostMonthlyTrendViewModel WonLostMonthlyTrend { get; }
    public CampaignPerformanceViewModel CampaignPerformance { get; }
    public RepProductivityViewModel RepProductivity { get; }
    public DataCompletenessViewModel DataCompleteness { get; }
    public SourceChannelViewModel SourceChannel { get; }
    public FollowUpComplianceViewModel FollowUpCompliance { get; }
    public StaleBusinessesViewModel StaleBusinesses { get; }

    /// <summary>Initializes every report in turn, then runs the pipeline velocity report. A report that fails to
    /// load is logged rather than blocking the others.</summary>
    public async Task LoadAsync()
    {
        // The awaits are sequential, so a slow report delays every one after it. The method group
        // is passed rather than called here, so the call itself happens inside SafeLoadAsync's try
        // block and a throw is caught there.
        await SafeLoadAsync(PipelineVelocity.InitializeAsync);
        await SafeLoadAsync(SalesRepPerformance.InitializeAsync);
        await SafeLoadAsync(WonLostMonthlyTrend.InitializeAsync);
        await SafeLoadAsync(CampaignPerformance.InitializeAsync);
        await SafeLoadAsync(RepProductivity.InitializeAsync);
        await SafeLoadAsync(DataCompleteness.InitializeAsync);
        await SafeLoadAsync(SourceChannel.InitializeAsync);
        await SafeLoadAsync(FollowUpCompliance.InitializeAsync);
        await SafeLoadAsync(StaleBusinesses.InitializeAsync);
        // This runs after all the initializations and still runs if
        // PipelineVelocity.InitializeAsync failed above, because that error was only logged.
        await SafeLoadAsync(PipelineVelocity.RunAsync);
    }

    /// <summary>
    /// Catches every exception type, including OperationCanceledException, logs it and returns
    /// normally, so the caller of LoadAsync never sees a report failure.
    /// </summary>
    private static async Task SafeLoadAsync(Func<Task> load)
    {
        try
        {
            await load();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ReportsViewModel.LoadAsync: a report failed to load.");
        }
    }

    /// <summary>Refreshes the schedule history of every report.</summary>
    public void RefreshHistoryIfVisible()
    {
        // There is no try/catch here, so an exception from one Schedule stops the calls that
        // follow it. Whether anything is refreshed is decided inside each Schedule's own method.
        PipelineVelocity.Schedule.RefreshHistoryIfVisible();
        SalesRepPerformance.Schedule.RefreshHistoryIfVisible();
        WonLostMonthlyTrend.Schedule.RefreshHistoryIfVisible();
        CampaignPerformance.Schedule.RefreshHistoryIfVisible();
        RepProductivity.Schedule.RefreshHistoryIfVisible();
        DataCompleteness.Schedule.RefreshHistoryIfVisible();
        SourceChannel.Schedule.RefreshHistoryIfVisible();
        FollowUpCompliance.Schedule.RefreshHistoryIfVisible();
        StaleBusinesses.Schedule.RefreshHistoryIfVisible();
    }
}
