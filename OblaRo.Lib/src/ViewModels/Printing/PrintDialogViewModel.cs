/*
 * Turns a set of case records into print jobs, shows a paged preview of them, and writes the
 * chosen print options back to the application settings when the dialog is confirmed. When the
 * view appears, InitializePreview loads and sorts the printers, picks a printer and a template,
 * and opens a print session through OnSelectedPrinterChanged. Option and selection setters call
 * InvalidatePreview, which sets dirty flags and schedules a throttled Validate. Validate copies
 * the template's fields into Settings and runs UpdatePreview, which rebuilds jobs, page info and
 * the shown page only for the flags still set. Nothing is validated until _hasPreviewInitialized
 * is set during initialization.
 */
using Humanizer;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Printing
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IPrintDialogViewModel))]
	public class PrintDialogViewModel : CaseScopedDialogViewModel, IPrintDialogViewModel
	{
		//
		// Private instance fields
		//

		private readonly Func<IEditLabelFieldViewModel> _fieldEditorFactory;
		private readonly PrintSettings _defaultSettings;
		private readonly ISystemInfo _systemInfo;
		/// <summary>
		/// Gate for InvalidatePreview and Validate: until InitializePreview sets it, invalidations
		/// only record dirty flags. It is separate from IsPreviewInitialized, which becomes true
		/// only after a full UpdatePreview pass.
		/// </summary>
		private bool _hasPreviewInitialized;
		private int _previewPageCount;
		/// <summary>
		/// One-based; the setter clamps it into 1..PreviewPageCount.
		/// </summary>
		private int _previewPageNumber = 1;
		private IReadOnlyArray<PrintJobPage> _previewPages = ReadOnlyArray<PrintJobPage>.Empty;
		private IPrinter _selectedPrinter;
		private PrintTemplate _selectedTemplate;
		private LabelField _selectedField;
		private string _printerStatus;
		private bool _isPreviewInitialized;
		private bool _isPreviewLoaded;
		private bool _includeNestedAnnotations;
		private bool _hasSubNotebook;
		private bool _isPrintingFromNotebooks;
		private bool _newJobPerNotebook;
		private bool _newJobPerDocument;


		//
		// Constructor
		//

		public PrintDialogViewModel(IReadOnlyArray<ICaseRecord> records, ICaseContext caseContext, ISystemInfo systemInfo, Func<IEditLabelFieldViewModel> fieldEditorFactory, IPrintViewModelContext printContext)
			: base(caseContext, printContext)
		{
			_defaultSettings = new PrintSettings();
			_defaultSettings.SetDefaults();
			_fieldEditorFactory = fieldEditorFactory;
			_systemInfo = systemInfo;
			// Working copy made with Clone(true); it reaches the application settings only through
			// CopyTo in OnYesResult.
			Settings = OblaRoContext.AppSettings.Printing.Clone(true);

			AllRecords = records;

			// True only when some record is a container notebook; GetPrintJobs uses it to choose
			// between NewJobPerNotebook and NewJobPerDocument.
			IsPrintingFromNotebooks = AllRecords.Any(r => r is Notebook { IsContainer: true });

			// Any Notebook, container or not, selects the notebook help topic.
			if (records.OfType<Notebook>().Any())
				HelpTopicParameter.Topic = HelpTopic.PrintingNotebooks;
			else
				HelpTopicParameter.Topic = HelpTopic.PrintingDocuments;

			DisplayName = "Print";
			PreviewModel = PrintContext.CreatePreviewModel();
		}


		//
		// Protected instance fields
		//

		protected bool IsRecordsInvalidated { get; set; }
		protected bool IsPagesInvalidated { get; set; }
		protected bool IsPreviewInvalidated { get; set; }


		//
		// Public instance fields
		//

		public ObservableList<IPrinter> Printers { get; } = [];
		public IPrintSession Session { get; set; }
		protected IReadOnlyArray<ICaseRecord> AllRecords { get; set; }


		//
		// Public instance properties
		//

		public ShowHelpTopicCommandParameter HelpTopicParameter { get; } = new() { Topic = HelpTopic.PrintingDocuments };


		public IPrintViewModelContext PrintContext => (IPrintViewModelContext)ViewModelContext;
		public PrintSettings Settings { get; }
		public IReadOnlyArray<PrintJobPage> PreviewPages
		{
			get => _previewPages;
			set
			{
				// The out value is discarded; a false result means the list is unchanged, so the
				// shown page is kept.
				if (!Notifier.SetProperty(ref _previewPages, value, out _))
					return;

				// Keeps the same page number across a new page list. For example, if page 3 is
				// shown and the new list holds pages 1 to 5, page 3 stays. If there is no match or
				// no page is shown (0), the first page is used.
				var selectedPageNumber = PreviewModel.Page?.PageNumber ?? 0;
				var selecteddPage = value?.FirstOrDefault(p => p.PageNumber == selectedPageNumber) ?? value?.FirstOrDefault();
				PreviewModel.Page = selecteddPage;

				OnPropertyChanged(nameof(PreviewPages));
			}
		}
		public string PrinterStatus
		{
			get => _printerStatus;
			set => Notifier.SetProperty(ref _printerStatus, value);
		}
		public int PreviewPageNumber
		{
			get => _previewPageNumber;
			set
			{
				// Example: with 5 pages, setting 7 stores 5. A page change sets only the render
				// flag, so jobs and page info are not rebuilt.
				value = value.Constrain(1, PreviewPageCount);
				if (!Notifier.SetProperty(ref _previewPageNumber, value))
					return;

				InvalidatePreview(true, false);
				OnPropertyChanged(nameof(HasPreviousPreviewPage));
				OnPropertyChanged(nameof(HasNextPreviewPage));
				OnPropertyChanged(nameof(PreviewPageNumber));
			}
		}
		public int PreviewPageCount
		{
			get => _previewPageCount;
			set
			{
				if (!Notifier.SetProperty(ref _previewPageCount, value))
					return;

				OnPropertyChanged(nameof(HasPreviousPreviewPage));
				OnPropertyChanged(nameof(HasNextPreviewPage));
				OnPropertyChanged(nameof(HasPages));
				OnPropertyChanged(nameof(PreviewPageCount));
			}
		}
		public bool HasPreviousPreviewPage => PreviewPageNumber > 1;
		public bool HasNextPreviewPage => PreviewPageNumber < PreviewPageCount;
		public bool HasPages => PreviewPageCount > 0;

		public IPrinter SelectedPrinter
		{
			get => _selectedPrinter;
			set
			{
				if (!Notifier.SetProperty(ref _selectedPrinter, value))
					return;

				// Started without awaiting. That method refreshes the printer and opens a new
				// Session before it invalidates, and HandleFaulted deals with its failures.
				OnSelectedPrinterChanged().HandleFaulted();
				OnPropertyChanged(nameof(SelectedPrinter));
			}
		}
		public PrintTemplate SelectedTemplate
		{
			get => _selectedTemplate;
			set
			{
				if (!Notifier.SetProperty(ref _selectedTemplate, value))
					return;

				OnSelectedTemplateChanged();
				OnPropertyChanged(nameof(SelectedTemplate));
			}
		}
		public LabelField SelectedField
		{
			get => _selectedField;
			set
			{
				// Moves the PropertyChanged subscription from the old field to the new one, so
				// edits to the selected field redraw the preview without a page rebuild.
				if (!Notifier.SetProperty(ref _selectedField, value, out var old))
					return;

				if (old != null)
					old.PropertyChanged -= HandleFieldPropertyChanged;

				if (value != null)
					value.PropertyChanged += HandleFieldPropertyChanged;

				OnPropertyChanged(nameof(HasSelectedField));
				OnPropertyChanged(nameof(SelectedField));
			}
		}
		public bool HasSelectedField => SelectedField != null;
		public bool HasSubNotebook
		{
			get => _hasSubNotebook;
			set => Notifier.SetProperty(ref _hasSubNotebook, value);
		}
		public bool IsPreviewInitialized
		{
			get => _isPreviewInitialized;
			set => Notifier.SetProperty(ref _isPreviewInitialized, value);
		}
		public bool IsPreviewLoaded
		{
			get => _isPreviewLoaded;
			set => Notifier.SetProperty(ref _isPreviewLoaded, value);
		}
		public bool IsPrintingFromNotebooks
		{
			get => _isPrintingFromNotebooks;
			set => Notifier.SetProperty(ref _isPrintingFromNotebooks, value);
		}
		public bool NewJobPerDocument
		{
			get => _newJobPerDocument;
			set
			{
				if (!Notifier.SetProperty(ref _newJobPerDocument, value))
					return;

				// Job grouping changes the pages, so everything is marked dirty.
				InvalidatePreview(true, true);
				OnPropertyChanged(nameof(NewJobPerDocument));
			}
		}
		public bool NewJobPerNotebook
		{
			get => _newJobPerNotebook;
			set
			{
				if (!Notifier.SetProperty(ref _newJobPerNotebook, value))
					return;

				InvalidatePreview(true, true);
				OnPropertyChanged(nameof(NewJobPerNotebook));
			}
		}
		public bool IncludeNestedAnnotations
		{
			get => _includeNestedAnnotations;
			set
			{
				if (!Notifier.SetProperty(ref _includeNestedAnnotations, value))
					return;

				InvalidatePreview(true, true);
				OnPropertyChanged(nameof(IncludeNestedAnnotations));
			}
		}


		public IPrintPreviewViewModel PreviewModel { get; }


		//
		// Public instance methods
		//

		public async Task EditSelectedField()
		{
			if (SelectedField is not { } field)
				return;

			// The editor is shown and awaited before the preview is touched. The page is then
			// cleared and there is a 100 ms pause so the viewer drops its old graphics before the
			// full revalidation.
			var viewModel = _fieldEditorFactory();
			viewModel.Field = field;

			await NavigationService.Show(viewModel);

			PreviewModel.Page = null;
			await Task.Delay(100); // ensure viewer updates to clear graphics before validating preview
			InvalidatePreview(true, true, 300);
		}

		public void HandlePrinterPropertiesClick()
		{
			// Only available once a session exists and reports that it has properties.
			if (Session is { HasProperties: true } session)
				session.EditProperties().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		public void HandlePreviousPreviewPageClick()
		{
			if (HasPreviousPreviewPage)
				PreviewPageNumber--;
		}

		public void HandleNextPreviewPageClick()
		{
			if (HasNextPreviewPage)
				PreviewPageNumber++;
		}


		//
		// Protected instance methods
		//

		protected override Task OnYesResult()
		{
			// UpdatePreview forces IncludeSubnotebooks off in the copy when there are no
			// notebooks, so the saved preference is restored here rather than overwritten with
			// false.
			if (!HasSubNotebook)
				Settings.IncludeSubnotebooks = OblaRoContext.AppSettings.Printing.IncludeSubnotebooks;

			Settings.NewJobPerDocument = NewJobPerDocument;
			Settings.NewJobPerNotebook = NewJobPerNotebook;

			Settings.IncludeNestedAnnotations = IncludeNestedAnnotations;

			// Keeps the previous printer name when nothing is selected.
			Settings.Printer = SelectedPrinter?.Name ?? Settings.Printer;
			Settings.CopyTo(OblaRoContext.AppSettings.Printing, false);

			return base.OnYesResult();
		}


		/// <summary>
		/// Builds either one job for all records or one job per record, with all records read
		/// through a single repository read context. The single-job path indexes AllRecords[0], so
		/// it requires at least one record.
		/// </summary>
		protected async Task<IReadOnlyList<IPrintJob>> GetPrintJobs()
		{
			using var repo = await CaseContext.Repository.OpenRead(default);

			var createJobPerItem = IsPrintingFromNotebooks ? NewJobPerNotebook : NewJobPerDocument;
			var jobName = string.Empty;

			if (!createJobPerItem)
			{
				var recordsToPrint = await GetRecordsToPrint(AllRecords, repo);
				var firstRecordName = GetPrintJobName(AllRecords[0]);
				var lastRecordName = GetPrintJobName(AllRecords[AllRecords.Count - 1]);
				// Example: records named A, B and C give the job name "A to C"; a single record A
				// gives "A".
				if (AllRecords.Count == 1)
					jobName = firstRecordName;
				else
					jobName = firstRecordName + " to " + lastRecordName;

				return [new PrintJob(jobName, recordsToPrint, PrintContext)];
			}

			var jobs = new List<IPrintJob>();
			foreach (var record in AllRecords)
			{
				jobName = GetPrintJobName(record);
				var recordsToPrint = await GetRecordsToPrint(record, repo);
				var job = new PrintJob(jobName, recordsToPrint, PrintContext);
				jobs.Add(job);
			}

			return jobs;
		}

		/// <summary>
		/// Media records use their barcode and non-container notebooks use their attachment's
		/// barcode. Anything else uses its Name, and a null result falls back to "OblaRo".
		/// </summary>
		protected string GetPrintJobName(ICaseRecord record)
		{
			var name = string.Empty;

			switch (record)
			{
				case IMediaRecord media:
					name = media.Barcode;
					break;
				case Notebook { IsContainer: false } notebook:
					name = notebook.Attachment?.Barcode;
					break;
				default:
					name = record.Name;
					break;
			}

			return name ?? "OblaRo";
		}

		protected Task<IReadOnlyArray<IMediaRecord>> GetRecordsToPrint(ICaseRecord record, IRepositoryReadContext repo)
		{
			return GetRecordsToPrint(record.AsReadOnlyArrayOf(), repo);
		}

		/// <summary>
		/// Works together with GetDescendantRecordsToPrint to walk the record tree depth-first.
		/// Each record adds itself if printable and then its qualifying descendants. A Document
		/// never adds itself, so it contributes only through its children.
		/// </summary>
		protected async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToPrint(IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo)
		{
			var toPrint = new List<IMediaRecord>();

			foreach (var record in records)
			{
				if (CanPrintRecord(record, out var media) && media is not Document)
					toPrint.Add(media!);

				if (CanPrintDescendantRecords(record, out var parent))
					toPrint.AddRange(await GetDescendantRecordsToPrint(parent!, repo));
			}

			return toPrint.AsReadOnlyArray();
		}

		protected async Task<IReadOnlyArray<IMediaRecord>> GetDescendantRecordsToPrint(IParentRecord parent, IRepositoryReadContext repo)
		{
			// The same rules are checked again because this method is also reached recursively for
			// child records.
			if (!CanPrintDescendantRecords(parent, out _))
				return ReadOnlyArray<IMediaRecord>.Empty;

			// Children must be loaded from the repository before Children is read.
			await parent.LoadChildren(repo);
			IReadOnlyArray<ICaseRecord> descendants = parent.Children.ToReadOnly<ICaseRecord>();

			switch (parent)
			{
				case Document:
					// CanPrintDescendantRecords already required ChildCount > 0, so index 0
					// exists.
					if (Settings.IsFirstPageOnly)
						descendants = descendants[0].AsReadOnlyArrayOf();
					break;
				case IAudiovisualRecord:
				case ISegmentRecord:
				case Page:
				case IScriptRecord:
					break;
				case Notebook:
					// Without subnotebooks, only children that have an attachment are kept. The
					// cast assumes every child of a Notebook is a Notebook.
					if (!Settings.IncludeSubnotebooks)
						descendants = descendants.Where(c => ((Notebook)c).Attachment != null).ToReadOnly();
					break;
				default:
					// Parent types that are not listed contribute nothing.
					descendants = ReadOnlyArray<IMediaRecord>.Empty;
					break;
			}

			if (descendants.Count == 0)
				return ReadOnlyArray<IMediaRecord>.Empty;

			return await GetRecordsToPrint(descendants, repo);
		}

		protected bool CanPrintRecord(ICaseRecord record, out IMediaRecord? printableRecord)
		{
			// A Notebook is printable through its attachment; other records are printable only if
			// they are media records themselves.
			printableRecord = record as IMediaRecord ?? (record as Notebook)?.Attachment;
			if (printableRecord == null)
				return false;

			// In annotation-only mode, only a Clip or Treatment, taken from the attachment or the
			// record itself, passes, and the out value is replaced with that record.
			if (Settings.IncludeOnlyAnnotations)
			{
				var actualRecord = record?.GetAttachmentOrSelf();
				printableRecord = actualRecord as IMediaRecord;
				return actualRecord is Clip or Treatment;
			}

			if (printableRecord is IScriptRecord)
				return false;

			return true;
		}

		protected bool CanPrintDescendantRecords(ICaseRecord record, out IParentRecord? parentRecord)
		{
			// The attachment, if any, is the parent whose children are considered; a missing
			// parent or zero children ends the descent.
			parentRecord = record?.GetAttachmentOrSelf() as IParentRecord;
			if (parentRecord == null || parentRecord.ChildCount == 0)
				return false;

			// In annotation-only mode, pages and documents are expanded only when nested
			// annotations are included.
			if (Settings.IncludeOnlyAnnotations && parentRecord is Page or Document)
				return IncludeNestedAnnotations;

			// A scene record whose attachment is audiovisual is never expanded.
			if (record is ISceneRecord && parentRecord is IAudiovisualRecord)
				return false;

			if (parentRecord is Page && !IncludeNestedAnnotations)
				return false;

			if (parentRecord is ISegmentRecord && !IncludeNestedAnnotations)
				return false;

			return true;
		}


		protected async Task InitializePreview()
		{
			// The 500 ms delay runs alongside the printer query, so the spinner stays up for at
			// least that long even if printers return at once.
			var artificialWaitTask = Task.Delay(500); // ensure spinner shows for a minimum time
			var printers = await _systemInfo.GetPrinters();
			// Shared printers come first, sorted by host and then by name, followed by local
			// printers sorted by name.
			printers = printers
				.Where(p => p.IsShared)
				.OrderBy(p => p.Hostname)
				.ThenBy(p => p.Name)
				.Concat(
					printers.Where(p => !p.IsShared).OrderBy(p => p.Name)
							).ToList();

			await artificialWaitTask;

			Printers.SetItems(printers.ToReadOnly());
			PreviewModel.Page = null;

			// This setter calls InvalidatePreview, but _hasPreviewInitialized is still false here,
			// so it only sets flags.
			IncludeNestedAnnotations = Settings.IncludeNestedAnnotations;

			// Backing fields are set directly so the setters do not open a session or schedule
			// validation yet. Printer order of preference is the saved name, then the system
			// default, then the first printer.
			_selectedPrinter = printers.FirstOrDefault(p => p.Name == Settings.Printer) ??
							   printers.FirstOrDefault(p => p.IsDefault) ??
							   printers.FirstOrDefault();

			var templates = Settings.Templates.ReadOnly;
			// Falls back to the second template when there are several templates, otherwise to the
			// first. With no templates the result is null.
			_selectedTemplate = templates.FirstOrDefault(t => t.Name == Settings.Template?.Name) ??
								(templates.Count > 1 ? templates[1] : templates.FirstOrDefault());

			// Set before the no-printer check so that later changes can schedule Validate. With no
			// printers there is no Session, so UpdatePreview returns early.
			_hasPreviewInitialized = true;

			if (printers.Count == 0)
			{
				await Task.Delay(1000);
				var message = "Unable to print because no printers were found." + 
							  Str.Nl2 +
							  "Please connect a printer and ensure that the appropriate printing services are enabled and running on the system.";

				await NavigationService.ShowWarningDialog(message, "Unable to Print", true);
				return;
			}

			await Task.Delay(500);
			// The printer is handled first so a session exists. After a further pause the template
			// change triggers a full invalidation.
			await OnSelectedPrinterChanged();
			await Task.Delay(500); // ensure preview all inits before triggering template change
			OnSelectedTemplateChanged();

			OnPropertyChanged(nameof(SelectedPrinter));
			OnPropertyChanged(nameof(SelectedTemplate));
		}


		protected void UpdateFields()
		{
			var template = SelectedTemplate;
			Guard.IsNotNull(template);
			// Replaces Settings.Fields with clones of the template's fields on every Validate;
			// Guard throws if no template is selected.
			Settings.Fields.SetItems(template.Fields.SelectClonesToReadOnly());
		}


		protected async Task UpdatePreview()
		{
			var session = Session;
			// Nothing is done while the view is hidden or before a session exists; the dirty flags
			// stay set for the next pass.
			if (!IsShown || session == null)
				return;

			if (IsPreviewInvalidated)
				Settings.CopyTo(PreviewModel.Settings, false);

			var jobs = session.Jobs.ReadOnly;
			if (IsRecordsInvalidated)
			{
				jobs = (await GetPrintJobs()).ToReadOnly();

				// HasSubNotebook follows whether any Notebook is among the records; without one,
				// IncludeSubnotebooks is forced off in the working copy.
				if (AllRecords.OfType<Notebook>().Any())
					HasSubNotebook = true;
				else
				{
					HasSubNotebook = false;
					Settings.IncludeSubnotebooks = false;
				}

				session.Jobs.SetItems(jobs);
				IsRecordsInvalidated = false;
			}

			var previewPages = PreviewPages;
			var pageCount = previewPages?.Count ?? 0;
			if (IsPagesInvalidated)
			{
				using (var token = PrintContext.GetPageInfoOp.CreateToken(true))
				{
					// Cancellation inside GetPageInfo yields an empty page list. A cancelled token
					// returns before the flags are cleared, so the next Validate tries again.
					previewPages = await token.Run(t => { try { return PrintContext.GetPageInfo(session, t); } catch (OperationCanceledException) { return ReadOnlyArray<PrintJobPage>.Empty; } });
					if (token.IsCancellationRequested)
						return;
				}

				PreviewPages = previewPages;
				pageCount = previewPages?.Count ?? 0;
				IsPagesInvalidated = false;
			}

			PreviewPageCount = pageCount;
			// An out-of-range page number is clamped, and the setter schedules another validation
			// that continues from here.
			if (PreviewPageCount > 0 && ( PreviewPageNumber < 1 || PreviewPageNumber > PreviewPageCount))
			{
				PreviewPageNumber = PreviewPageNumber.Constrain(1, PreviewPageCount);
				return;
			}

			var paperSize = Settings.PaperSizeInches;
			// An empty paper size leaves the preview blank and stops before the render flag is
			// cleared.
			if (paperSize.IsEmpty)
			{
				PreviewModel.Page = null;
				return;
			}

			// this ensures the page is reset during validation, but is only cleared during on records change when IsPagesInvalidated == true
			// gotta stay in sync
			if (IsPreviewInvalidated)
			{
				// Example: page number 2 gives index 1, and that page is shown only if index 1 is
				// below pageCount.
				var previewPageIndex = PreviewPageNumber - 1;
				PreviewModel.Page = null;

				// this is not a loop over each page
				// it just set the currently selected preview page index after renegerating
				if (previewPageIndex >= 0 && previewPageIndex < pageCount)
					PreviewModel.Page = previewPages?[previewPageIndex];

				IsPreviewInvalidated = false;
			}

			IsPreviewInitialized = true;
			IsPreviewLoaded = true;
		}


		protected override async Task<bool> ValidateYesResult()
		{
			// Without a printer, confirmation is refused. The printer is refreshed so IsReady and
			// Status are current, and a not-ready printer needs an explicit Continue Printing
			// choice.
			if (SelectedPrinter is not { } printer)
				return false;

			await printer.Refresh();
			if (!printer.IsReady)
			{
				var confirmDialog = NavigationService.CreateMessageDialog(null);
				confirmDialog.Icon = MessageBoxIcon.Warning;
				var confirmMessage = $"The printer \"{printer.Name}\" reported the following, which may{Str.Nl}cause problems when printing:{Str.Nl2}\"{printer.Status}\"{Str.Nl2}Would you like to proceed with printing?";
				if (await confirmDialog.ShowDialog(confirmMessage, "Print", yesCaption: "Continue Printing", cancelCaption: "Cancel", buttonOrder: MessageBoxButtonOrder.CancelNoYes) != DialogResult.Yes)
					return false;
			}

			return await base.ValidateYesResult();
		}

		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();
			// These setters only mark dirty flags here, since initialization has not run yet.
			NewJobPerDocument = Settings.NewJobPerDocument;
			NewJobPerNotebook = Settings.NewJobPerNotebook;
			InitializePreview().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

			// The settings handler is attached here and detached in OnViewDisappeared, so preview
			// changes are tracked only while the view is shown.
			Settings.PreviewSettingChanged += HandlePreviewSettingsChanged;
		}

		protected override void OnViewDisappeared()
		{
			Settings.PreviewSettingChanged -= HandlePreviewSettingsChanged;
			PreviewModel.Content.Clear();
			PreviewModel.Page = null;

			base.OnViewDisappeared();
		}

		protected void OnSelectedTemplateChanged()
		{
			var template = SelectedTemplate;
			if (template == null)
				return;

			Settings.Template = template;
			PreviewModel.Page = null;

			InvalidatePreview(true, true);
		}

		protected async Task OnSelectedPrinterChanged()
		{
			if (SelectedPrinter is { } printer)
			{
				await printer.Refresh();

				// saving the notebook name here. we could pass the entire notebook
				// as a record to print preview, but since we aren't saving the
				// selected preferences until the print action occurs, we'll just
				// save the notebook name and include only when the new page action
				// occurs

				string? notebookName = null;
				// Only the first Notebook is checked, and its name is passed only if it is a
				// container.
				if (AllRecords.OfType<Notebook>().FirstOrDefault() is { IsContainer: true } notebook)
					notebookName = notebook.Name;

				Session = await PrintContext.PrintService.BeginSession(printer, Settings, notebookName);
			}

			InvalidatePreview(true, true);
		}


		//
		// Private instance methods
		//

		private void InvalidatePreview(bool render, bool pages, int validationDelay = 300)
		{
			if (pages)
			{
				IsRecordsInvalidated = true;
				IsPagesInvalidated = true;
			}

			if (render)
				IsPreviewInvalidated = true;

			if (!_hasPreviewInitialized)
				return;

			Notifier.InvokeThrottled(Validate, validationDelay);
		}

		private void Validate()
		{
			// Checked again because a throttled call may run later than it was scheduled.
			if (!_hasPreviewInitialized)
				return;

			UpdateFields();
			UpdatePreview().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		private void HandlePreviewSettingsChanged(object? sender, EventArgs e)
		{
			PreviewModel.Page = null;
			InvalidatePreview(true, true);
		}

		private void HandleFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			// A field edit needs only a redraw; the page is cleared first so stale graphics are
			// not shown.
			PreviewModel.Page = null;
			InvalidatePreview(true, false);
		}
	}
}
