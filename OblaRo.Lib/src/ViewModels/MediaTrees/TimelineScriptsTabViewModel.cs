/*
 * Timelines tab of the media tree. It sets its display name and adds records as "New Timeline"
 * with "TL1". It returns ShowTimelineScriptsSidebar as its sidebar command and exposes an import
 * parameter fixed to the TimelineScripts format.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	using System.Threading.Tasks;
	using OblaRo.Commands;
	using OblaRo.IO.Import;
	using OblaRo.Models;

	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(ITimelineScriptsTabViewModel) })]
	public class TimelineScriptsTabViewModel
		: MediaTabViewModelBase<TimelineScript, ITimelineScriptsSidebarViewModel>, ITimelineScriptsTabViewModel
	{
		#region Init/Cleanup

		public TimelineScriptsTabViewModel(IMediaTreeContext<TimelineScript> context)
			: base(context)
		{
			DisplayName = "Timelines (BETA)";
		}

		#endregion // Init/Cleanup

		#region Base Overrides

		protected override Task OnAdd()
		{
			// This passes the same arguments as the timeline sidebar's OnAdd, so both add actions
			// request the same name and "TL1" value.
			return AddRecord("New Timeline", "TL1");
		}

		protected override ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand()
		{
			return Commands.ShowTimelineScriptsSidebar;
		}

		#endregion

		#region Properties

		public ImportCommandParameter ImportTimelineScriptsCommandParameter { get; } =
			new ImportCommandParameter { Format = ImportFormat.TimelineScripts };

		#endregion // Properties
	}
}
