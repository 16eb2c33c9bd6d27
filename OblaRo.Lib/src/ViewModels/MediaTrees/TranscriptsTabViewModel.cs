/*
 * Transcripts tab of the media tree. It has two local filters, one built with ForDeposition(true)
 * and one with ForDeposition(false). Adding does not create a record directly. Instead OnAdd runs
 * the Import command with a parameter whose format is fixed to Transcripts.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	using System.Threading.Tasks;
	using OblaRo.Collections;
	using OblaRo.Commands;
	using OblaRo.Data;
	using OblaRo.IO.Import;
	using OblaRo.Models;
	using OblaRo.Properties;

	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(ITranscriptsTabViewModel) })]
	public class TranscriptsTabViewModel : MediaTabViewModelBase<Deposition>, ITranscriptsTabViewModel
	{
		#region Init/Cleanup

		public TranscriptsTabViewModel(IMediaTreeContext<Deposition> context)
			: base(context)
		{
			LocalFilters.AddRange(new[]
			{
				Option.Create("Synced Transcripts", RecordSearchFilter.ForDeposition(true), false),
				Option.Create("Unsynced Transcripts", RecordSearchFilter.ForDeposition(false), false)
			}.AsReadOnlyArray());
		}

		#endregion // Init/Cleanup

		#region Base Overrides

		protected override Task OnAdd()
		{
			// The Import command's task is returned as is, so awaiting OnAdd waits for the import
			// to finish.
			return Commands.Import.Execute(ImportTranscriptsCommandParameter);
		}

		#endregion

		#region Properties

		public ImportCommandParameter ImportTranscriptsCommandParameter { get; } =
			new ImportCommandParameter { Format = ImportFormat.Transcripts };
		#endregion // Properties
	}
}
