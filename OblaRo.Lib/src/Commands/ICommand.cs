using System.ComponentModel;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Commands;

/// <summary>
/// The state every command shares (see <see cref="CommandBase"/>): its context, names, category,
/// hotkeys, invalidation flags and execution requirements, and running it without a parameter.
/// </summary>
public interface ICommandBase : INotifyPropertyChanged
{
    ICommandContext CommandContext { get; }

    string CommandName { get; }

    string DisplayName { get; }

    string DisplayNameMultiLine { get; set; }

    CommandCategory Category { get; }

    IHotkey? DefaultHotkey { get; set; }

    IHotkey? Hotkey { get; set; }

    bool HasHotkey { get; }

    bool IsHotkeyOverridden { get; }

    bool IsHotkeyReadOnly { get; set; }

    int Priority { get; set; }

    CommandInvalidationOptions InvalidatesWhen { get; }

    bool IsValidatedOnExecute { get; }

    CommandExecutionRequirements ExecutionRequires { get; }

    bool CanExecute();

    Task<CommandResult> Execute();

    /// <summary>
    /// Raises CanExecuteChanged on the main thread, so bound controls query the command again.
    /// </summary>
    void Invalidate();
}

/// <summary>
/// A command as the views bind it (<see cref="System.Windows.Input.ICommand"/>) and as the
/// command registry finds it.
/// </summary>
public interface ICommand : ICommandBase, System.Windows.Input.ICommand
{
}

/// <summary>
/// A command that takes a parameter of <typeparamref name="TParameter"/>.
/// </summary>
public interface ICommand<TParameter> : ICommand
{
    bool CanExecute(TParameter? parameter);

    Task<CommandResult> Execute(TParameter? parameter);
}

/// <summary>
/// The status of a finished command run.
/// </summary>
public enum CommandResultStatus
{
    Completed,
    Cancelled,
    Error
}

/// <summary>
/// Something a hotkey is bound to.
/// </summary>
public interface IHasHotkey
{
    IHotkey Hotkey { get; }
}
