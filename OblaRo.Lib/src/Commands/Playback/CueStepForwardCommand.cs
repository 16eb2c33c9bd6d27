/*
 * Mirrors the backward cue step: it moves the loaded media forward by a configured cue step and
 * advances through later scenes of a script canvas when the target passes the end of the cue
 * range. The timeline is paused, scenes are changed as needed, and one absolute seek is made.
 * Playback resumes only if it was playing before and the setting allows it. Designation scenes use
 * the designation step and resume settings.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Commands.Playback
{
    public interface ICueStepForwardCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICueStepForwardCommand))]
    public class CueStepForwardCommand : MediaPlaybackCommandBase, ICueStepForwardCommand
    {
        public CueStepForwardCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Cue Step Forward";
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
        {
            if (viewModel == null || !viewModel.IsMediaLoaded)
                return CommandResult.Cancelled;

            // Unlike the backward command, the scene is kept as IMediaAnimation without a cast. A
            // non-script canvas still yields a null scene and a plain seek.
            IMediaAnimation scene = (viewModel.ActiveCanvas as ScriptCanvas)?.CurrentScene;
            ScriptCanvas script = scene?.Canvas;
            bool isScene = scene != null && script != null;
            bool isDesignation = scene is DesignationAnimation;

            ITimeline videoTimeline = viewModel.Content.Timeline;
            bool videoWasPlaying = videoTimeline.IsPlaying;
            TimeSpan step = CommandContext.AppSettings.Audiovisuals.CueStep;
            bool resume = videoWasPlaying && CommandContext.AppSettings.Audiovisuals.ResumePlaybackAfterCueStep;

            if (isDesignation)
            {
                step = CommandContext.AppSettings.Designations.CueStep;
                resume = videoWasPlaying && CommandContext.AppSettings.Designations.ResumePlaybackAfterCueStep;
            }

            TimeSpan newVideoPosition = videoTimeline.Position + step;

            await videoTimeline.Pause();

            if (isScene)
            {
                // The comparison is strict, so a target exactly at the cue end stays in the
                // current scene.
                if (videoTimeline.CueRange.End < newVideoPosition)
                {
                    TimeSpan newScriptPosition = script.ScriptTimeline.Position + step;
                    // The last scene index is ChildCount - 1. From there, no forward switch is
                    // attempted.
                    bool forwardAvailable = scene.Index < script.Script.ChildCount - 1;
                    bool isFirstSceneChange = true;

                    // A scene's end is treated as exclusive: a target equal to End already moves
                    // to the next scene.
                    while (forwardAvailable && script.CurrentSceneRange.End <= newScriptPosition)
                    {
                        var change = await script.ShowNextScene(true);
                        // Only a later switch that reports no changes cancels. That return skips
                        // the seek and resume, so playback stays paused.
                        if (!change.HasChanges && !isFirstSceneChange)
                            return CommandResult.Cancelled;

                        isFirstSceneChange = false;
                        forwardAvailable = script.CurrentScene?.Index < script.Script.ChildCount - 1;
                    }

                    // Keep the previous video position, but adjust it by how much of the scene that should still be played
                    var offsetIntoScene = newScriptPosition - script.CurrentSceneRange.Begin;
                    // Example: a scene spanning 0s to 10s with the script at 8s and a step of 5s
                    // gives 13s. One switch to a scene spanning 10s to 20s ends the loop, the
                    // offset is 3s, and the video goes to cue begin plus 3s.
                    newVideoPosition = videoTimeline.CueRange.Begin + offsetIntoScene;
                }
            }

            TimeSpan steppedForwardPosition = newVideoPosition.Constrain(videoTimeline.CueRange);

            await videoTimeline.Seek(steppedForwardPosition, TimelineSeekOrigin.Begin);

            if (resume)
                await videoTimeline.Play();

            return CommandResult.Completed;
        }
    }
}
