/*
 * Dialog contract for resolving a barcode conflict, with an option to apply the chosen result to
 * all.
 */
namespace OblaRo.ViewModels.MediaRegistration
{
    public interface IIdConflictDialogViewModel : IDialogViewModel
    {
        string Barcode { get; set; }
        bool ApplyToAll { get; }
        /// <summary>
        /// Nullable, so having no result yet is distinct from KeepBoth, the enum's zero value.
        /// </summary>
        IdConflictAlertConflictResult? ConflictResult { get; }
    }

    public enum IdConflictAlertConflictResult
    {
        KeepBoth,
        ReplaceAndKeepAssociatedRecords,
        ReplaceAndDiscardAssociatedRecords
    }
}
