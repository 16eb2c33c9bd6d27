/*
 * Registers a single-instance command that opens a sidebar of TimelineScript records. Loading,
 * execution checks and display all come from ShowMediaSidebarViewCommandBase; this class only
 * fixes the record type, supplies the sidebar factory and sets the captions.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Services;
using OblaRo.Models;

namespace OblaRo.Commands;

public interface IShowTimelineScriptsSidebarViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowTimelineScriptsSidebarViewCommand))]
public class ShowTimelineScriptsSidebarViewCommand
    : ShowMediaSidebarViewCommandBase<TimelineScript>, IShowTimelineScriptsSidebarViewCommand
{
    public ShowTimelineScriptsSidebarViewCommand(Func<MediaTreeSettings, ITimelineScriptsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Timelines in New Tab";
        // The multi-line caption leaves out "All", unlike the single-line one.
        DisplayNameMultiLine = "Show Timelines" + Str.Nl + "in New Tab";
    }
}
