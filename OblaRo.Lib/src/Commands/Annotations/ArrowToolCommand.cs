/*
 * Switches the presentation canvas to the arrow tool by writing it into the shared application
 * settings, then reports Completed.
 */
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Drawing;


namespace OblaRo.Commands.Annotations;


public interface IArrowToolCommand : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IArrowToolCommand ) )]
public class ArrowToolCommand : PresentationCommandBase, IArrowToolCommand
{

    public ArrowToolCommand( ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Arrow";
        Category = CommandCategory.Annotation;
    }


    protected override Task<CommandResult> ExecuteOverride( ICaseContext caseContext, IExecutionStatus status )
    {
        // The tool is stored in AppSettings rather than on this single-instance command, so
        // anything reading ToolSettings.Tool sees the switch.
        this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Arrow;
        return Task.FromResult( CommandResult.Completed );
    }
}
