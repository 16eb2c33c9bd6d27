using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac.Core;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics
{
	/// <summary>Defines a view-model that displays additional details about an error.</summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IErrorViewModel))]
	public class ErrorViewModel : DialogViewModelBase, IErrorViewModel
	{
		#region Fields
		ErrorMessageViewModel? _selectedError;
		int _addingErrors;
		bool _showDetails;
		#endregion

		#region Constructors
	
		/// <summary>Initializes a new instance of the <see cref="ErrorViewModel" /> class.</summary>
		/// <param name="viewModelContext">The view-model context.</param>
		public ErrorViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
		{
			DisplayName = "Error Details";
			Errors = new ObservableList<ErrorMessageViewModel>();
			this.SetViewSynchronizationEnabled(Errors);
		}

		#endregion
		
		#region Methods
		/// <summary>Copies all error information to the clipboard.</summary>
		/// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
		public Task CopyAllToClipboard()
		{
			// Built and copied off the UI thread; each error is followed by a blank line, with a
			// Details line only when details are non-empty.
			return TaskHelper.InvokeOnThreadPool(async () =>
			{
				var s = new StringBuilder();
				foreach (var e in Errors.ReadOnly)
				{
					s.AppendLine(e.Message);
					if (!string.IsNullOrEmpty(e.Details))
						s.AppendLine("Details: " + e.Details);
					s.AppendLine();
				}
				await ViewModelContext.Clipboard.Set(s.ToString());
				OblaRoContext.AppMessenger.Notify("Copied error details to the clipboard.");
			});
		}

		/// <summary>Adds an error to this instance.</summary>
		/// <param name="message">The message.</param>
		/// <param name="details">The details.</param>
		/// <returns>A <see cref="Task{TResult}" /> representing the asynchronous operation.</returns>
		public async Task<bool> AddError(string message, string? details = null)
		{
			bool isAdding = false;
			try
			{
				using (TimedLocker.Lock(SyncLock))
				{
					// No errors are accepted once closing starts, so none are added to a dialog
					// being torn down.
					if (IsCloseRequested || IsClosing)
						return false;
					isAdding = true;
					// The counter, not a flag, allows several concurrent adds; CanClose refuses
					// while it is above zero.
					_addingErrors++;
				}
				OnPropertyChanged(nameof(IsAddingError));
				Errors.Add(new ErrorMessageViewModel(message, details, ViewModelContext));
				OnPropertyChanged(nameof(HasMultipleErrors));
				// Holds the add in progress briefly so the dialog cannot close right after a new
				// error arrives, before it can be seen.
				await Task.Delay(500);
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				// Only calls that incremented the counter decrement it, keeping it from going
				// negative when a closing dialog rejects an add.
				if (isAdding)
				{
					using (TimedLocker.Lock(SyncLock))
					{
						_addingErrors--;
					}
				}
				OnPropertyChanged(nameof(IsAddingError));
			}
			return true;
		}

		/// <summary>Invoked when the view-model is about to close.</summary>
		/// <param name="parameter">The parameter.</param>
		/// <returns>A <see cref="Task{TResult}" /> representing the asynchronous operation.</returns>
		/// <remarks>This method may be invoked on a thread pool thread.</remarks>
		protected override async Task<bool> CanClose(object? parameter)
		{
			using (TimedLocker.Lock(SyncLock))
			{
				if (IsAddingError)
					return false;
			}
			return await base.CanClose(parameter);
		}
		#endregion
		
		#region Properties

		/// <summary>Gets the errors.</summary>
		public ObservableList<ErrorMessageViewModel> Errors { get; }

		/// <summary>Gets or sets the selected error.</summary>
		public ErrorMessageViewModel? SelectedError
		{
			get => _selectedError;
			set
			{
				if (Notifier.SetProperty(ref _selectedError, value))
				{
					OnPropertyChanged(nameof(HasSelectedError));
					OnPropertyChanged(nameof(SelectedError));
				}
			}
		}

		/// <summary>Gets a value indicating whether a selected error exists.</summary>
		public bool HasSelectedError => SelectedError != null;

		/// <summary>Gets a value indicating whether another error is being added.</summary>
		public bool IsAddingError => _addingErrors > 0;

		/// <summary>Gets a value indicating whether there are multiple errors.</summary>
		public bool HasMultipleErrors => Errors.Count > 1;

		/// <summary>Gets or sets a value indicating whether to show the details.</summary>
		public bool ShowDetails
		{
			get => _showDetails;
			set
			{
				if (Notifier.SetProperty(ref _showDetails, value))
				{
					// Turning details on with nothing selected shows the first error, or nothing
					// when the list is empty.
					if ( value && SelectedError == null )
						SelectedError = Errors.FirstOrDefault();
					OnPropertyChanged(nameof(ShowDetails));
				}
			}
		}
		#endregion
	}
}
