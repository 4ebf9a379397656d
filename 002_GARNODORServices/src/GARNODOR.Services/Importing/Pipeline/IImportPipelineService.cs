/*
 * Analyzes an import file in one streaming pass, with progress reports and cancellation.
 */
using GARNODOR.Core.Importing.Pipeline;

namespace GARNODOR.Services.Importing.Pipeline;

public interface IImportPipelineService
{
    Task<ImportPipelineResult> AnalyzeAsync(
        string filePath,
        ImportPipelineOptions options,
        IProgress<ImportPipelineProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
