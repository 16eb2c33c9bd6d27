/*
 * Raises the playback speed through the configured fast-forward rate list, one entry per call, and
 * pauses once the last rate is reached. It can run only while media is loaded and the position is
 * before the end of the total range.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Commands.Playback
{
    public interface IFastForwardCommand : ICommand<ICanvasViewModel> { }

    /// <summary>
    /// A command that provides the services for forward seeking media playback.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFastForwardCommand))]
    public class FastForwardCommand : MediaPlaybackCommandBase, IFastForwardCommand
    {
        /// <summary>Creates a new instance of the <see cref="FastForwardCommand" /> class.</summary>
        /// <param name="commandContext">
        /// The underlying <see cref="ICommandContext" /> object that defines the services and settings for a
        /// <see cref="Command" />.
        /// </param>
        public FastForwardCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Fast Forward";
        }

        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            Guard.IsNotNull(viewModel);

            if (!viewModel.IsMediaLoaded)
                return false;

            ITimeline timeline = viewModel.Content.Timeline;
            // At the end of the total range the command is disabled, even if playback is at a fast
            // rate.
            return timeline.Position < timeline.TotalRange.End;
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            Guard.IsNotNull(viewModel);
            ITimeline timeline = viewModel.Content.Timeline;

            float currentRate = timeline.Speed;
            IReadOnlyArray<float> rates = CommandContext.AppSettings.Audiovisuals.FastForwardRates;

            // The current speed must match a list entry. If IndexOf returns -1 for an unlisted
            // speed, index + 1 selects the first rate.
            int index = rates.IndexOf(currentRate);

            // Example with rates {1, 2, 4, 8}: a speed of 2 is at index 1 and continues at 4,
            // while a speed of 8 is the last entry and pauses instead of wrapping.
            if (index == rates.Count - 1)
            {
                await timeline.Pause();
                return CommandResult.Completed;
            }

            float nextTimelineRate = rates[index + 1];
            await timeline.ContinuouslySeek(nextTimelineRate);

            return CommandResult.Completed;
        }
    }
}
