/*
 * Steps the reverse speed through the configured fast-reverse rate list, one entry per call, and
 * pauses after the last rate. Rates are stored as positive magnitudes and negated when passed to
 * ContinuouslySeek. It is enabled only while media is loaded and the position is after the start
 * of the total range.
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
    public interface IFastReverseCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFastReverseCommand))]
    public class FastReverseCommand : MediaPlaybackCommandBase, IFastReverseCommand
    {
        public FastReverseCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Fast Reverse";
        }

        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            Guard.IsNotNull(viewModel);

            if (!viewModel.IsMediaLoaded)
                return false;

            ITimeline timeline = viewModel.Content.Timeline;
            return timeline.Position > timeline.TotalRange.Begin;
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            Guard.IsNotNull(viewModel);
            ITimeline timeline = viewModel.Content.Timeline;

            float currentRate = timeline.Speed;

            // A reverse speed is turned into its magnitude for the lookup. Any forward speed or
            // zero becomes 0, so reversing starts from the list entry after 0 when 0 is listed.
            if (currentRate < 0)
                currentRate = -currentRate;
            else
                currentRate = 0;

            IReadOnlyArray<float> rates = CommandContext.AppSettings.Audiovisuals.FastReverseRates;

            int index = rates.IndexOf(currentRate);

            if (index == rates.Count - 1)
            {
                await timeline.Pause();
                return CommandResult.Completed;
            }

            // Example with rates {0, 2, 4}: forward playback maps to 0 at index 0 and seeks at -2,
            // a speed of -2 seeks at -4, and a speed of -4 pauses.
            float nextTimelineRate = rates[index + 1];
            await timeline.ContinuouslySeek(-nextTimelineRate);

            return CommandResult.Completed;
        }
    }
}
