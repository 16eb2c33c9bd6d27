/*
 * Base for playback commands. It fills in a missing parameter with the last-focused view model
 * whose timeline playback state is initialized.
 */
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback
{
    public abstract class MediaPlaybackCommandBase : Command<ICanvasViewModel>
    {
        protected MediaPlaybackCommandBase(ICommandContext commandContext)
            : base(commandContext)
        {
            Category = CommandCategory.Playback;
            InvalidatesWhen.PlaybackStateChanged = true;
        }

        protected override bool TryPrepareParameter(ref ICanvasViewModel viewModel)
        {
            // The base result is ignored. Only the resulting view model decides the return value.
            base.TryPrepareParameter(ref viewModel);

            if (viewModel == null)
            {
                // The predicate treats a null candidate as not initialized, so a null candidate is
                // never chosen.
                CommandContext.NavigationService.TryGetLastFocused(out viewModel,
                    a => a?.Content.Timeline.PlaybackState.IsInitialized ?? false);
            }

            return viewModel != null;
        }
    }
}
