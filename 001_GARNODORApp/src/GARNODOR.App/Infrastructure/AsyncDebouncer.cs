/*
 * Runs an async action only after a delay passes with no newer call. Each DebounceAsync cancels
 * and disposes the previous token source, so an earlier pending call ends quietly when a later one
 * arrives. An OperationCanceledException raised during the delay or inside the action is
 * swallowed.
 */
namespace GARNODOR.App.Infrastructure;



public sealed class AsyncDebouncer : IDisposable

{

    private CancellationTokenSource? cancellationTokenSource;

    private bool disposed;



    public async Task DebounceAsync(

        TimeSpan delay,

        Func<CancellationToken, Task> action)

    {

        ObjectDisposedException.ThrowIf(disposed, this);

        ArgumentNullException.ThrowIfNull(action);

        // Cancel comes before Dispose so that the waiting call sees the cancellation.
        cancellationTokenSource?.Cancel();

        cancellationTokenSource?.Dispose();



        cancellationTokenSource = new CancellationTokenSource();

        var token = cancellationTokenSource.Token;



        try

        {

            await Task.Delay(delay, token);



            await action(token);
        }

        catch (OperationCanceledException)

        {
        }
    }



    public void Cancel()

    {
        cancellationTokenSource?.Cancel();
    }



    public void Dispose()

    {

        if (disposed)

        {

            return;
        }



        disposed = true;



        cancellationTokenSource?.Cancel();

        cancellationTokenSource?.Dispose();

        cancellationTokenSource = null;
    }
}
