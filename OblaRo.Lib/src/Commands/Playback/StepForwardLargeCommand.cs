/*
 * Jumps the loaded media forward by the large step duration from the audiovisual settings, seeking
 * relative to the current position. The command is disabled when no media is loaded, and while a
 * designation editor is playing its preview.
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

public interface IStepForwardLargeCommand : ICommand<ICanvasViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IStepForwardLargeCommand))]
public class StepForwardLargeCommand : MediaPlaybackCommandBase, IStepForwardLargeCommand
{
    public StepForwardLargeCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Step Forward a Few Seconds";
        DisplayNameMultiLine = $"Step Forward{Str.Nl}a Few Seconds";
    }

    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        Guard.IsNotNull(viewModel, nameof(viewModel));

        if (!viewModel.IsMediaLoaded)
        {
            return false;
        }

        // Only a designation editor's preview playback blocks this command. Unlike slow forward,
        // the enable check does not compare the position with the end of the timeline.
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

        // A positive duration with TimelineSeekOrigin.Current moves forward from the current
        // position. Nothing here clamps a target that falls past the end of the media.
        await timeline.Seek(duration, TimelineSeekOrigin.Current);
        return CommandResult.Completed;
    }
}
