/*
 * Backs the media ID conflict dialog and records the user's choice before closing. Each click
 * handler first stores an IdConflictAlertConflictResult in ConflictResult and then awaits TryClose
 * with DialogResult.Yes, so the result is set before the close begins. ConflictResult stays null
 * if neither handler ran. DiscardAllAssociated is read only when Replace is clicked, and
 * ApplyToAll and Barcode are only stored here.
 */
namespace OblaRo.ViewModels.MediaRegistration
{
	using System.Threading.Tasks;
	using OblaRo.Commands;
	using OblaRo.Data;
	using OblaRo.Models;

	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IIdConflictDialogViewModel) })]
	public class IdConflictDialogViewModel : DialogViewModelBase, IIdConflictDialogViewModel
	{
		#region Init/Cleanup

		public IdConflictDialogViewModel(IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			DisplayName = "Media ID Conflict";
		}

		#endregion // Init/Cleanup

		#region Event Handlers

		public async Task HandleKeepBothClick()
		{
			ConflictResult = IdConflictAlertConflictResult.KeepBoth;
			await TryClose(DialogResult.Yes);
		}

		public async Task HandleReplaceClick()
		{
			// DiscardAllAssociated is read at click time to pick the Replace variant. True gives
			// ReplaceAndDiscardAssociatedRecords and false gives ReplaceAndKeepAssociatedRecords.
			if (DiscardAllAssociated)
			{
				ConflictResult = IdConflictAlertConflictResult.ReplaceAndDiscardAssociatedRecords;
			}
			else
			{
				ConflictResult = IdConflictAlertConflictResult.ReplaceAndKeepAssociatedRecords;
			}
			
			await TryClose(DialogResult.Yes);
		}

		#endregion // Event Handlers

		#region Properties

		// The setter is protected, so outside code can only read the choice. It is null until a
		// handler runs.
		public IdConflictAlertConflictResult? ConflictResult { get; protected set; }

		private bool _applyToAll;
		public bool ApplyToAll
		{
			get => _applyToAll;
			set => Notifier.SetProperty(ref _applyToAll, value);
		}

		private bool _discardAllAssociated;
		public bool DiscardAllAssociated
		{
			get => _discardAllAssociated;
			set => Notifier.SetProperty(ref _discardAllAssociated, value);
		}

		private string _barcode;
		public string Barcode
		{
			get => _barcode;
			set => Notifier.SetProperty(ref _barcode, value);
		}

		#endregion // Properties
	}
}
