/*
 * Registers a single-instance command that opens the window built by an IMonkeyViewModel factory
 * through the shared window-showing base. Its hotkey is marked read-only.
 */
using OblaRo.ViewModels.Diagnostics;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowMonkeyViewCommand : ICommand<object> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowMonkeyViewCommand))]
public class ShowMonkeyViewCommand : ShowWindowViewCommandBase<IMonkeyViewModel>, IShowMonkeyViewCommand
{
    public ShowMonkeyViewCommand(Func<IMonkeyViewModel> factory, ICommandContext commandContext) : base(factory, commandContext)
    {
        DisplayName = "Show Monkey";
        IsHotkeyReadOnly = true;
    }

    /// <summary>
    /// The command can run only while Globals reports Feature.Monkey, whatever parameter is given.
    /// </summary>
    protected override bool CanExecuteOverride(object? parameter)
    {
        return Globals.HasFeature(Feature.Monkey);
    }
}
