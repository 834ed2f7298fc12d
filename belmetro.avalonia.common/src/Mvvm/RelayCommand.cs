using System.Windows.Input;

namespace belmetro.avalonia.common.Mvvm;

/// <summary>
/// A command that runs an action, enabled while <c>canExecute</c> (when given) says so; the view
/// model calls <see cref="RaiseCanExecuteChanged"/> when that answer may have changed.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public event EventHandler? CanExecuteChanged;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
