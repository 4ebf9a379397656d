/*
 * An async ICommand whose delegate receives a token that Cancel can trigger. Each Execute creates
 * a fresh CancellationTokenSource, marks the command busy and raises CanExecuteChanged. When the
 * delegate ends, the source is disposed and set to null, so CanCancel is true only while a run is
 * in progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GARNODOR.App.Commands
{
    public sealed class CancelableAsyncRelayCommand : ICommand
    {
        private readonly Func<object, CancellationToken, Task> execute;
        private readonly Predicate<object> canExecute;
        private CancellationTokenSource cancellation;
        private bool isExecuting;

        public CancelableAsyncRelayCommand(
            Func<object, CancellationToken, Task> execute,
            Predicate<object> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool IsExecuting => isExecuting;

        public bool CanCancel => cancellation != null;

        public bool CanExecute(object parameter)
        {
            return !isExecuting && (canExecute?.Invoke(parameter) ?? true);
        }

        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter))
                return;

            // Disposes any leftover source; normally the finally block has already cleared it.
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                // Cancellation exceptions are swallowed only when this command's token was
                // cancelled; all other exceptions escape the async void method.
                await execute(parameter, cancellation.Token);
            }
            catch (OperationCanceledException)
                when (cancellation.IsCancellationRequested)
            {
            }
            finally
            {
                isExecuting = false;
                cancellation.Dispose();
                cancellation = null!;
                RaiseCanExecuteChanged();
            }
        }

        public void Cancel()
        {
            // Does nothing when no run is active, because the source is null then.
            cancellation?.Cancel();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
