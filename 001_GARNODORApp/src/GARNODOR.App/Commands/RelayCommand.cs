/*
 * A synchronous ICommand wrapping an action and an optional predicate; with no predicate the
 * command can always run. Exceptions from the action are logged and rethrown.
 */
using System;
using System.Windows.Input;

namespace GARNODOR.App.Commands
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }
        
        public bool CanExecute(object parameter)
        {
            return canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            try
            {
                execute(parameter);
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "RelayCommand: unhandled exception during Execute");
                throw;
            }
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Nothing here hooks CommandManager, so bound controls re-query CanExecute only when this
        /// is called after the predicate's inputs change.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
