/*
 * Registers a single-instance command that opens a sidebar of Notebook records. Loading, execution
 * checks and display all come from ShowMediaSidebarViewCommandBase; this class only fixes the
 * record type, supplies the sidebar factory and sets the captions.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowNotebooksSidebarViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNotebooksSidebarViewCommand))]
public class ShowNotebooksSidebarViewCommand : ShowMediaSidebarViewCommandBase<Notebook>, IShowNotebooksSidebarViewCommand
{
    public ShowNotebooksSidebarViewCommand(Func<MediaTreeSettings, INotebooksSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Notebooks in New Tab";
        // The multi-line caption puts "in New Tab" on a second line using Str.Nl.
        DisplayNameMultiLine = "Show All Notebooks" + Str.Nl + "in New Tab";
    }
}
