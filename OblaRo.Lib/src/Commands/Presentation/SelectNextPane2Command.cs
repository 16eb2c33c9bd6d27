/*
 * Provides a second single-instance pane-switching command that looks up Select Next Pane through
 * the command manager on each call, so it is enabled only when more than one pane exists.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	public interface ISelectNextPane2Command : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISelectNextPane2Command))]
	public class SelectNextPane2Command : PresentationViewModelCommandBase, ISelectNextPane2Command
	{
		public SelectNextPane2Command(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Select Next Pane (Alternate)";
		}

		/// <summary>
		/// Both availability and execution go to Select Next Pane, so this alternate binding
		/// behaves identically to it.
		/// </summary>
		protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
			=> this.CommandContext.CommandManager.Commands.Presentation.SelectNextPane.CanExecute(viewModel);

		/// <summary>
		/// The case context and status are dropped; the forwarded call gets only the view model,
		/// and its task is returned as this result.
		/// </summary>
		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
			=> this.CommandContext.CommandManager.Commands.Presentation.SelectNextPane.Execute(viewModel);
	}
}
