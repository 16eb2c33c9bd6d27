/*
 * Counterclockwise nudge: subtracts the configured NudgeDegrees from the current clockwise angle.
 * The setting is read each time GetRotation runs, so a changed setting applies to the next nudge.
 * Example: 90 with NudgeDegrees 5 gives 85.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Presentation;

public interface INudgeLeftCommand : ICommand<IPresentationViewModel> { }

[ ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( INudgeLeftCommand ) ) ]
public class NudgeLeftCommand : MediaRotateCommandBase, INudgeLeftCommand
{
	public NudgeLeftCommand( ICommandContext commandContext )
		: base( commandContext )
	{
		DisplayName = "Nudge Counterclockwise";
	}

	protected override float GetRotation( float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel )
	{
		return currentDegreesClockwise - CommandContext.AppSettings.Presentation.NudgeDegrees;
	}
}
