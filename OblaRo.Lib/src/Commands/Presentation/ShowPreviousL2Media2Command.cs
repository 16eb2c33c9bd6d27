/*
 * Registers a second single-instance command that holds no state or logic of its own and resolves
 * the ShowPreviousL2Media command through the command manager on every call.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL2Media2Command : ICommand<IPresentationViewModel> { }

/// <summary>
/// Alternate entry point that forwards both availability and execution to the Show Previous
/// command, so the two always behave alike.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreviousL2Media2Command))]
public class ShowPreviousL2Media2Command : PresentationViewModelCommandBase, IShowPreviousL2Media2Command
{
	public ShowPreviousL2Media2Command(ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous (Alternate)";
	}

	/// <summary>
	/// Only the view model is forwarded; the caseContext received here is not passed on.
	/// </summary>
	protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
		=> CommandContext.CommandManager.Commands.Presentation.ShowPreviousL2Media.CanExecute(viewModel);

	/// <summary>
	/// The status is not forwarded, and the target command's task is returned unchanged, so its
	/// CommandResult comes straight back to the caller.
	/// </summary>
	protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		=> CommandContext.CommandManager.Commands.Presentation.ShowPreviousL2Media.Execute(viewModel);
}
