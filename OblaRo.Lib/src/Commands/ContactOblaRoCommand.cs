	/*
	 * Opens the support and contact page. It prefers the help-topic command and falls back to
	 * opening a configured URL in the browser.
	 */
	using System.Threading.Tasks;
	using OblaRo.Properties;
	using OblaRo.Services;
	using OblaRo.Threading;

namespace OblaRo.Commands;

	public interface IContactOblaRoCommand : ICommand { }

	/// <summary>
	///  Command which launches the support & contact page.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IContactOblaRoCommand) })]
	public class ContactOblaRoCommand : Command, IContactOblaRoCommand {
		public ContactOblaRoCommand(ICommandContext commandContext)
			: base(commandContext) {
			DisplayName = Resources.About_ContactOblaRo;
			// Clearing this flag keeps the command runnable without a valid licence.
			ExecutionRequires.ValidLicense = false;
		}

		/// <inheritdoc />
		protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status) {
			var showHelpTopicCommand = CommandContext.CommandManager.Commands.ShowHelpTopic;
			// The contact help topic is used only when the help command reports that it can show
			// it.
			if (showHelpTopicCommand.CanExecute(HelpTopic.ContactWeb))
				return await showHelpTopicCommand.Execute(HelpTopic.ContactWeb);

			// The fallback passes on whatever result the browser command returns.
			return await CommandContext.CommandManager.Commands.OpenInBrowser.Execute(Resources.About_ContactUrl);
		}
	}
