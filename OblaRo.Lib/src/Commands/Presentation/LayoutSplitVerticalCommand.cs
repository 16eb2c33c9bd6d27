/*
 * Toggles the vertical split of the presented content, makes the last pane active and records the
 * change for undo. All of this runs synchronously, and the outcome is wrapped in a completed,
 * canceled or faulted task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface ILayoutSplitVerticalCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILayoutSplitVerticalCommand))]
public class LayoutSplitVerticalCommand : PresentationViewModelCommandBase, ILayoutSplitVerticalCommand
{
    #region Constructors

    public LayoutSplitVerticalCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Split Vertical";
    }

    #endregion

    #region Protected methods

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel,
        ICaseContext caseContext, IExecutionStatus status)
    {
        try
        {
            var container = viewModel?.Content.MediaContainer;

            if (container == null)
                return Task.FromResult(CommandResult.Cancelled);

            // The view model is non-null here because a non-null container can only come from a
            // non-null view model.
            viewModel!.IsPaneContentLocked = false;

            var canvasChange = container.ToggleSplitScreen(SplitScreenMode.SplitVertical);

            // The result is not checked; an empty pane list makes Last throw, which the general
            // catch turns into a faulted task.
            container.TrySetActivePane((MediaPane)container.Panes.Last());

            viewModel.AddUndoAction(canvasChange, this);

            return Task.FromResult(CommandResult.Completed);
        }
        catch (OperationCanceledException exception) when (exception.CancellationToken == status.CancellationToken)
        {
            return Task.FromCanceled<CommandResult>(exception.CancellationToken);
        }
        catch (Exception exception)
        {
            return Task.FromException<CommandResult>(exception);
        }
    }

    #endregion
}
