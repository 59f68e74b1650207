using System.Windows.Input;

namespace CoreLib.Wpf.Domain
{
    /// <summary>
    /// A command running an action; canExecute (always true when null) is asked again whenever
    /// WPF requeries commands.
    /// </summary>
    public class AnotherCommandImplementation : ICommand
    {
        private readonly Action<object?> execute;
        private readonly Func<object?, bool>? canExecute;

        public AnotherCommandImplementation(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => execute(parameter);
    }
}
