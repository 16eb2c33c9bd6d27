/*
 * Base for frame-step commands. ExecuteOverride resolves a timeline through GetTimeline and seeks
 * by the signed span from the subclass's GetStep, measured from the current position. GetTimeline
 * binds the command to the last-focused canvas view model and may swap the caller's parameter for
 * it through ref, so later checks see the view model that is actually stepped.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Commands.Playback
{
    public abstract class FrameStepCommandBase : Command<ICanvasViewModel>
    {
        public FrameStepCommandBase(ICommandContext commandContext)
            : base(commandContext)
        {
            Category = CommandCategory.Playback;
            Priority = 1;
            InvalidatesWhen.PlaybackStateChanged = true;
        }

        protected abstract TimeSpan GetStep();

        /// <summary>
        /// No IsMediaLoaded check is made here when the parameter is already the focused view
        /// model. GetTimeline does that check only for substituted editors and viewers.
        /// </summary>
        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel param,
            IExecutionStatus status)
        {
            ITimeline timeline = GetTimeline(ref param);

            if (timeline == null)
                return CommandResult.Cancelled;

            TimeSpan step = GetStep();

            // Origin Current makes the step an offset, so its sign sets the direction.
            await timeline.Seek(step, TimelineSeekOrigin.Current);

            return CommandResult.Completed;
        }

        /// <summary>
        /// With no last-focused canvas view model there is no timeline, even if a parameter was
        /// given.
        /// </summary>
        protected virtual ITimeline GetTimeline(ref ICanvasViewModel viewModel)
        {
            if (!CommandContext.NavigationService.TryGetLastFocused<ICanvasViewModel>(out var focusedViewModel))
                return null;

            if (viewModel == focusedViewModel)
                return viewModel.Content.Timeline;

            // A focused designation editor replaces any other parameter, but only when its media
            // is loaded.
            if (focusedViewModel is IDesignationEditorViewModel)
            {
                if (!focusedViewModel.IsMediaLoaded)
                    return null;

                viewModel = focusedViewModel;
                return focusedViewModel.Content.Timeline;
            }

            if (focusedViewModel is IViewerViewModel viewer)
            {
                // A focused viewer is used only when it holds audiovisual or deposition content
                // and its media is loaded. Any other focused type yields null.
                if (!viewer.HasAudiovisualOrDepositionContent || !focusedViewModel.IsMediaLoaded)
                    return null;

                viewModel = viewer;
                return focusedViewModel.Content.Timeline;
            }

            return null;
        }
    }
}
