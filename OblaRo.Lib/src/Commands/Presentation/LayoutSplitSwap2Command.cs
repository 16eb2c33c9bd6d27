/*
 * Exposes the split-pane swap under a second registration and display name: both CanExecute and
 * Execute forward the view model unchanged to the LayoutSplitSwap command, so availability and
 * effect match it.
 */
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface ILayoutSplitSwap2Command : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance,
    typeof(ILayoutSplitSwap2Command))]
public class LayoutSplitSwap2Command : PresentationViewModelCommandBase, ILayoutSplitSwap2Command
{
    public LayoutSplitSwap2Command(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Swap Split Panes (Alternate)";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel parameter, ICaseContext caseContext)
    {
        return CommandContext.CommandManager.Commands.Presentation.LayoutSplitSwap.CanExecute(parameter);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        // The forwarded task is returned as it is, so its result reaches this command's caller
        // unchanged.
        return CommandContext.CommandManager.Commands.Presentation.LayoutSplitSwap.Execute(viewModel);
    }
}
