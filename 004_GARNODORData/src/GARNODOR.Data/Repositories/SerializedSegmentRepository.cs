/*
 * Forwards ISegmentRepository operations to a SegmentRepository through
 * DbContextAccessGate.RunAsync, including criteria execution and run-statistics updates. Each call
 * is wrapped in a lambda, so the inner query starts only when the gate invokes it. The helper also
 * passes the public method's name to the gate.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Segmentation;

namespace GARNODOR.Data.Repositories;

public sealed class SerializedSegmentRepository(SegmentRepository inner) : ISegmentRepository
{
    private static Task<T> RunAsync<T>(Func<Task<T>> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);
    private static Task RunAsync(Func<Task> operation, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null) => DbContextAccessGate.RunAsync(operation, callerName);

        public Task<List<SegmentDefinition>> GetAllAsync(CancellationToken cancellationToken = default) => RunAsync(() => inner.GetAllAsync(cancellationToken));
        public Task<SegmentDefinition?> GetByIdAsync(int id, CancellationToken cancellationToken = default) => RunAsync(() => inner.GetByIdAsync(id, cancellationToken));
        public Task<SegmentDefinition> SaveAsync(SegmentDefinition definition, CancellationToken cancellationToken = default) => RunAsync(() => inner.SaveAsync(definition, cancellationToken));
        public Task DeleteAsync(int id, CancellationToken cancellationToken = default) => RunAsync(() => inner.DeleteAsync(id, cancellationToken));
        /// <summary>
        /// The default of 5000 for maximumResults belongs to this class and applies only when the
        /// call goes through this type. The value reaches inner unchanged, and no limit is enforced
        /// here.
        /// </summary>
        public Task<SegmentExecutionResult> ExecuteAsync(SegmentCriteria criteria, int maximumResults = 5000, CancellationToken cancellationToken = default) => RunAsync(() => inner.ExecuteAsync(criteria, maximumResults, cancellationToken));
        /// <summary>
        /// runAtUtc is forwarded as supplied, and the wrapper neither converts nor checks its
        /// DateTime kind.
        /// </summary>
        public Task UpdateRunStatisticsAsync(int id, int resultCount, DateTime runAtUtc, CancellationToken cancellationToken = default) => RunAsync(() => inner.UpdateRunStatisticsAsync(id, resultCount, runAtUtc, cancellationToken));
}
