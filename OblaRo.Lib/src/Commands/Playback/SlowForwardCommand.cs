/*
 * Moves playback to the next rate in the configured slow-forward list, and pauses when the current
 * speed is the last rate. The command is enabled only when media is loaded and the position lies
 * before the end of the timeline.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Threading;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Playback;

public interface ISlowForwardCommand : ICommand<ICanvasViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISlowForwardCommand))]
public class SlowForwardCommand : MediaPlaybackCommandBase, ISlowForwardCommand
{
    public SlowForwardCommand(ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Slow Forward";
    }

    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        Guard.IsNotNull(viewModel, nameof(viewModel));

        if (!viewModel.IsMediaLoaded)
        {
            return false;
        }

        var timeline = viewModel.Content.Timeline;
        return timeline.Position < timeline.TotalRange.End;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
    {
        Guard.IsNotNull(viewModel, nameof(viewModel));

        var timeline = viewModel.Content.Timeline;
        var curSpeed = timeline.Speed;
        var rates = CommandContext.AppSettings.Audiovisuals.SlowForwardRates;
        // IndexOf returns -1 when the current speed is not in the list, so the first rate is
        // chosen. For example, with rates 0.25, 0.5 and 1, a speed of 0.5 moves to 1, and a speed
        // of 1 pauses. An empty list gives -1, which equals Count - 1, so it also pauses.
        var index = rates.IndexOf(curSpeed);

        if (index == (rates.Count - 1))
        {
            await timeline.Pause();
        }
        else
        {
            var newSpeed = rates[index + 1];

            await timeline.ContinuouslySeek(newSpeed);
        }

        return CommandResult.Completed;
    }
}
