/*
 * Wraps an async delegate as an ICommand that refuses re-entry while a run is in progress. Execute
 * sets isExecuting and raises CanExecuteChanged so bound controls disable, then awaits the
 * delegate. Failures are logged and rethrown. The flag is cleared and the event raised again in
 * every case.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GARNODOR.App.Commands
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object, Task> execute;
        private readonly Predicate<object> canExecute;
        private bool isExecuting;

        public AsyncRelayCommand(Func<object, Task> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return !isExecuting && (canExecute?.Invoke(parameter) ?? true);
        }

        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter))
                return;

            try
            {
                isExecuting = true;
                RaiseCanExecuteChanged();
                await execute(parameter);
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "AsyncRelayCommand: unhandled exception during Execute");
                // Execute is async void, so the rethrown exception surfaces on the captured
                // synchronization context and is never returned to the caller.
                throw;
            }
            finally
            {
                isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
