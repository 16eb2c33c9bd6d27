/*
 * Registers a single-instance command that opens a timeline sidebar for one selected
 * TimelineScript. When the parameter carries no records, the generic base takes the selection from
 * the last focused timeline tab or sidebar. It accepts that selection only when exactly one item
 * is selected.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowTimelineScriptsSidebarWithSelectedViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowTimelineScriptsSidebarWithSelectedViewCommand))]
public class ShowTimelineScriptsSidebarWithSelectedViewCommand
    : ShowMediaSidebarWithSelectedViewCommand<TimelineScript, ITimelineScriptsTabViewModel, ITimelineScriptsSidebarViewModel>,
    IShowTimelineScriptsSidebarWithSelectedViewCommand
{
    public ShowTimelineScriptsSidebarWithSelectedViewCommand(Func<MediaTreeSettings, ITimelineScriptsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Timelines in New Tab";
        DisplayNameMultiLine = "Show Selected" + Str.Nl + "Timeline in New Tab";
    }
}
