/*
 * Moves the active canvas's children timeline to the end of its cue range. CanExecute checks the
 * content timeline, while ExecuteOverride seeks the active canvas's children timeline, so the two
 * may look at different timelines. Unlike going to the beginning, no pause is issued before the
 * seek.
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
    public interface ISeekToEndCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISeekToEndCommand))]
    public class SeekToEndCommand : MediaPlaybackCommandBase, ISeekToEndCommand
    {
        public SeekToEndCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Go to End";
        }

        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            // A missing view model or unloaded media disables the command.
            if (viewModel == null || !viewModel.IsMediaLoaded)
                return false;

            ITimeline timeline = viewModel.Content.Timeline;
            // Enabled while playing or when not yet at the end of the cue range.
            return timeline.IsPlaying || timeline.Position < timeline.CueRange.End;
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            // The CanExecute guard is checked again here; failing it returns Cancelled rather than
            // throwing.
            if (viewModel == null || !viewModel.IsMediaLoaded)
                return CommandResult.Cancelled;

            // This is null when there is no active canvas, because the null-conditional stops
            // before Children is read.
            ITimeline timeline = viewModel.ActiveCanvas?.Children.Timeline;

            if (timeline == null)
                return CommandResult.Cancelled;

            // Zero offset from the cue end puts the position exactly at the end of the cue range.
            await timeline.Seek(System.TimeSpan.Zero, TimelineSeekOrigin.CueEnd);
            return CommandResult.Completed;
        }
    }
}
