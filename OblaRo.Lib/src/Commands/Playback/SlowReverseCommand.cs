/*
 * Moves reverse playback to the next rate in the configured slow-reverse list, and pauses after
 * the last rate. Rates are stored as positive magnitudes and applied negated. The command is
 * enabled only when media is loaded and the position lies after the start of the timeline.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Data;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Playback;

public interface ISlowReverseCommand : ICommand<ICanvasViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISlowReverseCommand))]
public class SlowReverseCommand : MediaPlaybackCommandBase, ISlowReverseCommand
{
    public SlowReverseCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Slow Reverse";
    }

    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        Guard.IsNotNull(viewModel, nameof(viewModel));

        if (!viewModel.IsMediaLoaded)
        {
            return false;
        }

        var timeline = viewModel.Content.Timeline;
        return timeline.Position > timeline.TotalRange.Begin;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
    {
        Guard.IsNotNull(viewModel, nameof(viewModel));

        var timeline = viewModel.Content.Timeline;
        var curSpeed = timeline.Speed;

        // A reverse speed is turned into its magnitude, and any forward or zero speed counts as 0.
        // For example, with rates 0, 0.25 and 0.5: forward play moves to -0.25, -0.25 moves to
        // -0.5, and -0.5 pauses. A magnitude missing from the list gives index -1, which selects
        // the first rate.
        if (curSpeed < 0)
        {
            curSpeed = -curSpeed;
        }
        else
        {
            curSpeed = 0;
        }

        var rates = CommandContext.AppSettings.Audiovisuals.SlowReverseRates;
        var index = rates.IndexOf(curSpeed);

        if (index == (rates.Count - 1))
        {
            await timeline.Pause();
        }
        else
        {
            var newSpeed = rates[index + 1];

            await timeline.ContinuouslySeek(-newSpeed);
        }

        return CommandResult.Completed;
    }
}
