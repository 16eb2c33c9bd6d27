/*
 * Turns the selected media clockwise by the configured nudge step; the inherited rotate logic
 * handles the confirmation prompt, undo entry, saving and the status message.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Presentation;

public interface INudgeRightCommand : ICommand<IPresentationViewModel> { }

[ ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( INudgeRightCommand ) ) ]
public class NudgeRightCommand : MediaRotateCommandBase, INudgeRightCommand
{
	public NudgeRightCommand( ICommandContext commandContext )
		: base( commandContext )
	{
		// Also serves as the title of the base class's "already treated" confirmation dialog.
		DisplayName = "Nudge Clockwise";
	}

	protected override float GetRotation( float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel )
	{
		// Example: 355 degrees with a 5 degree nudge gives 360; no wrapping to 0 is applied.
		return currentDegreesClockwise + CommandContext.AppSettings.Presentation.NudgeDegrees;
	}
}
