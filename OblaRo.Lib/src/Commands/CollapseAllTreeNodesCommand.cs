using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
namespace OblaRo.Commands;

public interface ICollapseAllTreeNodesCommand : ICommand { }

/// <summary>
/// Defines a command which collapses any expandable nodes in the tree view.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICollapseAllTreeNodesCommand))]
public class CollapseAllTreeNodesCommand : Command, ICollapseAllTreeNodesCommand
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CollapseAllTreeNodesCommand"/> class with the specified options.
	/// </summary>
	/// <param name="commandContext">
	/// The command context
	/// </param>
	public CollapseAllTreeNodesCommand(ICommandContext commandContext)
		: base(commandContext)
	{
		DisplayName = "Collapse Tab";
		// Collapsing the tree is pure view state, so it needs no license.
		ExecutionRequires.ValidLicense = false;
	}

	protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
	{
		// Exceptions become a faulted task instead of throwing synchronously, so callers awaiting
		// the result see them the same way.
		try
		{
			// With no active content nothing happens, and the command still reports completion.
			CommandContext.NavigationService.MediaBar.ActiveContent?.CollapseAllNodes();
			return Task.FromResult(CommandResult.Completed);
		}
		catch (Exception ex)
		{
			return Task.FromException<CommandResult>(ex);
		}
	}
}
