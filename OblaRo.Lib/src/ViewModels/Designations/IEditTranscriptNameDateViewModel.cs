using System;
using System.ComponentModel.DataAnnotations;

namespace OblaRo.ViewModels.Designations {
	/// <summary>
	/// Defines an interface for the view model of a dialog for editing the text and name of a transcript.
	/// </summary>
	public interface IEditTranscriptNameDateViewModel : IDialogViewModel {

		/// <summary>
		/// Date is not nullable here, unlike the date parameter of GetTranscriptInfo, which
		/// otherwise takes the same fields.
		/// </summary>
		string DeponentFirstName { get; set; }
		string DeponentLastName { get; set; }
		string TrialTranscriptName { get; set; }
		DateTime Date { get; set; }
		string Path { get; set; }
		bool IsTrialTranscript { get; set; }
	}
}
