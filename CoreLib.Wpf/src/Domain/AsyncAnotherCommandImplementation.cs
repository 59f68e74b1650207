using System.Windows.Input;

namespace CoreLib.Wpf.Domain
{
    /// <summary>
    /// A command running an asynchronous function. It cannot execute again while a run is in
    /// progress, and raises CanExecuteChanged when a run starts and ends.
    /// </summary>
    public class AsyncAnotherCommandImplementation : ICommand
    {
        private readonly Func<object?, Task> execute;
        private readonly Func<object?, bool>? canExecute;
        private EventHandler? canExecuteChanged;
        private bool running;

        public AsyncAnotherCommandImplementation(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { canExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object? parameter) => !running && (canExecute?.Invoke(parameter) ?? true);

        public async void Execute(object? parameter) => await ExecuteAsync(parameter);

        /// <summary>
        /// Runs the function unless a run is in progress.
        /// </summary>
        internal async Task ExecuteAsync(object? parameter)
        {
            if (running)
            {
                return;
            }
            SetRunning(true);
            try
            {
                await execute(parameter);
            }
            finally
            {
                SetRunning(false);
            }
        }

        private void SetRunning(bool value)
        {
            running = value;
            canExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
