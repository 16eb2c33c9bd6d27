/*
 * Pauses all playback in the content of the given canvas view model. The command always reports
 * that it can execute and cancels at run time when there is no view model.
 */
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback
{
    public interface IPauseCommand : ICommand<ICanvasViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPauseCommand))]
    public class PauseCommand : MediaPlaybackCommandBase, IPauseCommand
    {
        public PauseCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Pause";
        }

        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            return true;
        }

        protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            if (viewModel == null)
                return CommandResult.Cancelled;

            // PauseAll acts on the whole content rather than only its timeline.
            await viewModel.Content.PauseAll();
            return CommandResult.Completed;
        }
    }
}
