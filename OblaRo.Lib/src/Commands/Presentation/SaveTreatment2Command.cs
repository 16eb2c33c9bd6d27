/*
 * Registers a second single-instance command that holds no saving logic of its own. Each time it
 * runs, it looks up the Save Annotations command through the command manager and defers to it, so
 * it is enabled only for a page.
 */
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Properties;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	public interface ISaveTreatment2Command : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISaveTreatment2Command))]
	public class SaveTreatment2Command : PresentationViewModelCommandBase, ISaveTreatment2Command
	{
		public SaveTreatment2Command(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Save Annotations (Alternate)";
			this.Category = CommandCategory.Annotation;
		}

		/// <summary>
		/// Availability and execution are both delegated to the Save Annotations command, so this
		/// alternate entry point always behaves exactly like it.
		/// </summary>
		protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
			=> this.CommandContext.CommandManager.Commands.Presentation.SaveTreatment.CanExecute(viewModel);

		/// <summary>
		/// Only the view model is passed on; the case context and status given here are not, and
		/// the other command's task becomes this result.
		/// </summary>
		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
			=> this.CommandContext.CommandManager.Commands.Presentation.SaveTreatment.Execute(viewModel);
	}
}
