    /*
     * Fits the active pane's media to full width anchored at the bottom with
     * FitLayout.ShowFullWidthAtBottom and records the change for undo with this command as the
     * action. There is no script-canvas branch, so without active pane media nothing changes.
     */
    using System.Threading.Tasks;
    using OblaRo.Drawing;
    using OblaRo.Properties;
    using OblaRo.Services;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IZoomFullWidthAtBottomCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IZoomFullWidthAtBottomCommand))]
public class ZoomFullWidthAtBottomCommand : PresentationViewModelCommandBase, IZoomFullWidthAtBottomCommand
{
    public ZoomFullWidthAtBottomCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Full Width at Bottom of Page";
        // A multi-line caption variant: the same words, split by Str.Nl after Full Width.
        DisplayNameMultiLine = $"Full Width{Str.Nl}at Bottom of Page";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        if (viewModel == null)
            return false;

        return viewModel.IsMediaLoaded;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext,
        IExecutionStatus status)
    {
        // Returns Cancelled when no media is loaded; without active pane media it still returns
        // Completed and records nothing.
        if (viewModel == null || !viewModel.IsMediaLoaded)
            return Task.FromResult(CommandResult.Cancelled);

        if (viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia is { } media)
        {
            var change = FitLayout.ShowFullWidthAtBottom(media);
            viewModel.AddUndoAction(change, this);
        }


        return Task.FromResult(CommandResult.Completed);
    }
}
