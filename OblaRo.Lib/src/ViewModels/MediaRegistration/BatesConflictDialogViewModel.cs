/*
 * Backs a dialog about a Bates number conflict. The constructor sets the title from resources and
 * creates an empty observable list of Bates number strings. Nothing in the class fills that list.
 */
namespace OblaRo.ViewModels.MediaRegistration
{
	using OblaRo.Collections;
	using OblaRo.Properties;

	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IBatesConflictDialogViewModel) })]
	public class BatesConflictDialogViewModel : DialogViewModelBase, IBatesConflictDialogViewModel
	{
		#region Init/Cleanup

		public BatesConflictDialogViewModel(IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			DisplayName = Resources.MediaRegistration_ConflictBates_TitleBatesNumberConflict;
			BatesNumbers = new ObservableList<string>();
		}

		#endregion // Init/Cleanup

		#region Properties

		// The property is get-only, so this list instance is fixed at construction. Callers change
		// its contents but cannot replace it.
		public IObservableList<string> BatesNumbers { get; }

		#endregion // Properties
	}
}
