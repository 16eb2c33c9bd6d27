using OblaRo.Threading;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;
namespace OblaRo.Commands;

public interface IClearRecentCasesCommand : ICommand { }

/// <summary>
/// Defines a command which clears the list of recent cases.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IClearRecentCasesCommand))]
public class ClearRecentCasesCommand : Command, IClearRecentCasesCommand
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ClearRecentCasesCommand"/> class with the specified options.
	/// </summary>
	/// <param name="commandContext">
	/// The command context
	/// </param>
	public ClearRecentCasesCommand(ICommandContext commandContext)
		: base(commandContext)
	{
		DisplayName = "Clear Recent Cases";
	}

	/// <summary>
	/// Disabled while the list is empty, which makes the confirmation dialog unreachable for an
	/// empty list.
	/// </summary>
	protected override bool CanExecuteOverride()
	{
		return CommandContext.AppSettings.General.RecentCasePaths.Count > 0;
	}

	protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
	{
		var dialog = CommandContext.NavigationService.CreateMessageDialog();
		dialog.Configure(
			"Are you sure you want to clear the list of recent cases?",
			"Clear Recent Cases",
			"Clear Recent Cases",
			"Cancel"
		);
		dialog.Icon = MessageBoxIcon.Question;
		dialog.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
		var result = await dialog.ShowDialog();
		// Only an explicit Yes clears; closing the dialog keeps the list.
		if (result != DialogResult.Yes)
		{
			return CommandResult.Cancelled;
		}

		CommandContext.AppSettings.General.RecentCasePaths.Clear();
		// Settings are saved right away so the cleared list survives a restart.
		await CommandContext.AppSettings.Save();

		return CommandResult.Completed;
	}
}
