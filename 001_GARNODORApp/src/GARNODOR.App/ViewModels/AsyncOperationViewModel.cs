using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Threading;

namespace GARNODOR.App.ViewModels;

/// <summary>
/// Gives a screen a single, consistent "busy" state while it performs
/// asynchronous work. Failures are reported through the dialog service,
/// the work can be cancelled, and two operations never run at once.
/// </summary>
public abstract class AsyncOperationViewModel : ViewModelBase
{
    private readonly Services.IApplicationDialogService? dialogService;
    private bool isBusy;
    private string busyMessage = "";
    private CancellationTokenSource? operationCancellation;
    private Task? currentOperationTask;

    protected AsyncOperationViewModel(Services.IApplicationDialogService? dialogService = null)
    {
        this.dialogService = dialogService;
    }

    public bool IsBusy
    {
        get => isBusy;
        protected set => SetProperty(ref isBusy, value);
    }

    public string BusyMessage
    {
        get => busyMessage;
        protected set => SetProperty(ref busyMessage, value);
    }

    /// <summary>
    /// True while there is work to cancel. Kept apart from <see cref="IsBusy"/> so a screen can show
    /// the busy state without inviting input and offer Cancel at the same time.
    /// </summary>
    public bool CanCancel => operationCancellation != null && isCancellable;

    private bool isCancellable = true;

    /// <summary>
    /// Yields to the dispatcher at Render priority and then waits for the next composition
    /// rendering pass, so the busy state is on screen before the work starts.
    /// </summary>
    protected static async Task YieldUntilRenderedAsync()
    {
        await Dispatcher.Yield(DispatcherPriority.Render);
        var rendered = new TaskCompletionSource();

        void OnRendering(object? sender, EventArgs e)
        {
            CompositionTarget.Rendering -= OnRendering;
            rendered.TrySetResult();
        }

        CompositionTarget.Rendering += OnRendering;
        await rendered.Task;
    }

    /// <summary>
    /// The busy state is held for at least this long, even when the operation returns straight
    /// away, so an instant result still registers with the user.
    /// </summary>
    private static readonly TimeSpan MinimumVisibleDuration = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// Runs <paramref name="operation"/> with the busy state set around it.
    ///
    /// Any operation already running is asked to cancel first and is awaited before this one
    /// starts, so two operations never run at once. <paramref name="showOverlay"/> false runs it
    /// without raising <see cref="IsBusy"/>, <paramref name="showBusyMessage"/> false without a
    /// <see cref="BusyMessage"/>, and <paramref name="canCancel"/> false without offering Cancel.
    /// The callers' <paramref name="reloadOnSuccess"/>, <paramref name="modal"/> and
    /// <paramref name="showSuccessMessage"/> say what they do themselves; they change nothing here.
    /// </summary>
    protected async Task ExecuteBusyAsync(
        string message,
        Func<CancellationToken, Task> operation,
        bool showErrors = true,
        bool showOverlay = true,
        bool showBusyMessage = true,
        bool canCancel = true,
        bool reloadOnSuccess = false,
        bool modal = false,
        bool showSuccessMessage = true)
    {
        ArgumentNullException.ThrowIfNull(operation);

        CancelCurrentOperation();
        var previous = currentOperationTask;
        var completion = new TaskCompletionSource();
        currentOperationTask = completion.Task;
        if (previous != null)
        {
            try { await previous; } catch { }
        }

        var cancellation = new CancellationTokenSource();
        try
        {
            operationCancellation = cancellation;
            isCancellable = canCancel;
            IsBusy = showOverlay || modal;
            BusyMessage = showBusyMessage ? message : "";
            OnPropertyChanged(nameof(CanCancel));
            await YieldUntilRenderedAsync();
            var stopwatch = Stopwatch.StartNew();

            await RunOperationAsync(operation, cancellation, showErrors, stopwatch);
        }
        finally
        {
            cancellation?.Dispose();
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Runs the operation, reports a failure, and releases the busy state once the minimum
    /// visible duration has passed.
    /// </summary>
    private async Task RunOperationAsync(Func<CancellationToken, Task> operation, CancellationTokenSource cancellation, bool showErrors, Stopwatch stopwatch)
    {
        try
        {
            await operation(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            OnOperationCancelled();
        }
        catch (Exception exception)
        {
            OnOperationFailed(exception);
            if (showErrors && dialogService != null)
            {
                await dialogService.ShowErrorAsync(
                    "Operation failed",
                    "This action could not be completed.",
                    exception);
            }
        }
        finally
        {
            // A cancelled operation releases the busy state at once.
            if (!cancellation.IsCancellationRequested)
            {
                var remainder = MinimumVisibleDuration - stopwatch.Elapsed;
                if (remainder > TimeSpan.Zero)
                    await Task.Delay(remainder);
            }

            if (ReferenceEquals(operationCancellation, cancellation))
                operationCancellation = null;

            IsBusy = false;
            BusyMessage = "";
            OnPropertyChanged(nameof(CanCancel));
        }
    }

    /// <summary>
    /// Asks the current operation to stop. Exposed rather than private so a screen can cancel on its
    /// own terms, on close, or from a Cancel button.
    /// </summary>
    public void CancelCurrentOperation()
    {
        operationCancellation?.Cancel();
    }

    /// <summary>Hook for a derived screen that needs to do more than the base class can on cancellation.</summary>
    protected virtual void OnOperationCancelled() { }

    /// <summary>Hook for a derived screen that needs to react to a failed operation.</summary>
    protected virtual void OnOperationFailed(Exception exception) { }
}
