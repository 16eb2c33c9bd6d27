
namespace OblaRo.ViewModels.Diagnostics
{
	/// <summary>Defines a view-model of a single error message.</summary>
	public class ErrorMessageViewModel : ViewModelBase
	{
		#region Constructors
		/// <summary>Initializes a new instance of the <see cref="ErrorMessageViewModel" /> class.</summary>
		/// <param name="message">The message.</param>
		/// <param name="details">The details.</param>
		/// <param name="viewModelContext">The view-model context.</param>
		public ErrorMessageViewModel(string? message, string? details, IViewModelContext viewModelContext) : base(viewModelContext)
		{
			Message = message;
			Details = details;
		}
		#endregion

		#region Methods
		/// <summary>Returns the <see cref="Message"/>. </summary>
		public override string? ToString() => Message;
		#endregion
		#region Properties
		/// <summary>Gets the message.</summary>
		public string? Message { get; }

		/// <summary>Gets a value indicating further details about the specific error.</summary>
		public string? Details { get; }

		/// <summary>Gets a value indicating whether additional details about the specific error are provided.</summary>
		public bool HasDetails => !string.IsNullOrWhiteSpace(Details);
		#endregion
	}
}
