/*
 * Forwards IMappingTemplateRepository calls to a MappingTemplateRepository through
 * DbContextAccessGate.RunAsync, and none of its methods takes a cancellation token.
 */
using GARNODOR.Core.Entities;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedMappingTemplateRepository(MappingTemplateRepository inner) : IMappingTemplateRepository
{
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    /// <summary>
    /// AddAsync, UpdateAsync and DeleteAsync return a plain Task and bind to this overload.
    /// GetAllAsync and CountAsync use the generic one.
    /// </summary>
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task<List<MappingTemplate>> GetAllAsync() => RunAsync(() => inner.GetAllAsync());
        public Task<int> CountAsync() => RunAsync(() => inner.CountAsync());
        public Task AddAsync(MappingTemplate template) => RunAsync(() => inner.AddAsync(template));
        public Task UpdateAsync(MappingTemplate template) => RunAsync(() => inner.UpdateAsync(template));
        public Task DeleteAsync(int id) => RunAsync(() => inner.DeleteAsync(id));
}
