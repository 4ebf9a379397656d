/*
 * The import session: loading a file through every stage, rebuilding after the mappings change,
 * the current state, and clearing it.
 */
using GARNODOR.Core.Importing;
using GARNODOR.Core.Importing.Mapping;

namespace GARNODOR.Services.Importing.Workflow;

public interface IImportWorkflowService
{
    Task<ImportWorkflowState> LoadFileAsync(string filePath, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    Task<ImportWorkflowState> RebuildFromMappingsAsync(IEnumerable<ColumnMappingResult> mappings, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    ImportWorkflowState? CurrentState { get; }
    void Clear();
}
