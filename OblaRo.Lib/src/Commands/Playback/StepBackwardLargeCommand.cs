/*
 * Jumps the loaded media backward by the large step duration from the audiovisual settings,
 * seeking relative to the current position. The command is disabled when no media is loaded, and
 * while a designation editor is playing its preview.
 */
using Autofac;
using OblaRo.Drawing.Animation;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Collections;
using OblaRo.ViewModels.Designations;
using ICommandContext = OblaRo.Services.ICommandContext;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Commands.Playback;

public interface IStepBackwardLargeCommand : ICommand<ICanvasViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IStepBackwardLargeCommand))]
public class StepBackwardLargeCommand : MediaPlaybackCommandBase, IStepBackwardLargeCommand
{
    public StepBackwardLargeCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Step Backward a Few Seconds";
        DisplayNameMultiLine = $"Step Backward{Str.Nl}a Few Seconds";
    }

    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        // Guard throws for a null view model instead of the check returning false.
        Guard.IsNotNull(viewModel, nameof(viewModel));

        if (!viewModel.IsMediaLoaded)
        {
            return false;
        }

        // Only a designation editor can block the step; any other canvas view model with media
        // loaded is enabled.
        if (viewModel is IDesignationEditorViewModel editor && editor.IsPlayingPreview)
        {
            return false;
        }

        return true;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
    {
        Guard.IsNotNull(viewModel, nameof(viewModel));

        var timeline = viewModel.Content.Timeline;
        var duration = CommandContext.AppSettings.Audiovisuals.StepLarge;

        // The configured duration is negated so that the relative seek moves backward. Nothing in
        // this method clamps a target that falls before the start.
        await timeline.Seek(-duration, TimelineSeekOrigin.Current);
        return CommandResult.Completed;
    }
}
