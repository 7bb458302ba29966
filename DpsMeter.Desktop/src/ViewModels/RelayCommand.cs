using System.Windows.Input;

namespace DpsMeter.Desktop.ViewModels;

/// <summary>
/// A command that is always enabled and hands its parameter to the action.
/// </summary>
public sealed class RelayCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter);
}
