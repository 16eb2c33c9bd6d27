/*
 * Saves the presentation's annotation records, and is enabled only when the active record set's
 * media source resolves to an audiovisual segment. The base class does the saving, and this class
 * supplies the availability test and the display settings. Its availability is marked for
 * re-evaluation when playback state changes.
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
	public interface ISaveClipCommand : ICommand<IPresentationViewModel> { }

	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISaveClipCommand))]
	public class SaveClipCommand : SaveAnnotationCommandBase, ISaveClipCommand
	{
		public SaveClipCommand(ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Save Clip";
			this.Category = CommandCategory.Playback;
			this.Priority = 1;
			this.InvalidatesWhen.PlaybackStateChanged = true;
		}

		protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
		{
			if (!base.CanExecuteOverride(viewModel, caseContext)) {
				return false;
			}

			// The null-conditional chain gives null when the view model or the media source record
			// is missing, so the type test below returns false instead of throwing.
			IL2Media l2 = viewModel?.Content.ActiveRecordSet.MediaSourceRecord?.FindL2Media();
			return l2 is AudiovisualSegment;
		}

		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			// This is the same call the annotation save command makes, so the media type check is
			// what separates the two.
			return this.SaveAnnotationRecords(viewModel, true, caseContext, status);
		}
	}
}
