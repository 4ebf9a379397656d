using System;
using System.Diagnostics;
using System.Threading;
using Serilog;

namespace GARNODOR.Data;

/// <summary>
/// Application-wide serialization of all DbContext access. EF Core forbids two
/// threads from sharing one context or its open connection, and the app does
/// background work alongside the UI. Wrap every DbContext-using unit of work
/// in RunAsync so accesses happen one-at-a-time instead of raising
/// InvalidOperationException.
///
/// Usage: await DbContextAccessGate.RunAsync(() => SomeDbWork());
/// </summary>
public static class DbContextAccessGate
{
    /// <summary>
    /// A single permit means one unit of work at a time across the whole process. The gate is not
    /// reentrant: calling RunAsync from inside an operation waits on itself and times out.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);

    // Name of the caller currently holding the gate, reported when another
    // caller times out waiting for it. Captured via [CallerMemberName] at
    // every call site.
    private static volatile string? currentHolder;

    // Timing is reported centrally for every caller: AcquireMs = time spent
    // waiting for the gate itself; the remaining figures cover the work done
    // while holding it.
    public static async Task<T> RunAsync<T>(Func<Task<T>> operation,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null)
    {
        var totalStopwatch = Stopwatch.StartNew();

        // Measures whether Task.Run actually moves this off the calling thread,
        // and how long the ThreadPool takes to start the delegate -- distinct
        // from the database operation itself.
        var callingThreadId = Environment.CurrentManagedThreadId;

        // Acquire happens outside the try, so a timeout never reaches Release and never frees a
        // permit it does not hold.
        await AcquireAsync(callerName);
        var acquireMs = totalStopwatch.ElapsedMilliseconds;
        try
        {
            // Snapshot the ThreadPool state right before scheduling, so a slow
            // schedule delay can be told apart from thread starvation. Min/Max
            // are included alongside Avail to make each logged number
            // self-explanatory.
            ThreadPool.GetAvailableThreads(out var availWorker, out var availIo);
            ThreadPool.GetMinThreads(out var minWorker, out var minIo);
            ThreadPool.GetMaxThreads(out var maxWorker, out var maxIo);

            var scheduleStopwatch = Stopwatch.StartNew();
            long scheduleDelayMs = -1, executingThreadId = -1;

            // Snapshot the GC pause and collection counters around the whole
            // Task.Run, so the log can distinguish ThreadPool wait time from
            // GC stop-the-world time.
            var gcPauseBefore = GC.GetTotalPauseDuration();
            var gcGen0Before = GC.CollectionCount(0);
            var gcGen1Before = GC.CollectionCount(1);
            var gcGen2Before = GC.CollectionCount(2);

            // Task.Run moves even the synchronous start of the operation off the calling thread,
            // such as the UI thread.
            var result = await Task.Run(async () =>
            {
                scheduleDelayMs = scheduleStopwatch.ElapsedMilliseconds;
                executingThreadId = Environment.CurrentManagedThreadId;
                return await operation();
            });
            // The schedule delay is subtracted to isolate the operation, e.g. 120ms elapsed with a
            // 20ms delay gives 100ms. Max guards against the -1 starting value.
            var operationMs = scheduleStopwatch.ElapsedMilliseconds - Math.Max(scheduleDelayMs, 0);
            // GC figures are process-wide, so they include collections caused by other threads.
            var gcPauseMs = (GC.GetTotalPauseDuration() - gcPauseBefore).TotalMilliseconds;
            Log.Information(
                "DbContextAccessGate.RunAsync({CallerName}): total {TotalMs}ms; gate acquire {AcquireMs}ms (calling thread {CallingThreadId}), ThreadPool schedule delay {ScheduleDelayMs}ms (executing thread {ExecutingThreadId}), operation itself {OperationMs}ms, GC pause time during this call {GcPauseMs}ms (gen0 {Gen0}, gen1 {Gen1}, gen2 {Gen2}). ThreadPool at entry, available worker/io: {AvailWorker}/{AvailIo}, min: {MinWorker}/{MinIo}, max: {MaxWorker}/{MaxIo}",
                callerName, totalStopwatch.ElapsedMilliseconds, acquireMs, callingThreadId,
                scheduleDelayMs, executingThreadId, operationMs, gcPauseMs,
                GC.CollectionCount(0) - gcGen0Before, GC.CollectionCount(1) - gcGen1Before, GC.CollectionCount(2) - gcGen2Before,
                availWorker, availIo, minWorker, minIo, maxWorker, maxIo);
            return result;
        }
        finally
        {
            // Releasing in finally frees the gate when the operation throws. No timing is logged
            // in that case.
            Release(callerName);
        }
    }

    /// <summary>
    /// Same gating as the generic overload, but without the ThreadPool and GC figures in the log.
    /// </summary>
    public static async Task RunAsync(Func<Task> operation,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerName = null)
    {
        var totalStopwatch = Stopwatch.StartNew();
        var callingThreadId = Environment.CurrentManagedThreadId;

        await AcquireAsync(callerName);
        var acquireMs = totalStopwatch.ElapsedMilliseconds;
        try
        {
            var scheduleStopwatch = Stopwatch.StartNew();
            long scheduleDelayMs = -1, executingThreadId = -1;
            await Task.Run(async () =>
            {
                scheduleDelayMs = scheduleStopwatch.ElapsedMilliseconds;
                executingThreadId = Environment.CurrentManagedThreadId;
                await operation();
            });
            var operationMs = scheduleStopwatch.ElapsedMilliseconds - Math.Max(scheduleDelayMs, 0);
            Log.Information(
                "DbContextAccessGate.RunAsync({CallerName}): total {TotalMs}ms -- gate acquire {AcquireMs}ms (calling thread {CallingThreadId}), ThreadPool schedule delay {ScheduleDelayMs}ms (executing thread {ExecutingThreadId}), operation itself {OperationMs}ms",
                callerName, totalStopwatch.ElapsedMilliseconds, acquireMs, callingThreadId,
                scheduleDelayMs, executingThreadId, operationMs);
        }
        finally
        {
            Release(callerName);
        }
    }

    /// <summary>
    /// Acquires the gate, but instead of waiting forever if it's already held,
    /// gives up after <see cref="Timeout"/> and throws a clear TimeoutException
    /// naming both the caller that gave up and whatever caller currently holds
    /// the gate (if it recorded a name; otherwise "unknown").
    /// </summary>
    private static async Task AcquireAsync(string? callerName)
    {
        if (!await Gate.WaitAsync(Timeout))
        {
            throw new TimeoutException(
                $"Database access gate timed out after {Timeout.TotalSeconds:N0}s " +
                $"waiting to run '{callerName ?? "unknown"}'. The gate is currently held by " +
                $"'{currentHolder ?? "unknown"}', which has not released it -- that operation is " +
                "likely hung or deadlocked.");
        }

        // Set only after acquiring. The field is volatile so a timed-out waiter on another thread
        // reads the latest holder.
        currentHolder = callerName;
    }

    private static void Release(string? callerName)
    {
        // Cleared before Release. Clearing it afterwards could wipe the name the next holder has
        // just recorded.
        currentHolder = null;
        Gate.Release();
    }
}
