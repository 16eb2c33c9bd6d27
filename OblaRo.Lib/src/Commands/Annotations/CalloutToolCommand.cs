/*
 * Switches the presentation canvas to the callout tool by writing it into the shared application
 * settings, then reports Completed.
 */
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface ICalloutToolCommand : ICommand { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( ICalloutToolCommand ) )]
public class CalloutToolCommand : PresentationCommandBase, ICalloutToolCommand
{

    public CalloutToolCommand( ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Callout";
        Category = CommandCategory.Annotation;
    }


    protected override Task<CommandResult> ExecuteOverride( ICaseContext caseContext, IExecutionStatus status )
    {
        // The tool is stored in AppSettings rather than on this single-instance command, so
        // anything reading ToolSettings.Tool sees the switch.
        this.CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Callout;
        return Task.FromResult( CommandResult.Completed );
    }
}
