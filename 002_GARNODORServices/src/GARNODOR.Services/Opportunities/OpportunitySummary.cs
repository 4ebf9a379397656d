/*
 * Immutable snapshot of open opportunity count, pipeline values and next expected close.
 */
namespace GARNODOR.Services.Opportunities;

public sealed record OpportunitySummary(int OpenCount, decimal PipelineValue, decimal WeightedPipeline, DateTime? NextExpectedClose);
