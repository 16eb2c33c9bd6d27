/*
 * Moves the loaded media back by a configured cue step, switching to earlier scenes of a script
 * canvas when the step would go past the start of the cue range. The video timeline is paused
 * first, then any scene changes are made, then a single absolute seek is done. Playback resumes
 * only if it was playing before and the setting allows it. Designation scenes take their step size
 * and resume flag from the designation settings.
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
    public interface ICueStepBackwardCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICueStepBackwardCommand))]
    public class CueStepBackwardCommand : MediaPlaybackCommandBase, ICueStepBackwardCommand
    {
        public CueStepBackwardCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Cue Step Backward";
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
        {
            if (viewModel == null || !viewModel.IsMediaLoaded)
                return CommandResult.Cancelled;

            // Both casts allow null, so a canvas that is not a script canvas, or a scene that is
            // not a media scene, leaves scene and script null and the command becomes a plain seek
            // within the cue range.
            var scene = (viewModel.ActiveCanvas as ScriptCanvas)?.CurrentScene as MediaAnimation;
            var script = scene?.Canvas;
            bool isScene = scene != null && script != null;
            bool isDesignation = scene is DesignationAnimation;

            ITimeline videoTimeline = viewModel.Content.Timeline;
            TimeSpan videoPosition = videoTimeline.Position;
            bool videoWasPlaying = videoTimeline.IsPlaying;

            TimeSpan step = CommandContext.AppSettings.Audiovisuals.CueStep;
            // IsPlaying is read before the pause below, so resume reflects the state the user
            // started from.
            bool resume = videoWasPlaying && CommandContext.AppSettings.Audiovisuals.ResumePlaybackAfterCueStep;

            if (isDesignation)
            {
                step = CommandContext.AppSettings.Designations.CueStep;
                resume = videoWasPlaying && CommandContext.AppSettings.Designations.ResumePlaybackAfterCueStep;
            }

            TimeSpan newVideoPosition = videoTimeline.Position - step;

            // If the scene loop returns Cancelled, the seek and resume are skipped and playback
            // stays paused.
            await videoTimeline.Pause();

            if (isScene)
            {
                if (newVideoPosition < videoTimeline.CueRange.Begin)
                {
                    TimeSpan newScriptPosition = script.ScriptTimeline.Position - step;
                    // backAvailable is false at the first scene. After a switch, the lifted
                    // comparison against a null CurrentScene is also false, which ends the loop.
                    bool backAvailable = scene.Index > 0;
                    bool isFirstSceneChange = true;

                    while (backAvailable && newScriptPosition < script.CurrentSceneRange.Begin)
                    {
                        var change = await script.ShowPreviousScene(true);
                        // A first switch that reports no changes is tolerated. Only a later switch
                        // with no changes cancels.
                        if (!change.HasChanges && !isFirstSceneChange)
                            return CommandResult.Cancelled;

                        isFirstSceneChange = false;
                        backAvailable = script.CurrentScene?.Index > 0;
                    }

                    // Keep the previous video position, but adjust it by how much of the scene that should still be played
                    var offsetIntoScene = newScriptPosition - script.CurrentSceneRange.Begin;
                    // Example: a step of 5s with the script at 12s, in a scene starting at 10s,
                    // gives 7s. After switching to a scene spanning 0s to 10s, the offset is 7s
                    // and the video goes to cue begin plus 7s. If there is no earlier scene, the
                    // offset is negative.
                    newVideoPosition = videoTimeline.CueRange.Begin + offsetIntoScene;
                }
            }

            TimeSpan steppedBackwardPosition = newVideoPosition.Constrain(videoTimeline.CueRange);

            await videoTimeline.Seek(steppedBackwardPosition, TimelineSeekOrigin.Begin);

            if (resume)
                await videoTimeline.Play();

            return CommandResult.Completed;
        }
    }
}
