/*
 * Makes the previous pane of the presentation's media container active. Like the next-pane
 * command, it is offered only when the container holds more than one pane.
 */
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	public interface ISelectPreviousPaneCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISelectPreviousPaneCommand))]
	public class SelectPreviousPaneCommand : PresentationViewModelCommandBase, ISelectPreviousPaneCommand
	{
		public SelectPreviousPaneCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Select Previous Pane";
		}

		protected override bool CanExecuteOverride(IPresentationViewModel parameter, ICaseContext caseContext)
		{
			if (parameter == null) {
				return false;
			}

			// A null media container makes the lifted comparison false, so the command stays
			// disabled with no container or with just one pane.
			return parameter.Content.MediaContainer?.Panes.Count > 1;
		}

		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			// A null view model simply skips the call, and the command still returns Completed.
			viewModel?.SetPreviousPaneActive();
			return Task.FromResult(CommandResult.Completed);
		}
	}
}
