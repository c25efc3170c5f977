using System;
using System.Windows.Input;

namespace ZalveRex.Commands;

/// <summary>
/// A simple ICommand wrapper around a delegate, for the XAML menus/buttons.
/// The parameter, when given (a string, a ProductViewModel …), is passed through;
/// the command can always execute.
/// </summary>
public sealed class RelayCommand(Action<object?> execute) : ICommand
{
    /// <summary>
    /// Never raised, since CanExecute never changes.
    /// </summary>
    public event System.EventHandler? CanExecuteChanged;
    /// <summary>
    /// Always true, so bound buttons and menu items are never disabled by this command.
    /// </summary>
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute(parameter);
}
