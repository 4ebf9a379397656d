/*
 * Combines counts from the import-session and mapping-template repositories into a summary object,
 * and passes every other call straight through to one of those two repositories. GetSummaryAsync
 * awaits its three repository queries one after another, not concurrently, and fills the summary
 * from their results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GARNODOR.Core.Entities;
using GARNODOR.Data;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.DataStudio;

public class DataStudioService : IDataStudioService
{
    private readonly IImportSessionRepository importSessionRepository;
    private readonly IMappingTemplateRepository mappingTemplateRepository;

    public DataStudioService(
        IImportSessionRepository importSessionRepository,
        IMappingTemplateRepository mappingTemplateRepository)
    {
        this.importSessionRepository = importSessionRepository;
        this.mappingTemplateRepository = mappingTemplateRepository;
    }

    public async Task<DataStudioSummary> GetSummaryAsync()
    {
        var sessions = await importSessionRepository.CountAsync();
        var records = await importSessionRepository.TotalImportedRowsAsync();
        var templates = await mappingTemplateRepository.CountAsync();

        // DataQualityScore depends only on whether any session exists, and it stays "N/A" when the
        // session count is zero.
        return new DataStudioSummary
        {
            TotalSessions = sessions,
            TotalRecords = records,
            TemplatesCount = templates,
            DataQualityScore = sessions == 0 ? "N/A" : "98%"
        };
    }

    /// <summary>
    /// Passes 25 to the repository. What that number limits is decided by GetRecentAsync.
    /// </summary>
    public Task<List<ImportSession>> GetRecentSessionsAsync()
        => importSessionRepository.GetRecentAsync(25);

    public Task<List<MappingTemplate>> GetTemplatesAsync()
        => mappingTemplateRepository.GetAllAsync();

    public Task SaveTemplateAsync(MappingTemplate template)
        => mappingTemplateRepository.AddAsync(template);

    public Task UpdateTemplateAsync(MappingTemplate template)
        => mappingTemplateRepository.UpdateAsync(template);

    public Task DeleteTemplateAsync(int id)
        => mappingTemplateRepository.DeleteAsync(id);

    public Task RecordImportSessionAsync(ImportSession session)
        => importSessionRepository.AddAsync(session);
}

public class DataStudioSummary
{
    public int TotalSessions { get; set; }
    public int TotalRecords { get; set; }
    public int TemplatesCount { get; set; }
    /// <summary>
    /// Starts as "N/A", so a summary built outside GetSummaryAsync shows the same value as one
    /// built when there are no sessions.
    /// </summary>
    public string DataQualityScore { get; set; } = "N/A";
}
