using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback
{
    public interface IPause2Command : ICommand<ICanvasViewModel> { }

    /// <summary>
    /// A command that provides the services for pausing media playback.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPause2Command))]
    public class Pause2Command : MediaPlaybackCommandBase, IPause2Command
    {
        /// <summary>Creates a new instance of the <see cref="Pause2Command" /> class.</summary>
        /// <param name="commandContext">
        /// The underlying <see cref="ICommandContext" /> object that defines the services and settings for a
        /// <see cref="Command" />.
        /// </param>
        public Pause2Command(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Pause (Alternate)";
        }

        /// <summary>
        /// Delegates to the main Pause command so both keys always agree on when they are enabled.
        /// </summary>
        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            return CommandContext.CommandManager.Commands.Presentation.Pause.CanExecute(
                viewModel);            
        }

        /// <summary>
        /// Runs the main Pause command on the same view model and returns its result, so the two
        /// keys behave identically.
        /// </summary>
        protected override Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
        {
            return CommandContext.CommandManager.Commands.Presentation.Pause.Execute(
                viewModel);
        }
    }
}
