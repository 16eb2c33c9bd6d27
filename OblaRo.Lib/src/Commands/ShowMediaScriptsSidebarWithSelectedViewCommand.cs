/*
 * Registers a single-instance command that opens a media-script sidebar for exactly one selected
 * MediaScript. When the parameter carries no records, the generic base fills it from the last
 * focused view. The two view-model type arguments limit that view to a media-scripts tab or
 * sidebar.
 */
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Models;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface IShowMediaScriptsSidebarWithSelectedViewCommand : ICommand<IShowMediaSidebarViewCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowMediaScriptsSidebarWithSelectedViewCommand))]
public class ShowMediaScriptsSidebarWithSelectedViewCommand
    : ShowMediaSidebarWithSelectedViewCommand<MediaScript, IMediaScriptsTabViewModel, IMediaScriptsSidebarViewModel>,
    IShowMediaScriptsSidebarWithSelectedViewCommand
{
    public ShowMediaScriptsSidebarWithSelectedViewCommand(Func<MediaTreeSettings, IMediaScriptsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Media Script in New Tab";
        DisplayNameMultiLine = "Show Selected" + Str.Nl + "Media Script in New Tab";
    }
}
