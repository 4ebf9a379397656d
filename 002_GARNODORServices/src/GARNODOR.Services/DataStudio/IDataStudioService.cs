/*
 * Data studio operations: a summary, recent import sessions, creating, updating and deleting
 * mapping templates, and recording an import session.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Services.DataStudio;

public interface IDataStudioService
{
    Task<DataStudioSummary> GetSummaryAsync();
    Task<List<ImportSession>> GetRecentSessionsAsync();
    Task<List<MappingTemplate>> GetTemplatesAsync();
    Task SaveTemplateAsync(MappingTemplate template);
    Task UpdateTemplateAsync(MappingTemplate template);
    Task DeleteTemplateAsync(int id);
    Task RecordImportSessionAsync(ImportSession session);
}
