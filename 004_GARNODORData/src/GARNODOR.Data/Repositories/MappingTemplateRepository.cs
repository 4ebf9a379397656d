/*
 * Provides the list, count, add, update and delete operations for saved import mapping templates
 * through EF Core, with each write saved on its own.
 */
using GARNODOR.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

public class MappingTemplateRepository : IMappingTemplateRepository
{
    private readonly AppDbContext db;

    public MappingTemplateRepository(AppDbContext db)
    {
        this.db = db;
    }

    public async Task<List<MappingTemplate>> GetAllAsync()
    {
        // Ordered by name. This list is not AsNoTracking, so the returned templates stay tracked
        // by the context.
        return await db.MappingTemplates.OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<int> CountAsync()
    {
        return await db.MappingTemplates.CountAsync();
    }

    public async Task AddAsync(MappingTemplate template)
    {
        db.MappingTemplates.Add(template);
        await db.SaveChangesAsync();
    }

    public async Task UpdateAsync(MappingTemplate template)
    {
        // Update attaches a detached template if needed and marks it modified, so all of its
        // columns are written.
        db.MappingTemplates.Update(template);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        // Deletes directly in SQL; an unknown id removes nothing.
        await db.MappingTemplates.Where(x => x.Id == id).ExecuteDeleteAsync();
    }
}
