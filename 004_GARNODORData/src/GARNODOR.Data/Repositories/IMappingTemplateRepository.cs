using Microsoft.EntityFrameworkCore;

using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Saved column-mapping templates for imports.
/// </summary>
public interface IMappingTemplateRepository
{
    /// <summary>
    /// Returns every saved import mapping template.
    /// </summary>
    Task<List<MappingTemplate>> GetAllAsync();

    /// <summary>Returns the number of saved mapping templates.</summary>
    Task<int> CountAsync();

    Task AddAsync(MappingTemplate template);
    /// <summary>
    /// Writes every column of the given template.
    /// </summary>
    Task UpdateAsync(MappingTemplate template);

    /// <summary>
    /// Deletes a single template by id.
    /// </summary>
    Task DeleteAsync(int id);
}
