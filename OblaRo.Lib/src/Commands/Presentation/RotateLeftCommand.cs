/*
 * Supplies the counterclockwise step for MediaRotateCommandBase by returning a new clockwise angle
 * from GetRotation.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Presentation;

public interface IRotateLeftCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRotateLeftCommand))]
public class RotateLeftCommand : MediaRotateCommandBase, IRotateLeftCommand
{
    #region Construction

    public RotateLeftCommand(ICommandContext commandContext) : base(commandContext)
    {
        this.DisplayName = "Rotate Counterclockwise";
    }

    #endregion


    #region Overrides of MediaRotateCommandBase

    /// <summary>
    /// Subtracts 90 from the clockwise angle; 0 becomes -90, and no wrapping to 0 through 360
    /// happens here.
    /// </summary>
    protected override float GetRotation(float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel)
    {
        // For example, 90 gives 0 and 0 gives -90. The media and view model arguments are not
        // used.
        return currentDegreesClockwise - 90;
    }

    #endregion
}
