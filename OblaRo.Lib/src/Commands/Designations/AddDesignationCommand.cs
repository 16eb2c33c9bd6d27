/*
 * Adds the selected lines of the transcript viewer that holds hotkey focus. The command is enabled
 * only when that view model is a transcript viewer with at least one selected line.
 */
using Autofac;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Designations;

public interface IAddDesignationCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAddDesignationCommand))]
public class AddDesignationCommand : CaseScopedCommand, IAddDesignationCommand
{
    public AddDesignationCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Add Selection";
        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride(ICaseContext caseContext)
    {
        // A focused view model that is not a transcript viewer gives null, and the null-coalescing
        // turns that into false.
        return ((CommandContext.NavigationService.HotkeyFocusedViewModel as ITranscriptViewerViewModel)?.HasSelectedLines ?? false);
    }

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        var vm = CommandContext.NavigationService.HotkeyFocusedViewModel as ITranscriptViewerViewModel;
        
        // Execution checks focus and selection again instead of relying on the earlier enable
        // check. It returns Cancelled when either check no longer holds.
        if (vm == null || !vm.HasSelectedLines)
        {
            return CommandResult.Cancelled;
        }

        await vm.AddSelection(true);
        return CommandResult.Completed;
    }
}
