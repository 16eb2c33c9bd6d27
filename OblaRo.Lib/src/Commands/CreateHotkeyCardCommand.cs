/*
 * Generates a hotkey reference PDF in the temp folder and opens it in the default application.
 * Failures come back as task results rather than being thrown.
 */
using OblaRo.Threading;
	using OblaRo.Collections;
	using OblaRo.IO;
	using OblaRo.Services;
	using System;
	using System.IO;
	using System.Threading.Tasks;

namespace OblaRo.Commands;

	public interface ICreateHotkeyCardCommand : ICommand { }

	/// <summary>
	/// Registered per dependency, so each resolution gets a new instance.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(ICreateHotkeyCardCommand) })]
	public class CreateHotkeyCardCommand : Command, ICreateHotkeyCardCommand {
		public CreateHotkeyCardCommand(IHotkeyCardGenerator cardGenerator, ICommandContext commandContext)
			: base(commandContext) {
			CardGenerator = cardGenerator;
			DisplayName = "Create Hotkey Guide";
			IsLongRunning = true;
		}

		protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status) {
			// Purposely launch windows gallery viewing app...
			try {
				var tempPdf = Path.Combine(CommandContext.FileManager.Paths.TempFolder, "OblaRo Hotkey Reference.pdf");
				// If the previous file cannot be deleted, for example because it is open, a
				// different available path is used instead.
				if (File.Exists(tempPdf)) {
					try {
						File.Delete(tempPdf);
					} catch { // maybe its open in some application.
						tempPdf = CommandContext.FileManager.GetFirstAvailableFilePath(tempPdf);
					}
				}

				CardGenerator.Generate(tempPdf, status);
				CommandContext.FileManager.OpenInDefaultApp(tempPdf);
			} catch (OperationCanceledException) {
				return Task.FromResult(CommandResult.Cancelled);
			} catch (Exception ex) {
				return Task.FromException<CommandResult>(ex);
			}

			return Task.FromResult(CommandResult.Completed);
		}

		IHotkeyCardGenerator CardGenerator { get; }
	}
