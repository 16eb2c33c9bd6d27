/*
 * Rotates presentation media a quarter turn clockwise by giving its rotate base class a new angle
 * through GetRotation, which adds 90 degrees to the current clockwise rotation.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Presentation;

public interface IRotateRightCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRotateRightCommand))]
public class RotateRightCommand : MediaRotateCommandBase, IRotateRightCommand
{
    public RotateRightCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Rotate Clockwise";
    }

    protected override float GetRotation(
        float currentDegreesClockwise,
        MediaDrawing media,
        IPresentationViewModel viewModel
    )
    {
        // No wrap into a 0 to 360 range happens here, so a current 270 gives 360.
        return currentDegreesClockwise + 90;
    }
}
