    /*
     * Fits the active pane's media to full height with FitLayout.ShowFullHeight and records the
     * change for undo with this command as the action. When no pane media is active but the canvas
     * is a script canvas, the first audiovisual drawing in its video container is reset with
     * FitLayout.ShowAll, as in Reset Zoom, only if its FitLayout is not at full bounds.
     */
    using System.Threading.Tasks;
    using OblaRo.Drawing;
    using OblaRo.Drawing.Animation;
    using OblaRo.Extensions;
    using OblaRo.Services;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IZoomFullHeightCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IZoomFullHeightCommand))]
public class ZoomFullHeightCommand : PresentationViewModelCommandBase, IZoomFullHeightCommand
{
    public ZoomFullHeightCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Full Height";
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
        // Returns Cancelled when no media is loaded; when neither branch below applies, it returns
        // Completed without any change.
        if (viewModel == null || !viewModel.IsMediaLoaded)
            return Task.FromResult(CommandResult.Cancelled);

        if (viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia is { } media)
        {
            var change = FitLayout.ShowFullHeight(media);
            viewModel.AddUndoAction(change, this);
        }
        else if (viewModel?.ActiveCanvas is IScriptCanvas scriptViewModel)
        {
            if (scriptViewModel.VideoElementContainer.FindFirstDescendant<AudiovisualDrawing>() is { } av)
            {
                // A layout that is not a FitLayout, or one already at full bounds, is left
                // unchanged.
                if (av.Layout is FitLayout { FitRange.IsFullBounds: false })
                {
                    var change = FitLayout.ShowAll(av);
                    viewModel.AddUndoAction(change, this);
                }
            }
        }

        return Task.FromResult(CommandResult.Completed);
    }
}
