    /*
     * Flips the presentation's status visibility on each run and is enabled only while presenting.
     */
    using System.Threading.Tasks;
    using OblaRo.Services;
    using OblaRo.ViewModels;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IToggleStatusCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IToggleStatusCommand))]
public class ToggleStatusCommand : Command, IToggleStatusCommand
{
    public ToggleStatusCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Toggle Status";
        Category = CommandCategory.Presentation;
        // Invalidated on presentation mode changes because CanExecuteOverride depends on
        // IsPresenting.
        InvalidatesWhen.PresentationModeChanged = true;
    }

    protected override bool CanExecuteOverride() => CommandContext.NavigationService.Presentation.IsPresenting;

    protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // The value is read and written back inverted, so two runs restore the starting
        // visibility; no undo entry is recorded.
        CommandContext.NavigationService.Presentation.IsStatusVisible = !CommandContext.NavigationService.Presentation.IsStatusVisible;
        return Task.FromResult(CommandResult.Completed);
    }
}
