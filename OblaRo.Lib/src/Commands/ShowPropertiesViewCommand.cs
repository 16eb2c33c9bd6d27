/*
 * Registers one shared command that opens the properties view, leaving creation and docking to
 * ShowDockableViewCommandBase with the injected factory.
 */
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowPropertiesViewCommand : ICommand<object> { }

/// <summary>
/// Opens the dockable properties view.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPropertiesViewCommand))]
public class ShowPropertiesViewCommand : ShowDockableViewCommandBase<IPropertiesViewModel>, IShowPropertiesViewCommand
{
    /// <summary>
    /// Only the label is set here, and the factory goes to the base unchanged.
    /// </summary>
    public ShowPropertiesViewCommand(Func<IPropertiesViewModel> factory, ICommandContext commandContext) : base(factory, commandContext)
    {
        DisplayName = "Show Properties";
    }
}
