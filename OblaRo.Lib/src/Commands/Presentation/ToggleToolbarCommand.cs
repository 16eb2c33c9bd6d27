    /*
     * Flips the presentation's toolbar visibility on each run and is enabled only while
     * presenting.
     */
    using System.Threading.Tasks;
    using OblaRo.Services;
    using OblaRo.ViewModels;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IToggleToolbarCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IToggleToolbarCommand))]
public class ToggleToolbarCommand : Command, IToggleToolbarCommand
{
    public ToggleToolbarCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Toggle Toolbar";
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
        CommandContext.NavigationService.Presentation.IsToolbarVisible = !CommandContext.NavigationService.Presentation.IsToolbarVisible;
        return Task.FromResult(CommandResult.Completed);
    }
}
