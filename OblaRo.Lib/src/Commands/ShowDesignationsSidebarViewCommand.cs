/*
 * Registers a single-instance command that opens a sidebar of DesignationScript records. Loading,
 * execution checks and display all come from ShowMediaSidebarViewCommandBase; this class only
 * fixes the record type, supplies the sidebar factory and sets the captions.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowDesignationsSidebarViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowDesignationsSidebarViewCommand))]
public class ShowDesignationsSidebarViewCommand
    : ShowMediaSidebarViewCommandBase<DesignationScript>, IShowDesignationsSidebarViewCommand
{
    public ShowDesignationsSidebarViewCommand(Func<MediaTreeSettings, IDesignationsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Designations in New Tab";
        // The multi-line caption puts "in New Tab" on a second line using Str.Nl.
        DisplayNameMultiLine = "Show All Designations" + Str.Nl + "in New Tab";
    }
}
