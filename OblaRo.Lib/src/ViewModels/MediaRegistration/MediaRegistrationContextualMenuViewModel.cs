/*
 * Computes the flags for the media registration contextual menu just before the menu shows.
 * PrepareForShowOverride reads the target's selected registration candidates, derives AnyChecked,
 * AnyUnchecked and AnySelected from them, and returns true.
 */
using System.Linq;

namespace OblaRo.ViewModels.MediaRegistration
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IMediaRegistrationContextualMenuViewModel) })]
	public class MediaRegistrationContextualMenuViewModel : ContextualMenuViewModel, IMediaRegistrationContextualMenuViewModel
	{
		#region Init/Cleanup

		public MediaRegistrationContextualMenuViewModel(IViewModel target, IViewModelContext viewModelContext)
			: base(target, viewModelContext) { }

		#endregion // Init/Cleanup

		#region Base Overrides

		protected override bool PrepareForShowOverride()
		{
			var candidates = Target.SelectedRegistrationCandidates.ReadOnly;

			// IsSelected is tested separately from membership in the list. For example, three
			// candidates with one IsSelected give AnyChecked, AnyUnchecked and AnySelected all
			// true. An empty list makes all three false.
			AnyChecked = candidates.Any(i => i.IsSelected);
			AnyUnchecked = candidates.Any(i => !i.IsSelected);
			AnySelected = candidates.Count > 0;

			return true;
		}

		#endregion

		#region Properties

		// This hides the base Target with a cast, which throws if the target is some other type of
		// view model.
		public new IMediaRegistrationViewModel Target => (IMediaRegistrationViewModel) base.Target;

		private bool _anyChecked;
		public bool AnyChecked
		{
			get => _anyChecked;
			set => Notifier.SetProperty(ref _anyChecked, value);
		}

		private bool _anyUnchecked;
		public bool AnyUnchecked
		{
			get => _anyUnchecked;
			set => Notifier.SetProperty(ref _anyUnchecked, value);
		}

		private bool _anySelected;
		public bool AnySelected
		{
			get => _anySelected;
			set => Notifier.SetProperty(ref _anySelected, value);
		}

		#endregion // Properties
	}
}
