/*
 * Adds a floating presentation display through the navigation service and always reports
 * Completed; it is registered as a single instance under its interface.
 */
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation;

public interface IOpenFloatingDisplayCommand : ICommand { }

[ ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IOpenFloatingDisplayCommand ) ) ]
public class OpenFloatingDisplayCommand : Command, IOpenFloatingDisplayCommand
{
	public OpenFloatingDisplayCommand( ICommandContext commandContext )
		: base( commandContext )
	{
		DisplayName = "Open Floating Presentation Display";
		Category = CommandCategory.Presentation;

		// Marks the command for re-evaluation when the presentation mode changes.
		InvalidatesWhen.PresentationModeChanged = true;
	}

	protected override Task<CommandResult> ExecuteOverride( IExecutionStatus status )
	{
		CommandContext.NavigationService.Presentation.AddFloatingDisplay();
		return Task.FromResult( CommandResult.Completed );
	}
}
