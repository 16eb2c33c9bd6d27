/*
 * Returns playback to the start of the cue range. It is enabled while playing, or while paused
 * past the cue start.
 */
using System.Threading.Tasks;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Commands.Playback
{
    public interface ISeekToBeginCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISeekToBeginCommand))]
    public class SeekToBeginCommand : MediaPlaybackCommandBase, ISeekToBeginCommand
    {
        public SeekToBeginCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Go to Beginning";
        }

        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            if (viewModel == null || !viewModel.IsMediaLoaded)
                return false;

            ITimeline timeline = viewModel.Content.Timeline;

            // While playing, the command stays enabled even at the cue start.
            if (timeline.IsPlaying)
                return true;

            return timeline.Position > timeline.CueRange.Begin;
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            if (viewModel == null || !viewModel.IsMediaLoaded)
                return CommandResult.Cancelled;

            // Execution takes the timeline from the active canvas's children, while
            // CanExecuteOverride reads Content.Timeline. A canvas that is not active cancels the
            // command.
            ITimeline timeline = viewModel.ActiveCanvas?.Children.Timeline;

            if (timeline == null)
                return CommandResult.Cancelled;

            // A timeline that is seeking backward is paused first. Forward playback is not paused
            // and carries on from the cue start after the seek.
            if (timeline.IsSeekingBackward)
                await timeline.Pause();

            // A zero offset from the CueBegin origin lands exactly on the cue range start.
            await timeline.Seek(System.TimeSpan.Zero, TimelineSeekOrigin.CueBegin);
            return CommandResult.Completed;
        }
    }
}
