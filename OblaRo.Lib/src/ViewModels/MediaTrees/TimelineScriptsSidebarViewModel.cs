/*
 * Sidebar tree of timeline scripts whose root does not accept drops at construction and which
 * offers an add action. OnAdd creates a record named "New Timeline" with "TL1". When the tree
 * neither shows all records nor auto-loads, OnAdd inserts that record into the tree under a
 * load-operation token and ignores cancellation.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	using System;
	using System.Threading.Tasks;
	using OblaRo.Collections;
	using OblaRo.Extensions;
	using OblaRo.Models;
	using OblaRo.Threading;

	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(ITimelineScriptsSidebarViewModel), typeof(TimelineScriptsSidebarViewModel) })]
	public class TimelineScriptsSidebarViewModel
		: MediaSidebarViewModelBase<TimelineScript>, ITimelineScriptsSidebarViewModel
	{
		#region Init/Cleanup

		public TimelineScriptsSidebarViewModel(IMediaTreeContext<TimelineScript> context)
			: base(context)
		{
			TreeRoot.IsDropAllowedInRoot = false;
			CanAdd = true;
			AddCaption = "New Timeline...";
		}

		#endregion // Init/Cleanup

		#region Base Overrides

		protected override async Task OnAdd()
		{
			var newItem = await AddRecord("New Timeline", "TL1");

			// Unlike the notebook sidebar, there is no parent check here. Any non-null new record
			// is inserted in the filtered, non-auto-loading case.
			if (newItem != null && !ShowAllRecords && !AutoLoad)
			{
				try
				{
					using (var token = ViewModelContext.LoadOp.CreateToken())
					{
						await token.Run(ReadOnlyArray.AsReadOnlyArrayOf<TimelineScript>(newItem), (r, s) => TreeItems.TryAddItems(r));
					}
				}
				catch (OperationCanceledException) { }
			}
		}

		#endregion
	}
}
