/*
 * Registers one shared command that opens the viewer, leaving creation and docking to
 * ShowDockableViewCommandBase with the injected factory.
 */
using OblaRo.ViewModels.Presentation;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowViewerViewCommand : ICommand<object> { }

/// <summary>
/// Opens the dockable viewer.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowViewerViewCommand))]
public class ShowViewerViewCommand : ShowDockableViewCommandBase<IViewerViewModel>, IShowViewerViewCommand
{
    /// <summary>
    /// Only the label is set here, and the factory goes to the base unchanged.
    /// </summary>
    public ShowViewerViewCommand(Func<IViewerViewModel> factory, ICommandContext commandContext) : base(factory, commandContext)
    {
        DisplayName = "Show Viewer";
    }
}
