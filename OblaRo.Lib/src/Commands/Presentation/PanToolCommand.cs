/*
 * Switches the presentation canvas tool to Pan by writing it to the app settings rather than to a
 * particular view model. The command takes no parameter and always reports Completed.
 */
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation;

public interface IPanToolCommand : ICommand { }

[ ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IPanToolCommand ) ) ]
public class PanToolCommand : PresentationCommandBase, IPanToolCommand
{
	public PanToolCommand( ICommandContext commandContext )
		: base( commandContext )
	{
		DisplayName = "Pan";
	}

	protected override Task<CommandResult> ExecuteOverride( ICaseContext caseContext, IExecutionStatus status )
	{
		CommandContext.AppSettings.Presentation.ToolSettings.Tool = CanvasTool.Pan;
		return Task.FromResult( CommandResult.Completed );
	}
}
