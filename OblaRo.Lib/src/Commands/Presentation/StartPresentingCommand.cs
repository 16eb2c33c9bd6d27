    /*
     * Switches the presentation service into presenting mode by calling StartPresenting with
     * false, and reports Completed once that call finishes. It is enabled only while not already
     * presenting and is flagged for invalidation when presentation mode changes, the state its
     * availability depends on.
     */
    using System.Threading.Tasks;
    using OblaRo.Services;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IStartPresentingCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IStartPresentingCommand))]
public class StartPresentingCommand : Command, IStartPresentingCommand
{
    public StartPresentingCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Start Presenting";
        Category = CommandCategory.Presentation;
        InvalidatesWhen.PresentationModeChanged = true;
    }

    protected override bool CanExecuteOverride() => !CommandContext.NavigationService.Presentation.IsPresenting;

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        await CommandContext.NavigationService.Presentation.StartPresenting(false);
        return CommandResult.Completed;
    }
}
