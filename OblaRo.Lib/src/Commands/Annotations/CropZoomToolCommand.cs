/*
 * Switches the presentation canvas to crop-zoom mode by writing that tool into the shared
 * application settings, then reports Completed.
 */
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Drawing;


namespace OblaRo.Commands.Annotations;


public interface ICropZoomToolCommand : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( ICropZoomToolCommand ) )]
public class CropZoomToolCommand : PresentationCommandBase, ICropZoomToolCommand
{

    public CropZoomToolCommand( ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Crop Zoom";
    }


    protected override Task<CommandResult> ExecuteOverride( ICaseContext caseContext, IExecutionStatus status )
    {
        // The tool is stored in AppSettings rather than on this single-instance command, so
        // anything reading ToolSettings.Tool sees the switch.
        this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.CropZoom;
        return Task.FromResult( CommandResult.Completed );
    }
}
