/*
 * Exits the application by closing the open case first. Only if that close is confirmed does it
 * shut the application down; a cancelled close leaves it running and posts a message.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;

public interface IExitCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IExitCommand) })]
public class ExitCommand : Command, IExitCommand
{
	// The application context is resolved only when the command runs.
	private readonly Lazy<IOblaRoContext> _oblaRoContext;

	public ExitCommand(ICommandContext commandContext, Lazy<IOblaRoContext> oblaRoContext)
		: base(commandContext)
	{
		_oblaRoContext = oblaRoContext;
		DisplayName = Properties.Resources.App_ExitOblaRo;
		// Exit must remain usable without a valid license.
		ExecutionRequires.ValidLicense = false;
	}

	protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
	{
		var confirmClosed = await CommandContext.Case.CloseCase();
		if (!confirmClosed) // The user cancelled closing.
		{
			CommandContext.Messenger.Notify("Cancelled closing.");
			return CommandResult.Cancelled;
		}

		await _oblaRoContext.Value.Shutdown(true);
		return CommandResult.Completed;
	}
}
