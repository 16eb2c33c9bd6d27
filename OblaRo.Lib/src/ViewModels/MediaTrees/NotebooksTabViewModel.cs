/*
 * Notebooks tab of the media tree. The constructor turns off sorting and registers twelve local
 * filter options. Eight select a media type among notebook media, two select pages or annotations
 * with the third filter argument set to true, and the last two select native files or notebook
 * containers by notebook type alone. Sidebar records are narrowed to notebooks whose
 * IsAttachmentRequired is false. Each selection change copies the selected tree items into
 * ImportNotebooksCommandParameter, so the import acts on the current selection.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	using System.Linq;
	using System.Threading.Tasks;
	using OblaRo.Collections;
	using OblaRo.Commands;
	using OblaRo.Data;
	using OblaRo.IO.Import;
	using OblaRo.Models;
	using OblaRo.Properties;

	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(INotebooksTabViewModel) })]
	public class NotebooksTabViewModel
		: MediaTabViewModelBase<Notebook, INotebooksSidebarViewModel>, INotebooksTabViewModel
	{
		#region Init/Cleanup

		public NotebooksTabViewModel(IMediaTreeContext<Notebook> context)
			: base(context)
		{
			CanSort = false;

			LocalFilters.AddRange(new[]
			{
				Option.Create("Pages", new RecordSearchFilter(MediaType.Page, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Annotations", new RecordSearchFilter(MediaType.Treatment, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("AV Segments", new RecordSearchFilter(MediaType.AudiovisualSegment, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("AV Clips", new RecordSearchFilter(MediaType.Clip, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Transcripts", new RecordSearchFilter(MediaType.Deposition, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Media Scripts", new RecordSearchFilter(MediaType.MediaScript, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Designation Lists", new RecordSearchFilter(MediaType.DesignationScript, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Designations", new RecordSearchFilter(MediaType.Designation, null, null, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Linked Pages", new RecordSearchFilter(MediaType.Page, null, true, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Linked Annotations", new RecordSearchFilter(MediaType.Treatment, null, true, null, RecordSearchNotebookType.Media, null), false),
				Option.Create("Native Files", new RecordSearchFilter(null, null, null, null, RecordSearchNotebookType.NativeFile, null), false),
				Option.Create("Notebooks", new RecordSearchFilter(null, null, null, null, RecordSearchNotebookType.Container, null), false)
			}.AsReadOnlyArray());
		}

		#endregion // Init/Cleanup

		#region Base Overrides

		protected override IReadOnlyArray<ICaseRecord> GetRecordsForSidebar(MediaSidebarOptions options)
		{
			// OfType also drops any record that is not a Notebook before the IsAttachmentRequired
			// test.
			return base.GetRecordsForSidebar(options).OfType<Notebook>().Where(r => !r.IsAttachmentRequired).ToReadOnly();
		}

		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();

			// This runs after the base call, so root drops end up allowed whatever the base
			// OnViewAppeared set.
			TreeRoot.IsDropAllowedInRoot = true;
		}

		protected override void OnSelectionChanged()
		{
			base.OnSelectionChanged();

			// Descendants whose Item is null are skipped. An empty selection leaves Records empty.
			ImportNotebooksCommandParameter.Records = TreeItems.SelectedDescendants.SelectToReadOnlyWhereNotNull(d => d.Item);
		}

		protected override Task OnAdd()
		{
			return AddRecord("New Notebook");
		}

		protected override ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand()
		{
			return Commands.ShowNotebooksSidebar;
		}

		#endregion

		#region Properties

		// This object is created once per tab and kept for its lifetime. Only Records is changed
		// on it, in OnSelectionChanged.
		public ImportCommandParameter ImportNotebooksCommandParameter { get; } =
			new ImportCommandParameter { Format = ImportFormat.Notebooks };

		#endregion // Properties
	}
}
