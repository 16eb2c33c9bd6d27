/*
 * Registers a single-instance command that opens a sidebar of MediaScript records. Loading,
 * execution checks and display all come from ShowMediaSidebarViewCommandBase; this class only
 * fixes the record type, supplies the sidebar factory and sets the captions.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowMediaScriptsSidebarViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowMediaScriptsSidebarViewCommand))]
public class ShowMediaScriptsSidebarViewCommand
    : ShowMediaSidebarViewCommandBase<MediaScript>, IShowMediaScriptsSidebarViewCommand
{
    public ShowMediaScriptsSidebarViewCommand(Func<MediaTreeSettings, IMediaScriptsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Media Scripts in New Tab";
        // The multi-line caption puts "in New Tab" on a second line using Str.Nl.
        DisplayNameMultiLine = "Show All Media Scripts" + Str.Nl + "in New Tab";
    }
}
