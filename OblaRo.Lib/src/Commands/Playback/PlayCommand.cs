using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback
{
    public interface IPlayCommand : ICommand<ICanvasViewModel> { }

    /// <summary>
    /// A command that provides the services for playing media.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPlayCommand))]
    public class PlayCommand : MediaPlaybackCommandBase, IPlayCommand
    {
        /// <summary>Creates a new instance of the <see cref="PlayCommand" /> class.</summary>
        /// <param name="commandContext">
        /// The underlying <see cref="ICommandContext" /> object that defines the services and settings for a
        /// <see cref="Command" />.
        /// </param>
        public PlayCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Play";
            Priority = 1;
        }

        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            if (viewModel == null) 
                return false;

            // Enabled only while the timeline cannot be paused, which the code treats as not
            // playing.
            return !viewModel.Content.Timeline.CanPause;
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            var content = viewModel?.Content;
            var canvas = content?.ActiveCanvas;

            // A hidden or missing canvas counts as done, not cancelled.
            if (canvas?.IsVisible != true)
                return CommandResult.Completed;

            // When the current scene has ended, the next scene is shown before playing. If there
            // is none, the command stops as cancelled.
            if (canvas is ScriptCanvas { IsSceneEnded: true })
            {
                var change = await ((ScriptCanvas)canvas).ShowNextScene(false);
                if (object.ReferenceEquals(CanvasChange.None, change))
                    return CommandResult.Cancelled;
            }

            // Starts every timeline in the content together.
            await content.PlayAll();
            return CommandResult.Completed;
        }
    }
}
