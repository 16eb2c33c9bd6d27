using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations {
	/// <summary>
	/// Defines an interface for the view model of a dialog for editing the text of a designation.
	/// </summary>
	public interface IEditDesignationTextViewModel : IDialogViewModel {
		/// <summary>
		/// Lines is read-only here, while the caller can reassign Designation.
		/// </summary>
		IReadOnlyArray<ITranscriptLineViewModel> Lines { get; }
		Designation Designation { get; set; }
	}
}
