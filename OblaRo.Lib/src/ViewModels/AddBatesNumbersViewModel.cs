/*
 * Drives a dialog that collects the options for filling Bates numbers across a set of case
 * records. When the view appears, it loads the saved fill options from the media bar settings and
 * derives captions and a short identifier list from Records. On Yes, validation rejects a blank
 * first number, and the chosen options are then written back to those settings. Boolean
 * radio-style properties mirror the single AssignTo value, and setters raise change notifications
 * so that dependent properties stay in step.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autofac.Core;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Core;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(
		ServiceInstanceScope.InstancePerDependency,
		typeof(IAddBatesNumbersViewModel)
	)]
	public class AddBatesNumbersViewModel
		: DialogViewModelBase,
			IAddBatesNumbersViewModel
	{
		public AddBatesNumbersViewModel(
			IBatesNumberingService batesService,
			IViewModelContext viewModelContext
		) : base(viewModelContext)
		{
			DisplayName = "Fill Bates Numbers";
			BatesService = batesService;
		}

		/// <summary>
		/// A null, empty or whitespace-only first number sets Error and fails validation; otherwise
		/// the base checks decide.
		/// </summary>
		protected override Task<bool> ValidateYesResult()
		{
			if(String.IsNullOrWhiteSpace(FirstBatesNumber))
			{
				Error = "First Bates number is not valid.";
				return Task.FromResult(false);
			}

			return base.ValidateYesResult();
		}

		/// <summary>
		/// Only the three fill options are stored in settings; FirstBatesNumber is not saved.
		/// </summary>
		protected override async Task OnYesResult()
		{
			await base.OnYesResult();
			var mediaBarSettings = AppSettings.MediaBar;

			mediaBarSettings.FillBatesAssignNumbersTo = AssignTo;
			mediaBarSettings.FillBatesSkipExistingBatesNumbers = SkipExistingBatesNumbers;
			mediaBarSettings.FillBatesWarnIfConflicts = WarnIfConflicts;
		}

		protected override void OnViewAppearing()
		{
			base.OnViewAppearing();

			var mediaBarSettings = AppSettings.MediaBar;
			AssignTo = mediaBarSettings.FillBatesAssignNumbersTo;
			SkipExistingBatesNumbers = mediaBarSettings.FillBatesSkipExistingBatesNumbers;
			WarnIfConflicts = mediaBarSettings.FillBatesWarnIfConflicts;

			// With 7 records, this shows the first five identifiers joined by commas plus ", and 2
			// more". A record that is neither IL2Media nor Notebook contributes an empty entry.
			var records = Records;
			var numberOfExamplesToShow = 5;
			var mediaIds =
				string.Join(", ",
					(records ?? Enumerable.Empty<ICaseRecord>())
						.Take(numberOfExamplesToShow)
						.Select(r => (r as IL2Media)?.Barcode ?? (r as Notebook)?.Name ?? string.Empty)
				);

			if(records != null && records.Count > numberOfExamplesToShow)
			{
				mediaIds += $", and {records.Count - numberOfExamplesToShow:N0} more";
			}

			MediaIds = mediaIds;

			var notebooks = records?.ToReadOnlyWhereOfType<Notebook>() ?? ReadOnlyArray<Notebook>.Empty;

			// When Records is null, the notebook list has Count 0 while records?.Count is null, so
			// isOnlyNotebooks is false.
			bool isOnlyNotebooks = notebooks.Count == records?.Count;

			// True when no notebook has a null Attachment, which includes the case where there are
			// no notebooks at all.
			bool isOnlyMedia = !notebooks.Any(n => n.Attachment == null);

			HasNotebooks = !isOnlyMedia;

			FirstMediaTypeCaption = "pages";
			SelectedRecordsCaption =
				HasNotebooks
					? "Exhibits in selected notebooks only"
					: "Selected exhibits only";

			// A list made only of notebooks takes this branch even when isOnlyMedia is also true.
			// The mixed branch is reached only when some notebook lacks an attachment and not
			// every record is a notebook.
			if(isOnlyNotebooks)
			{
				MediaIdCaption =
					(records != null) && (records.Count == 1) ? "Notebook" : "Notebooks";
			}
			else if(isOnlyMedia)
			{
				MediaIdCaption =
					(records != null) && (records.Count == 1) ? "Media ID" : "Media IDs";
			}
			else // Mixed notebooks and media
			{
				MediaIdCaption = "Media/Notebooks";
			}
		}

		protected IBatesNumberingService BatesService { get; }

		public AssignBatesNumbersTo AssignTo
		{
			get => _assignTo;
			set
			{
				// The notifications below fire only when SetProperty reports a real change. The
				// three Is... properties are computed from AssignTo, so bound radio buttons need
				// their own change events.
				if(!this.Notifier.SetProperty(ref _assignTo, value)) return;

				OnPropertyChanged(nameof(IsAssignToSelectedRecords));
				OnPropertyChanged(nameof(IsAssignToFirstRecordAndSiblingsAfter));
				OnPropertyChanged(nameof(IsAssignToFirstRecordAndAllAfter));
				OnPropertyChanged(nameof(AssignTo));
			}
		}

		public bool IsAssignToSelectedRecords
		{
			get => AssignTo == AssignBatesNumbersTo.SelectedRecords;
			// Setting false is ignored, so unchecking one option never clears AssignTo. Only
			// selecting another option changes it.
			set { if(value) AssignTo = AssignBatesNumbersTo.SelectedRecords; }
		}

		public bool IsAssignToFirstRecordAndSiblingsAfter
		{
			get => AssignTo == AssignBatesNumbersTo.FirstRecordAndSiblingsAfter;
			set { if(value) AssignTo = AssignBatesNumbersTo.FirstRecordAndSiblingsAfter; }
		}

		public bool IsAssignToFirstRecordAndAllAfter
		{
			get => AssignTo == AssignBatesNumbersTo.FirstRecordAndAllAfter;
			set { if(value) AssignTo = AssignBatesNumbersTo.FirstRecordAndAllAfter; }
		}

		public string FirstBatesNumber { get => _firstBatesNumber; set => this.Notifier.SetProperty(ref _firstBatesNumber, value); }

		/// <summary>
		/// Barcode of the first record that implements IMediaRecord, or null when Records is null
		/// or contains none.
		/// </summary>
		public string FirstMediaId => Records?.OfType<IMediaRecord>().FirstOrDefault()?.Barcode;
		public string FirstParentMediaId => Records?.OfType<IChildMediaRecord>().FirstOrDefault()?.Parent?.Barcode;

		public string FirstMediaTypeCaption { get => _firstMediaTypeCaption; set => this.Notifier.SetProperty(ref _firstMediaTypeCaption, value); }
		public string MediaIdCaption { get => _mediaIdCaption; set => this.Notifier.SetProperty(ref _mediaIdCaption, value); }
		public string MediaIds { get => _mediaIds; set => this.Notifier.SetProperty(ref _mediaIds, value); }
		public string SelectedRecordsCaption { get => _selectedRecordsCaption; set => this.Notifier.SetProperty(ref _selectedRecordsCaption, value); }
		public IReadOnlyArray<ICaseRecord> Records { get => _records; set => this.Notifier.SetProperty(ref _records, value); }

		public string Error
		{
			get => _error;
			set
			{
				if(!this.Notifier.SetProperty(ref _error, value)) return;

				OnPropertyChanged(nameof(HasError));
				OnPropertyChanged(nameof(Error));
			}
		}

		public bool SkipExistingBatesNumbers { get => _skipExistingBatesNumbers; set => this.Notifier.SetProperty(ref _skipExistingBatesNumbers, value); }
		public bool WarnIfConflicts { get => _warnIfConflicts; set => this.Notifier.SetProperty(ref _warnIfConflicts, value); }
		/// <summary>
		/// Computed from Error, and refreshed through the notification raised in the Error setter.
		/// </summary>
		public bool HasError => !string.IsNullOrWhiteSpace(Error);
		public bool HasNotebooks { get => _hasNotebooks; set => this.Notifier.SetProperty(ref _hasNotebooks, value); }

		IReadOnlyArray<ICaseRecord> _records;
		string _mediaIds;
		string _mediaIdCaption;
		string _firstBatesNumber;
		string _firstMediaTypeCaption;
		AssignBatesNumbersTo _assignTo;
		string _error;
		bool _skipExistingBatesNumbers;
		bool _warnIfConflicts;
		bool _hasNotebooks;
		string _selectedRecordsCaption;
	}
}
