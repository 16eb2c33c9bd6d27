    /*
     * Resets zoom on the active presentation canvas. Media in the active pane is given
     * FitLayout.ShowAll. Otherwise, on a script canvas, the first audiovisual drawing in the video
     * container is reset, but only when its FitLayout is not already at full bounds. Each change
     * that is applied is recorded for undo with this command as the action.
     */
    using System.Threading.Tasks;
    using OblaRo.Drawing;
    using OblaRo.Drawing.Animation;
    using OblaRo.Extensions;
    using OblaRo.Services;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IZoomFullCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IZoomFullCommand))]
public class ZoomFullCommand : PresentationViewModelCommandBase, IZoomFullCommand
{
    public ZoomFullCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Reset Zoom";
        Priority = 1;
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
        // Returns Cancelled when no media is loaded; when neither branch below applies, it still
        // returns Completed with no change.
        if (viewModel == null || !viewModel.IsMediaLoaded)
            return Task.FromResult(CommandResult.Cancelled);

        if (viewModel.ActiveCanvas?.ActivePane?.ActiveMedia is { } media)
        {
            var change = FitLayout.ShowAll(media);
            viewModel.AddUndoAction(change, this);
        }
        else if (viewModel.ActiveCanvas is IScriptCanvas scriptViewModel)
        {
            if (scriptViewModel.VideoElementContainer.FindFirstDescendant<AudiovisualDrawing>() is { } av)
            {
                // A drawing already at full bounds, or one whose layout is not a FitLayout, is
                // left alone and gets no undo entry.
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
