/*
 * Prompts for a time through a key-hook text capture and seeks the presentation's media to that
 * time. ExecuteOverride starts the capture with a callback and then awaits a TaskCompletionSource.
 * SeekToPosition settles that source after parsing the typed query and seeking, so the command
 * stays running until input ends. The command is disabled while any capture is in progress.
 */
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Commands.Playback;

public interface ISeekToPositionCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISeekToPositionCommand))]
public class SeekToPositionCommand : PresentationCommandBase, ISeekToPositionCommand
{
    private readonly IKeyHookService _keyHookService;

    public SeekToPositionCommand(IKeyHookService keyHookService, ICommandContext commandContext) :
        base(commandContext)
    {
        DisplayName = "Jump To Time";
        Category = CommandCategory.Playback;
        IsSynchronous = true;
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;

        _keyHookService = keyHookService;
    }

    protected override bool CanExecuteOverride(ICaseContext caseContext)
    {
        return !_keyHookService.IsCapturing;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        IPresentationViewModel? viewModel;

        if (!TryGetPresentationViewModel(out viewModel))
        {
            return CommandResult.Cancelled;
        }

        // The source links the callback-driven capture to this awaitable method. If the source is
        // cancelled or faulted, the await below throws instead of returning Completed.
        var tcs = new TaskCompletionSource();
        // Capture feedback is hidden in presentation whenever the view model is not a presentation
        // display view model.
        var options = new KeyHookCaptureOptions()
        {
            Caption = "Jump to Video Time",
            Placeholder = "Seconds or HH:MM:SS",
            HideFeedbackInPresentation = viewModel is not IPresentationDisplayViewModel
        };

        // The callback starts SeekToPosition without awaiting it, and HandleFaulted logs the task
        // if it faults. The outcome reaches this method through tcs.
        KeyHookCaptureComplete onComplete = (query) =>
        {
            SeekToPosition(query, viewModel, tcs, caseContext, status)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        };

        _keyHookService.BeginCapture(onComplete, options);
        await tcs.Task;
        return CommandResult.Completed;
    }

    private async Task SeekToPosition(string? query, IPresentationViewModel viewModel,
        TaskCompletionSource tcs, ICaseContext caseContext, IExecutionStatus status)
    {
        try
        {
            // Null, empty or whitespace input cancels the pending command.
            if (string.IsNullOrWhiteSpace(query))
            {
                tcs.TrySetCanceled();
                return;
            }

            using (await caseContext.Repository.OpenRead())
            {
                var time = new TimeSpan(0);
                var success = false;

                // A plain number is read as seconds, so "90.5" gives 1 minute 30.5 seconds.
                // Parsing uses float.TryParse with the current culture.
                if (float.TryParse(query, out float seconds))
                {
                    time = TimeSpan.FromSeconds(seconds);
                    success = true;
                }

                var components = query.Split(':');
                var count = components.Length;

                // Two or three colon-separated parts are read from the right as seconds, minutes
                // and hours: "1:30" gives 90 seconds, and "1:02:03" gives 1 hour 2 minutes 3
                // seconds. Only the seconds part must parse for the time to be accepted; an
                // unparsable minutes or hours part adds nothing, so "x:30" gives 30 seconds.
                if (components.Length > 1 && components.Length <= 3)
                {
                    var secondsParsed = float.TryParse(components[count - 1], out float s);
                    var minutesParsed = float.TryParse(components[count - 2], out float m);

                    if (secondsParsed)
                    {
                        time = TimeSpan.FromSeconds(s);

                        if (minutesParsed)
                        {
                            time += TimeSpan.FromMinutes(m);
                        }

                        if (count - 3 == 0 && float.TryParse(components[0], out float h))
                        {
                            time += TimeSpan.FromHours(h);
                        }

                        success = true;
                    }
                }

                if (success)
                {
                    // The media is looked for first in the active pane and then on a script
                    // canvas. When neither holds an audiovisual drawing, no seek happens and no
                    // message is shown, yet the command still completes.
                    var currentMedia = viewModel.Content.ActivePane?.FindFirstDescendant<AudiovisualDrawing>()?.Media ??
                        (viewModel.Content.ActiveCanvas as IScriptCanvas)?.FindFirstDescendant<AudiovisualDrawing>()?.Media;

                    if (currentMedia != null)
                    {
                        await currentMedia.Seek(time, TimelineSeekOrigin.Begin);

                        // When the target lies past TotalRange.End, the message shows the media's
                        // end time instead of the typed query.
                        if (currentMedia.TotalRange.End < time)
                        {
                            CommandContext.Messenger.Notify($"Seeked to {currentMedia.TotalRange.End.ToDurationString()} ({query} is beyond end of media)");
                        }
                        else
                        {
                            CommandContext.Messenger.Notify($"Seeked to {query}");
                        }
                    }
                }
                else
                {
                    CommandContext.Messenger.Notify($"Cannot determine a timecode \"{query}\"");
                }

                tcs.TrySetResult();
            }
        }
        catch (OperationCanceledException)
        {
            tcs.TrySetCanceled();
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }
    }
}
