/*
 * Jumps the loaded media forward by the medium step duration from the audiovisual settings,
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

public interface IStepForwardMediumCommand : ICommand<ICanvasViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IStepForwardMediumCommand))]
public class StepForwardMediumCommand : MediaPlaybackCommandBase, IStepForwardMediumCommand
{
    public StepForwardMediumCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Step Forward a Few Frames";
        DisplayNameMultiLine = $"Step Forward{Str.Nl}a Few Frames";
    }

    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        Guard.IsNotNull(viewModel, nameof(viewModel));

        if (!viewModel.IsMediaLoaded)
        {
            return false;
        }

        // A designation editor playing its preview disables the step. Other canvas view models
        // need only loaded media.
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
        var duration = CommandContext.AppSettings.Audiovisuals.StepMedium;

        // StepMedium is applied unchanged, so the seek from the current position moves forward.
        // The method does no bounds check against the end of the timeline.
        await timeline.Seek(duration, TimelineSeekOrigin.Current);
        return CommandResult.Completed;
    }
}
