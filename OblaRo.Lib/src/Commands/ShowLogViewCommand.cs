/*
 * Registers a single-instance command that opens the log view docked at the bottom. It relies on
 * ShowDockableViewCommandBase to create the view model, show it and allow running without a valid
 * license.
 */
using OblaRo.ViewModels.Diagnostics;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IShowLogViewCommand : ICommand<object> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowLogViewCommand))]
public class ShowLogViewCommand:  ShowDockableViewCommandBase<ILogViewModel>, IShowLogViewCommand
{
    /**************************************************************************/
    public ShowLogViewCommand(
        Func<ILogViewModel> factory,
        ICommandContext commandContext)
        : base(factory, commandContext)
    {
        DisplayName = "Show Log";
    }
}
