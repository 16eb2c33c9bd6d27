/*
 * Swaps the order of the panes in a split presentation canvas and records this as an undoable
 * step. CanExecuteOverride enables it only while the container is split. ExecuteOverride runs
 * synchronously and returns its result, a cancellation or any exception as a finished task instead
 * of throwing.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface ILayoutSplitSwapCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance,
    typeof(ILayoutSplitSwapCommand))]
public class LayoutSplitSwapCommand : PresentationViewModelCommandBase, ILayoutSplitSwapCommand
{
    public LayoutSplitSwapCommand(
        ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Swap Split Panes";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        // Swapping only means something while the container is split.
        return viewModel?.Content.MediaContainer?.Panes.IsSplit == true;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
        ICaseContext caseContext, IExecutionStatus status)
    {
        try
        {
            // A null view model makes this null and the command cancels; a null Content would
            // throw and end in the faulted task below.
            var mediaContainer = viewModel?.Content.MediaContainer;

            if (mediaContainer == null)
                return Task.FromResult(CommandResult.Cancelled);

            // Unlocked so the pane contents may move.
            viewModel!.IsPaneContentLocked = false;

            // Applied once here; undo and redo each apply the same reversal again, because
            // reversing two panes twice restores the original order.
            mediaContainer.ReverseSplitPanes();

            // The lambdas capture this container, so undo and redo act on it even if the view
            // model later shows another.
            viewModel.UndoService.AddAction(
                () => mediaContainer.ReverseSplitPanes(),
                () => mediaContainer.ReverseSplitPanes(),
                this
            );

            return Task.FromResult(CommandResult.Completed);
        }
        catch (OperationCanceledException exception) when (exception.CancellationToken == status.CancellationToken)
        {
            // Only cancellation on this command's own token becomes a cancelled task; any other
            // cancellation is faulted below.
            return Task.FromCanceled<CommandResult>(exception.CancellationToken);
        }
        catch (Exception exception)
        {
            return Task.FromException<CommandResult>(exception);
        }
    }
}
