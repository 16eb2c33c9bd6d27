using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback
{
    public interface IPlay2Command : ICommand<ICanvasViewModel> { }

    /// <summary>
    /// A command that provides the services for playing media.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPlay2Command))]
    public class Play2Command : MediaPlaybackCommandBase, IPlay2Command
    {
        /// <summary>Creates a new instance of the <see cref="Play2Command" /> class.</summary>
        /// <param name="commandContext">
        /// The underlying <see cref="ICommandContext" /> object that defines the services and settings for a
        /// <see cref="Command" />.
        /// </param>
        public Play2Command(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Play (Alternate)";
            Priority = 1;
        }

        /// <summary>
        /// Delegates to the main Play command so the alternate key is enabled in exactly the same
        /// cases.
        /// </summary>
        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            return CommandContext.CommandManager.Commands.Presentation.Play.CanExecute(
                viewModel);
        }

        /// <summary>
        /// Runs the main Play command and passes back its result unchanged.
        /// </summary>
        protected override Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
        {
            return CommandContext.CommandManager.Commands.Presentation.Play.Execute(
                viewModel);
        }
    }
}
