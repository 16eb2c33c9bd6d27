    /*
     * Switches the presentation between on-air and normal mode by calling StartPresenting with the
     * inverse of the current on-air flag. Its enabled state is checked again whenever the record
     * selection or the active media changes.
     */
    using System.Threading.Tasks;
    using OblaRo.Drawing.Animation;
    using OblaRo.Models;
    using OblaRo.Services;
    using OblaRo.ViewModels;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IToggleOnAirCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IToggleOnAirCommand))]
public class ToggleOnAirCommand : Command, IToggleOnAirCommand
{
    public ToggleOnAirCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Toggle On-Air";
        Category = CommandCategory.Presentation;
        InvalidatesWhen.RecordSelectionChanged = true;
        InvalidatesWhen.ActiveMediaChanged = true;
    }

    /// <summary>
    /// Disabled while the presentation viewer shows a designation script, and enabled in every
    /// other state.
    /// </summary>
    protected override bool CanExecuteOverride() => CommandContext.NavigationService.Presentation is not
        {
            // A null presentation or a null viewer fails this property pattern, so the negated
            // match leaves the command enabled in those cases too.
            Viewer.ActiveCanvas: ScriptCanvas
            {
                Script: DesignationScript
            }
        };

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // Restarting with the opposite flag switches between on-air and normal presenting.
        var onAir = CommandContext.NavigationService.Presentation.IsPresentingOnAir;
        // When the presentation is not on air, this passes true and starts on-air presenting.
        await CommandContext.NavigationService.Presentation.StartPresenting(!onAir);
        return CommandResult.Completed;
    }
}
