/*
 * Sidebar tree of notebook records that keeps the database IDs it was loaded with. Reload stores
 * the IDs of the given records as the root set, or an empty set when all records are shown, and
 * allows drops into the tree root only in the show-all case. OnViewAppeared reapplies that rule.
 * OnAdd creates a notebook and, in the filtered, non-auto-loading case, puts a new top-level
 * notebook into the tree itself.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	using System;
	using System.Linq;
	using System.Threading.Tasks;
	using OblaRo.Collections;
	using OblaRo.Commands;
	using OblaRo.Extensions;
	using OblaRo.Models;
	using OblaRo.Threading;

	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(INotebooksSidebarViewModel), typeof(NotebooksSidebarViewModel) })]
	public class NotebooksSidebarViewModel
		: MediaSidebarViewModelBase<Notebook>, INotebooksSidebarViewModel
	{
		#region Init/Cleanup

		public NotebooksSidebarViewModel(IMediaTreeContext<Notebook> context)
			: base(context)
		{
			CanSort = false;
			CanAdd = true;
			AddCaption = "New Notebook...";
		}

		#endregion // Init/Cleanup

		#region Base Overrides

		public override Task Reload(IReadOnlyArray<ICaseRecord> records, bool showAllRecords = false,
			bool doNotExpandSingle = false)
		{
			if (!showAllRecords)
			{
				// Cast throws if any record is not a Notebook. SelectToArray enumerates at once,
				// so the throw happens here.
				RootDatabaseIds = records.Cast<Notebook>().SelectToArray(r => r.DatabaseId).AsReadOnlyArray();
			}
			else
			{
				RootDatabaseIds = ReadOnlyArray<DatabaseId>.Empty;
			}

			TreeRoot.IsDropAllowedInRoot = showAllRecords;

			return base.Reload(records, showAllRecords, doNotExpandSingle);
		}

		protected override void OnViewAppeared()
		{
			// RootDatabaseIds is null only before the first Reload, so the root also accepts drops
			// then.
			TreeRoot.IsDropAllowedInRoot = (ShowAllRecords || RootDatabaseIds == null);

			base.OnViewAppeared();
		}

		protected override async Task OnAdd()
		{
			var newItem = await AddRecord("New Notebook");

			// Only a top-level notebook is inserted by hand, and only when the tree neither shows
			// all records nor auto-loads. A null newItem skips the insert.
			if (!ShowAllRecords && !AutoLoad && newItem != null && !newItem.HasParent)
			{
				try
				{
					// The token from LoadOp is disposed when the insert ends, whether or not it
					// completes.
					using (var token = ViewModelContext.LoadOp.CreateToken())
					{
						await token.Run(ReadOnlyArray.AsReadOnlyArrayOf<Notebook>(newItem), (n, s) => TreeItems.TryAddItems(n));
					}
				}
				catch (OperationCanceledException) { }
			}
		}

		#endregion

		#region Properties

		private IReadOnlyArray<DatabaseId> RootDatabaseIds { get; set; }

		#endregion // Properties
	}
}
