/*
 * Command that runs a parameterless action and ignores the command parameter.
 */
using System;
using System.Windows.Input;

namespace Zenvivia.UI.Design;

public sealed class Command : ICommand
{
    private readonly Action execute;
    private readonly Func<bool>? canExecute;

    public Command(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no predicate supplied, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => execute();
    /// <summary>
    /// Bound controls re-query CanExecute only when this is called.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
