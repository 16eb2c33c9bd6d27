/*
 * Makes the next pane of the presentation's media container active. The command is offered only
 * when the container holds more than one pane.
 */
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	public interface ISelectNextPaneCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISelectNextPaneCommand))]
	public class SelectNextPaneCommand : PresentationViewModelCommandBase, ISelectNextPaneCommand
	{
		public SelectNextPaneCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Select Next Pane";
		}

		protected override bool CanExecuteOverride(IPresentationViewModel parameter, ICaseContext caseContext)
		{
			if (parameter == null) {
				return false;
			}

			// A null media container lifts the comparison to a null int, which counts as false. A
			// single pane also disables the command.
			return parameter.Content.MediaContainer?.Panes.Count > 1;
		}

		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			// With a null view model the call is skipped, yet the command still reports
			// completion.
			viewModel?.SetNextPaneActive();
			return Task.FromResult(CommandResult.Completed);
		}
	}
}
