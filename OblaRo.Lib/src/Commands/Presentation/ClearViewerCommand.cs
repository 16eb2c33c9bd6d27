/*
 * Command that clears a viewer by replacing its presentation content with a blank canvas and
 * registering the resulting change as an undo action, so the clear can be reversed.
 */
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IClearViewerCommand : ICommand<IPresentationViewModel> { }

/// <summary>
/// Clears the viewer: its content is replaced by a blank canvas, which can be undone.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IClearViewerCommand))]
public class ClearViewerCommand : PresentationViewModelCommandBase, IClearViewerCommand
{
    public ClearViewerCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Clear Viewer";
        Category = CommandCategory.Presentation;
    }

    /// <summary>
    /// Enabled only when the view model is a viewer and the base class also allows it.
    /// </summary>
    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
        => viewModel is IViewerViewModel && base.CanExecuteOverride(viewModel, caseContext);

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext,
        IExecutionStatus status)
    {
        // The viewer check is repeated here, so any other view model ends as Cancelled and is left
        // unchanged.
        if (viewModel is not IViewerViewModel)
            return CommandResult.Cancelled;

        var change = await viewModel.Content.ShowBlankCanvas();
        // The change is registered only after the blank canvas has been shown, with this command
        // passed along.
        viewModel.AddUndoAction(change, this);

        return CommandResult.Completed;
    }
}
