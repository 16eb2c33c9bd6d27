/*
 * Saves the presentation's annotation records, and is enabled only when the active record set's
 * media source resolves to a page. The shared base routine does the saving, and this class adds
 * the page check on top of the base availability test.
 */
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Properties;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	public interface ISaveTreatmentCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISaveTreatmentCommand))]
	public class SaveTreatmentCommand : SaveAnnotationCommandBase, ISaveTreatmentCommand
	{
		public SaveTreatmentCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Save Annotations";
			this.Category = CommandCategory.Annotation;
		}

		protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
		{
			if (!base.CanExecuteOverride(viewModel, caseContext)) {
				return false;
			}

			// A missing view model or media source record makes the whole chain null, which fails
			// the type test below.
			IL2Media l2 = viewModel?.Content.ActiveRecordSet.MediaSourceRecord?.FindL2Media();
			return l2 is Page;
		}

		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			// The flag passed here matches the clip command's call.
			return this.SaveAnnotationRecords(viewModel, true, caseContext, status);
		}
	}
}
