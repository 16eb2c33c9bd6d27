/*
 * Drives a dialog that lists media registration candidates, processes them in the background,
 * validates the checked ones and resolves their conflicts before handing them on.
 * RegistrationCandidates holds every candidate. An item's IsSelected flag means checked, while
 * SelectedRegistrationCandidates holds the highlighted rows, and each method works on one set or
 * the other. When the view appears, saved settings are applied and PrepareRegistrations runs each
 * item through the case's media registrar. ValidateRegistrations then recomputes statuses and the
 * error, warning and media counts. Changes to checks, barcodes, delimiters or settings lead back
 * to validation, which the shared _suppressValidation counter holds off while it is above zero.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using Humanizer;
using TaskExtensions = OblaRo.Extensions.TaskExtensions;
using OblaRo.Devices;

namespace OblaRo.ViewModels.MediaRegistration {
	using MediaRegistration = OblaRo.Models.MediaRegistration;

	/// <summary>
	/// Registered per dependency, so each resolution gets its own instance with its own candidate
	/// lists and work operations.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMediaRegistrationViewModel))]
	public class MediaRegistrationViewModel : CaseScopedDialogViewModel, IMediaRegistrationViewModel {
		private readonly Func<IViewModel, IMediaRegistrationContextualMenuViewModel> _contextMenuModelFactory;
		private readonly Func<IBatesConflictDialogViewModel> _batesConflictModelFactory;
		private readonly Func<IIdConflictDialogViewModel> _idConflictModelFactory;
		private readonly Func<ICaseContext, IBatchEditViewModel> _editIdNameDialogModel;
		/// <summary>
		/// The three work operations are all cancelled together on cancel, on Yes validation and
		/// when the view closes. Only the processing operation uses the long-running dispatcher.
		/// </summary>
		private readonly WorkOperation _prepareRegsOp;
		private readonly WorkOperation _resetNameIdsOp;
		private readonly WorkOperation _validateOp;
		/// <summary>
		/// Bates numbers reported as conflicting by the last validation run; ResolveConflicts shows
		/// exactly these in the Bates conflict dialog.
		/// </summary>
		private readonly List<string> _batesConflicts = new List<string>();
		/// <summary>
		/// Kept to a single character: this initial value is one character, and the
		/// CustomDelimiterValue setter reduces every assignment to one character.
		/// </summary>
		private string _customDelimiterValue = "_";
		private Option<RegistrationDelimiter> _selectedDelimiter;
		private bool _hasPageFiles = false;
		private bool _arePageFilenamesBatesNumbers = false;
		private bool _validateBates = true;
		private bool _isLoading = true;
		private int? _errorCount = null;
		private int? _warningCount = null;
		private string _mediaCount;
		private double _percentProcessed;
		/// <summary>
		/// Nesting counter. Each block that must not trigger validation increments it and
		/// decrements it in a finally. Validation is suspended while it is above zero, so when
		/// blocks overlap, the inner one finishing does not re-enable validation early.
		/// </summary>
		private int _suppressValidation;
		private bool _isValidating;
		/// <summary>
		/// Tri-state: true when every candidate is checked, null when only some are, false when
		/// none are.
		/// </summary>
		private bool? _isAllChecked;
		private int _delimiterOccurrence;
		private bool _combineFolderedMediaByID;

		public MediaRegistrationViewModel(
				ICaseContext caseContext,
				Func<IViewModel, IMediaRegistrationContextualMenuViewModel> contextMenuModelFactory,
				Func<IBatesConflictDialogViewModel> batesConflictModelFactory,
				Func<IIdConflictDialogViewModel> idConflictModelFactory,
				Func<ICaseContext, IBatchEditViewModel> editIdNameDialogModel,
				IWorkList workList,
				IMediaContext mediaContext,
				IViewModelContext viewModelContext) : base(caseContext, viewModelContext) {
			_contextMenuModelFactory = contextMenuModelFactory;
			_batesConflictModelFactory = batesConflictModelFactory;
			_idConflictModelFactory = idConflictModelFactory;
			_editIdNameDialogModel = editIdNameDialogModel;
			_prepareRegsOp = new WorkOperation("Process media files",
				TaskDispatcher.LongRunning, workList);
			_resetNameIdsOp = new WorkOperation("Refresh media names and IDs", workList);
			_validateOp = new WorkOperation("Validate media registrations", workList);

			DisplayName = Resources.MediaRegistration_TitleAddMedia;

			RegistrationCandidates = new ObservableList<MediaRegistration>();
			RegistrationCandidates.ItemsChanged += HandleRegistrationCandidatesItemsChanged;

			// Each option reads and writes through SelectedDelimiterValue. Picking an option in
			// the view therefore takes the same setter path that resets IDs and names.
			Delimiters = ReadOnlyArray.ToReadOnly(new[] {
				Option.Create("Space", RegistrationDelimiter.Space, v => SelectedDelimiterValue = v, 
					v => SelectedDelimiterValue == v),
				Option.Create("Hyphen", RegistrationDelimiter.Hyphen, v => SelectedDelimiterValue = v, 
					v => SelectedDelimiterValue == v),
				Option.Create("None", RegistrationDelimiter.None, v => SelectedDelimiterValue = v, 
					v => SelectedDelimiterValue == v),
			});
			CustomDelimiter = Option.Create("Custom", RegistrationDelimiter.Custom, 
				v => SelectedDelimiterValue = v, v => SelectedDelimiterValue == v);

			SelectedRegistrationCandidates = new ObservableList<MediaRegistration>();
			SelectedRegistrationCandidates.ItemsChanged += SelectedRegistrationCandidates_ItemsChanged;

			// Applying the saved setting runs OnCombineFolderedByIdChanged. It returns at once
			// because the candidate list is still empty, so nothing is rebuilt or written back.
			CombineFolderedMediaByID = viewModelContext.AppSettings.MediaRegistration.CombineFolderedMediaAsL1;
			YesOkCaption = Resources.MediaRegistration_RegistrationDialog_ContinueCaption;
			MediaContext = mediaContext;

			this.SetViewSynchronizationEnabled(RegistrationCandidates, true);
			this.SetViewSynchronizationEnabled(SelectedRegistrationCandidates, true);
		}

		/// <summary>
		/// Deselects errored media.
		/// </summary>
		public async Task DeselectErroredMedia() {
			// Unchecks every candidate with any fatal error bit. Unless validation is suspended,
			// each uncheck reaches HandleRegistrationPropertyChanged and leads to a throttled
			// revalidation.
			var items = RegistrationCandidates.ReadOnly;
			await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
				foreach (var itm in items) {
					if ((itm.Status & MediaRegistrationStatus.FatalErrorMask) != 0) {
						itm.IsSelected = false;
					}
				}
			});
		}

		/// <summary>
		/// Forces the advanced options to be shown.
		/// </summary>
		public void ShowAdvancedOptions() {
			OblaRoContext.AppSettings.MediaRegistration.ShowAdvancedOptions = true;
		}

		/// <summary>
		/// Forces the advanced options to be hidden.
		/// </summary>
		public void HideAdvancedOptions() {
			OblaRoContext.AppSettings.MediaRegistration.ShowAdvancedOptions = false;
		}

		/// <summary>
		/// Assigns unique IDs to the selected items which had
		/// ID conflicts.
		/// </summary>
		public async Task AssignUniqueIDs() {
			Dictionary<MediaRegistration, string> assigned;
			try {
				// Validation is suspended while new IDs are computed off the UI thread and written
				// back. The ID changes therefore start no validation of their own, and one
				// validation runs after the counter is released.
				_suppressValidation++;
				IsValidating = true;
				assigned = await Task.Run(async () => {
					var items = RegistrationCandidates.ReadOnly
						.Where(f => f.IsSelected)
						.ToReadOnly();
					// Holds the current L1 IDs of all checked items, conflicting or not.
					var unselectedIds = items.SelectToReadOnlyWhereNotNull(f => f.L1Media.Id);
					var selectedIds = new List<string>();
					var idsByReg = new Dictionary<MediaRegistration, string>();
					
					// The repository is only read here, long enough to fetch every root media ID,
					// and it is disposed in the finally.
					var repo = await CaseContext.Repository.OpenRead(default);
					try {
						var allMediaIdFilterList = new RecordFilterList(
							new MediaTypeInFilter(MediaRecord.AllMediaTypes)
						);
						var allMediaIds = (await repo.SelectRootMediaIdsByPrimaryKey(default))
							.Values
							.ToReadOnly();

						// Only checked items flagged with an ID conflict, either with existing
						// media or with another new item, get a new ID. Each ID handed out goes
						// into selectedIds, so later items in this loop avoid it.
						foreach (var rec in items) {
							if (rec.Status.HasFlag(MediaRegistrationStatus.IdConflictWithExisting) ||
									rec.Status.HasFlag(MediaRegistrationStatus.IdConflictWithNew)) {
								string recommendedId = rec.L1Media.Id;
								string firstUnusedDbId;
								string firstUnusedId;
								// Each pass narrows the candidate against database IDs, then
								// against checked items' IDs, then against IDs assigned in this
								// loop, and then repeats that chain from the result. The loop ends
								// only when the ID found against database IDs alone equals the one
								// that survives the whole chain under BarcodeComparer. This keeps
								// a step against one set from settling on an ID taken in another.
								do {
									firstUnusedDbId = BarcodeHelper.GetFirstAvailableId(recommendedId, allMediaIds, true);
									// IDs among the checked items also shape the recommended ID.
									firstUnusedId = BarcodeHelper.GetFirstAvailableId(
										BarcodeHelper.GetFirstAvailableId(firstUnusedDbId, unselectedIds, true), 
										selectedIds.AsReadOnlyArray(), true);
									recommendedId = firstUnusedId;
									
									firstUnusedDbId = BarcodeHelper.GetFirstAvailableId(recommendedId, allMediaIds, true);
									firstUnusedId = BarcodeHelper.GetFirstAvailableId(
										BarcodeHelper.GetFirstAvailableId(firstUnusedDbId, unselectedIds, true), 
										selectedIds.AsReadOnlyArray(), true);
								} while (!BarcodeComparer.Default.Equals(firstUnusedDbId, firstUnusedId));
								recommendedId = firstUnusedId;
								selectedIds.Add(recommendedId);
								idsByReg.Add(rec, recommendedId);
							}
						}

						return idsByReg;
					}
					finally {
						repo?.Dispose();
					}
				});

				// New IDs are written back on the main thread only after the background
				// computation has finished; an empty result skips the dispatch.
				if (assigned.Count > 0) {
					await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
						foreach (var kv in assigned) {
							kv.Key.L1Media.Id = kv.Value;
						}
					});
				}
			}
			finally {
				_suppressValidation--;
				IsValidating = false;
			}

			// Runs once the counter is released. If an outer block still holds suppression,
			// ValidateRegistrations returns true without doing any work.
			await ValidateRegistrations();
		}

		/// <summary>
		/// Clears names from selected items.
		/// </summary>
		public async Task ClearNames() {
			// Acts on the highlighted rows, unlike ClearAllNames, which acts on the checked items.
			var items = SelectedRegistrationCandidates.ReadOnly;
			await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
				foreach (var itm in items) {
					itm.L1Media.Name = null;
				}
			});
		}

		/// <summary>
		/// Clears names from all checked items.
		/// </summary>
		public async Task ClearAllNames() {
			var items = RegistrationCandidates.ReadOnly
				.Where(f => f.IsSelected)
				.ToReadOnly();
			await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
				foreach (var itm in items) {
					itm.L1Media.Name = null;
				}
			});
		}

		/// <summary>
		/// Checks all media.
		/// </summary>
		public async Task CheckAll() {
			// Each IsSelected change passes through HandleRegistrationPropertyChanged, which
			// throttles the resulting revalidation instead of validating once per item.
			var items = RegistrationCandidates.ReadOnly;
			await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
				foreach (var itm in items) {
					itm.IsSelected = true;
				}
			});
		}

		/// <summary>
		/// Unchecks all media.
		/// </summary>
		public async Task UncheckAll() {
			var items = RegistrationCandidates.ReadOnly;
			await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
				foreach (var itm in items) {
					itm.IsSelected = false;
				}
			});
		}

		/// <summary>
		/// Checks all selected media.
		/// </summary>
		public async Task CheckSelected() {
			// Checks the highlighted rows; other candidates keep their check state.
			var items = SelectedRegistrationCandidates.ReadOnly;
			await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
				foreach (var itm in items) {
					itm.IsSelected = true;
				}
			});
		}

		/// <summary>
		/// Unchecks all selected media.
		/// </summary>
		public async Task UncheckSelected() {
			var items = SelectedRegistrationCandidates.ReadOnly;
			await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
				foreach (var itm in items) {
					itm.IsSelected = false;
				}
			});
		}

		/// <summary>
		/// Edits the IDs of the selected records.
		/// </summary>
		public Task EditSelectedIds() {
			// The dialog edits the L1 media of the highlighted rows. ID edits turn off the
			// dialog's own ID validation, while name edits leave it on.
			var vm = _editIdNameDialogModel.Invoke(CaseContext);
			vm.Items = SelectedRecords;
			vm.Field = MediaRegistration.IdProvider;
			vm.SuppressIDValidation = true;
			return vm.ShowDialog();
		}

		public Task EditSelectedNames() {
			var vm = _editIdNameDialogModel.Invoke(CaseContext);
			vm.Items = SelectedRecords;
			vm.Field = MediaRegistration.NameProvider;
			return vm.ShowDialog();
		}

		/// <summary>
		/// Edits the IDs of all checked records.
		/// </summary>
		public Task EditAllIds() {
			var vm = _editIdNameDialogModel.Invoke(CaseContext);
			// Works on every checked candidate rather than on the highlighted rows.
			vm.Items = RegistrationCandidates
				.Where(r => r.IsSelected)
				.Select(r => r.L1Media)
				.ToReadOnly();
			vm.Field = MediaRegistration.IdProvider;
			vm.SuppressIDValidation = true;
			return vm.ShowDialog();
		}

		public Task EditAllNames() {
			var vm = _editIdNameDialogModel.Invoke(CaseContext);
			vm.Items = RegistrationCandidates
				.Where(r => r.IsSelected)
				.Select(r => r.L1Media)
				.ToReadOnly();
			vm.Field = MediaRegistration.NameProvider;
			return vm.ShowDialog();
		}

		/// <summary>
		/// Updates the tri-state field and notifies IsAllChecked without going through its setter.
		/// Reflecting a partial check therefore never checks or unchecks all items.
		/// </summary>
		protected void SetAllCheckedStatus(bool? isAllChecked) {
			if (!Notifier.SetProperty(ref _isAllChecked, isAllChecked, out _, true, nameof(SetAllCheckedStatus)))
				return;
			OnPropertyChanged(nameof(IsAllChecked));
		}

		protected override Task OnCancelResult() {
			_prepareRegsOp.CancelAllTokens();
			_resetNameIdsOp.CancelAllTokens();
			_validateOp.CancelAllTokens();
			return base.OnCancelResult();
		}

		/// <summary>
		/// Saves the Bates, delimiter and occurrence choices to app settings, where OnViewAppeared
		/// reads them back next time. It then exposes the checked candidates through Registrations.
		/// The custom delimiter is stored as its single character.
		/// </summary>
		protected override Task OnYesResult() {
			var registrations = RegistrationCandidates.ReadOnly
				.Where(f => f.IsSelected)
				.ToReadOnly();
			var regSettings = OblaRoContext.AppSettings.MediaRegistration;
			regSettings.FilenamesAreBates = ArePageFilenamesBatesNumbers;
			// When no option is selected, the previously saved delimiter is kept.
			regSettings.Delimiter = SelectedDelimiter?.Value 
				?? regSettings.Delimiter;
			regSettings.DelimiterOccurrence = DelimiterOccurrence;
			regSettings.CustomDelimiter = new string(CustomDelimiterChar, 1);

			Registrations = registrations;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Cancels any processing, reset or validation still running. It refuses when nothing is
		/// checked or the last validation counted errors, and otherwise defers to ResolveConflicts.
		/// Cancellation ends in false quietly; any other exception is logged and also ends in
		/// false.
		/// </summary>
		protected override async Task<bool> ValidateYesResult() {
			try {
				_prepareRegsOp.CancelAllTokens();
				_resetNameIdsOp.CancelAllTokens();
				_validateOp.CancelAllTokens();
				IsValidating = true;
				var selectedRegs = RegistrationCandidates.ReadOnly
					.Where(f => f.IsSelected)
					.ToReadOnly();
				try {
					if (selectedRegs.Count == 0) {
						await NavigationService.ShowWarningDialog(
							Resources.MediaRegistration_ErrorNoMedia,
							Resources.MediaRegistration_TitleError,
							false
						);
						return false;
					}
					else if (ErrorCount > 0) {
						await NavigationService.ShowWarningDialog(
							Resources.MediaRegistration_ErrorInvalidMedia,
							Resources.MediaRegistration_TitleError,
							false
						);
						return false;
					}
					if (!await ResolveConflicts(selectedRegs)) {
						return false;
					}
				}
				finally {
					IsValidating = false;
				}

				return true;
			}
			catch (OperationCanceledException) { }
			catch (Exception e) {
				Log.Handle(e, LogAspect.Media_Registration);
			}

			return false;
		}

		protected override void OnViewAppeared() {
			base.OnViewAppeared();

			try {
				// Settings are applied with validation suspended, and the registrar's ID cache is
				// cleared first. The delimiter setters start ResetIdsAndNames, whose validation
				// returns early if it runs while the counter is still raised.
				_suppressValidation++;
				Registrar.ClearIdCache();

				var regSettings = OblaRoContext.AppSettings.MediaRegistration;
				var customDelimiter = regSettings.CustomDelimiter;
				// Only the first character of the saved custom delimiter is used; a missing or
				// empty value falls back to an underscore.
				CustomDelimiterValue = customDelimiter is { Length: > 0 } 
					? customDelimiter.Substring(0, 1) 
					: "_";
				SelectedDelimiterValue = regSettings.Delimiter;
				ArePageFilenamesBatesNumbers = regSettings.FilenamesAreBates;
				DelimiterOccurrence = regSettings.DelimiterOccurrence;
				UpdateMediaCount(0, 0);
			}
			finally {
				_suppressValidation--;
			}

			// Processing starts without being awaited, and any fault is logged through
			// HandleFaulted.
			PrepareRegistrations().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Cancels outstanding work and empties both the stored Bates conflicts and the candidate
		/// list.
		/// </summary>
		protected override void OnViewClosed() {
			base.OnViewClosed();
			_prepareRegsOp.CancelAllTokens();
			_resetNameIdsOp.CancelAllTokens();
			_validateOp.CancelAllTokens();
			_batesConflicts.Clear();
			RegistrationCandidates.Clear();
		}
		
		protected override IContextualMenuViewModel CreateContextualMenuModel() {
			return _contextMenuModelFactory.Invoke(this);
		}

		private async Task PrepareRegistrations() {
			try {
				// Runs the internal work under a token from the processing operation; cancellation
				// ends quietly.
				using var token = _prepareRegsOp.CreateToken(true);
				await token.Run(PrepareRegistrationsInternal, ExecutionHint.None, 100);
			}
			catch (OperationCanceledException) { }
		}

		private async Task PrepareRegistrationsInternal(IExecutionStatus status) {
			var cancelToken = status.CancellationToken;
			try {
				// Validation stays suspended while PrepareRegistration changes items. It runs once
				// afterwards, and only if processing was not cancelled.
				_suppressValidation++;
				var allRegistrations = RegistrationCandidates.ReadOnly;
				if (cancelToken.IsCancellationRequested 
						|| allRegistrations.Count == 0) {
					return;
				}

				status.Message = "Processing...";
				IsLoading = true;
				IsValidating = true;
				Log.Info("Processing " + "items".ToQuantity(allRegistrations.Count) + " for adding media.",
					LogAspect.Media_Registration);

				// Keeps the list sorted by status while items are processed.
				RegistrationCandidates.Sorter = MediaRegistrationStatusComparer.Compare;
				PercentProcessed = 0;
				UpdateMediaCount(0, allRegistrations.Count);
				var pageCount = 0;
				var itemCount = 0;

				foreach (var reg in allRegistrations) {
					cancelToken.ThrowIfCancellationRequested();
					// Each item gets an equal share of overall progress: with 4 items, each item's
					// status covers a quarter.
					var itemStatus = status.ToRange(1f / allRegistrations.Count);
					CaseContext.MediaRegistrar.PrepareRegistration(reg, itemStatus);
					// An item with no known page count adds zero to the running page total.
					pageCount += reg.PageCount ?? 0;
					itemCount++;
					UpdateMediaCount(pageCount, allRegistrations.Count);
					// Progress is the fraction of items done: after the 3rd of 4 items it is 0.75.
					// Min keeps it at most 1.
					var percentProcessed = Math.Min(1f, itemCount / (float)allRegistrations.Count);
					PercentProcessed = percentProcessed;
					status.PercentComplete = percentProcessed;
				}

				cancelToken.ThrowIfCancellationRequested();
				PercentProcessed = 1;
				IsLoading = false;
			}
			catch (OperationCanceledException) {
				// A cancelled run logs and returns without reaching the validation step.
				Log.Info("Add media cancelled while adding files.", LogAspect.Media_Registration);
				return;
			}
			finally {
				_suppressValidation--;
			}

			if (!cancelToken.IsCancellationRequested) {
				await ValidateRegistrations();
			}
		}

		/// <summary>
		/// Re-derives every candidate's ID and name, checked or not, from the current delimiter
		/// character and occurrence. The work runs on the main thread with validation suspended and
		/// is followed by one validation. Cancellation ends quietly.
		/// </summary>
		private async Task ResetIdsAndNames() {
			try {
				await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
					using var token = _resetNameIdsOp.CreateToken(true);
					try {
						var allRegistrations = RegistrationCandidates.ReadOnly;
						var delimiter = DelimiterValue;
						var occurrence = DelimiterOccurrence;
						_suppressValidation++;
						foreach (var reg in allRegistrations) {
							token.ThrowIfCancellationRequested();
							reg.ResetIdAndName(delimiter, occurrence);
						}
					}
					finally {
						_suppressValidation--;
					}
				});
				await ValidateRegistrations();
			}
			catch (OperationCanceledException) { }
		}

		/// <summary>
		/// Builds the count text. With 12 pages and 3 documents it joins the page quantity, " in "
		/// and the document quantity; with 0 pages only the document quantity appears. Both
		/// quantities use N0 formatting, so large counts get group separators.
		/// </summary>
		private void UpdateMediaCount(int pageCount, int documentCount) {
			var mediaCount = string.Empty;
			if (pageCount > 0) {
				var pageCountText = Resources.MediaRegistration_RegistrationDialog_CountPage
					.ToQuantity(pageCount, "N0");
				mediaCount += pageCountText + " in ";
			}

			var documentCountText = Resources.MediaRegistration_RegistrationDialog_CountDocument
				.ToQuantity(documentCount, "N0");
			mediaCount += documentCountText;

			MediaCount = mediaCount;
		}
		
		private async Task<bool> ValidateRegistrations() {
			// Returns true at once while suspended. Otherwise it first sets the tri-state check
			// box: 5 candidates with 2 checked gives null, and an empty list counts as all
			// checked. With nothing checked, it skips the registrar, but the finally still
			// refreshes the counts, giving ErrorCount 0 and a true result.
			if (IsValidationSuspended) {
				return true;
			}

			var allRegistrations = RegistrationCandidates.ToReadOnly();
			var selectedRegistrations = allRegistrations
				.Where(f => f.IsSelected)
				.ToReadOnly();
			try {
				_suppressValidation++;
				IsValidating = true;
				if (allRegistrations.Count == selectedRegistrations.Count) {
					SetAllCheckedStatus(true);
				}
				else if (selectedRegistrations.Count > 0) {
					SetAllCheckedStatus(null);
				}
				else {
					SetAllCheckedStatus(false);
				}

				if (selectedRegistrations.Count == 0) {
					return true;
				}

				await Task.Delay(100);

				// Sorting is off while statuses change and is restored in the finally.
				RegistrationCandidates.Sorter = null;
				using (var token = _validateOp.CreateToken(true)) {
					await token.Run(async t => {

						_ = allRegistrations.Where(f => f.IsFileValid).ToList();

						foreach (var r in selectedRegistrations) {
							// Each checked item keeps only its fatal file error bits and is marked
							// Processing, so warning and conflict bits from earlier runs don't
							// carry over.
							r.Status = (r.Status & MediaRegistrationStatus.FatalFileErrorMask) | MediaRegistrationStatus.Processing;
						}
						_batesConflicts.Clear();
						// Bates numbers are checked only when page filenames are treated as Bates
						// numbers and ValidateBates is on. The reported conflicts are kept for
						// ResolveConflicts.
						if (ArePageFilenamesBatesNumbers && ValidateBates) {
							_batesConflicts.AddRange(await Registrar.ValidateBatesNumbers(selectedRegistrations, t.CancellationToken));
						}

						await Registrar.ValidateL1Ids(selectedRegistrations, t.CancellationToken);

						// An item still exactly Processing gained no flag and becomes Ok; any
						// other item just drops the Processing bit. This pass also covers
						// unchecked items, which keep their earlier status without Processing.
						foreach (var reg in allRegistrations) {
							t.ThrowIfCancellationRequested();
							if (reg.Status == MediaRegistrationStatus.Processing) {
								reg.Status = MediaRegistrationStatus.Ok;
							}
							else {
								reg.Status &= ~MediaRegistrationStatus.Processing;
							}
						}
					}, ExecutionHint.None, 0);
				}
			}
			catch (OperationCanceledException) { }
			finally {
				// Counts are recomputed even after cancellation. The page total sums Count over
				// checked documents only. HasPageFiles is true when any checked document does not
				// share its file.
				var selectedDoc = selectedRegistrations
					.Where(f => f.L1Media.MediaType == MediaType.Document)
					.ToList();
				var totalPageCount = selectedDoc
					.Sum(f => f.Count) ?? 0;
				UpdateMediaCount(totalPageCount, selectedRegistrations.Count);
				ErrorCount = selectedRegistrations
					.Count(f => (f.Status & 
						MediaRegistrationStatus.FatalErrorMask) != 0);
				WarningCount = selectedRegistrations
					.Count(f => (f.Status & 
						MediaRegistrationStatus.WarningMask) != 0);
				HasPageFiles = selectedDoc
					.Any(fo => !fo.L1Media.IsFileShared);

				_suppressValidation--;
				IsValidating = false;

				// Setting the sorter to null first makes the final assignment a change from null
				// rather than a repeat of the same comparer.
				RegistrationCandidates.Sorter = null;
				RegistrationCandidates.Sorter = MediaRegistrationStatusComparer.Compare;
			}

			// Uses the count computed in the finally, so a cancelled run still reports on the
			// statuses it left behind.
			return ErrorCount == 0;
		}

		/// <summary>
		/// Considers only the given registrations that carry warning bits; with none, it returns
		/// true without any dialog. Otherwise the Bates dialog, each ID dialog and a final
		/// confirmation must all end in Yes, and any other answer returns false.
		/// </summary>
		protected async Task<bool> ResolveConflicts(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default) {
			var regsWithWarnings = registrations
				.Where(f => (f.Status & MediaRegistrationStatus.WarningMask) != 0)
				.ToList();
			var idConflictWithExistingMedia = regsWithWarnings
				.Where(f => (f.Status & MediaRegistrationStatus.IdConflictWithExisting) != 0)
				.ToList();
			var batesConflicts = regsWithWarnings
				.Where(f => (f.Status & MediaRegistrationStatus.BatesConflict) != 0)
				.ToList();

			if (regsWithWarnings.Count == 0) {
				return true;
			}

			if (batesConflicts.Count > 0) {
				var vm = _batesConflictModelFactory();
				// Lists the Bates numbers stored by the last validation, not numbers taken from
				// the registrations passed in.
				vm.BatesNumbers.SetItems(_batesConflicts.ToReadOnly(), token);
				if (await vm.ShowDialog() != DialogResult.Yes) {
					return false;
				}
			}

			if (idConflictWithExistingMedia.Count > 0) {
				// Once the user ticks ApplyToAll, that answer is reused for every later conflict
				// without showing the dialog again.
				IdConflictAlertConflictResult? applyToAllIdConflicts = null;
				// For each conflict
				foreach (var reg in idConflictWithExistingMedia) {
					IdConflictAlertConflictResult? conflictResolution = applyToAllIdConflicts;
					token.ThrowIfCancellationRequested();

					// If we do not pre-define a resolution result show the id conflict dialog
					if (!conflictResolution.HasValue) {
						var vm = _idConflictModelFactory();
						vm.Barcode = reg.L1Media.Id ?? string.Empty;
						if (await vm.ShowDialog() != DialogResult.Yes) {
							return false;
						}
						conflictResolution = vm.ConflictResult;

						if (vm.ApplyToAll) {
							applyToAllIdConflicts = conflictResolution;
						}
					}
					// Maps the dialog's choice to the method the registration will use; a result
					// outside the three handled values throws.
					reg.ConflictResolutionMethod = conflictResolution switch {
						IdConflictAlertConflictResult.KeepBoth =>
							MediaRegistrationConflictResolutionMethod.AddAndAutoUpdateId,
						IdConflictAlertConflictResult.ReplaceAndDiscardAssociatedRecords =>
							MediaRegistrationConflictResolutionMethod.ReplaceAndDeleteAssociatedRecords,
						IdConflictAlertConflictResult.ReplaceAndKeepAssociatedRecords =>
							MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords,
						_ => throw new ArgumentOutOfRangeException(nameof(registrations)),
					};
				}
			}

			// Double confirm that the the user wants to proceed
			var dlg = NavigationService.CreateMessageDialog();
			dlg.Icon = MessageBoxIcon.Question;
			dlg.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
			dlg.Configure(Resources.MediaRegistration_ConflictsResolved_DoYouWantToProceed,
				Resources.MediaRegistration_TitleAddMedia,
				Resources.Caption_Continue,
				Resources.Caption_Cancel);
			return await dlg.ShowDialog() == DialogResult.Yes;
		}

		private void OnWarningCountChanged() {
			// Switches the Yes caption to the resolve-conflicts text while warnings exist; null or
			// zero warnings give the continue caption.
			if (WarningCount > 0) {
				YesOkCaption = Resources.MediaRegistration_RegistrationDialog_ResolveConflictsCaption;
			}
			else {
				YesOkCaption = Resources.MediaRegistration_RegistrationDialog_ContinueCaption;
			}
			OnPropertyChanged(nameof(HasWarnings));
			OnPropertyChanged(nameof(HasWarningsAndIsNotLoadingOrValidating));
		}

		private void OnRegistrationChanged() {
			if (IsValidationSuspended) {
				return;
			}

			// Starts validation without awaiting it, and any fault is logged.
			ValidateRegistrations().HandleFaulted(LogAspect.Media_Registration);
		}

		private void HandleRegistrationPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (IsValidationSuspended) {
				return;
			}

			// Only check-state changes trigger revalidation. Other property changes, such as
			// Status written during validation, are ignored.
			if (e.PropertyName == nameof(OblaRo.Models.MediaRegistration.IsSelected)) {
				Notifier.InvokeThrottled(OnRegistrationChanged, 250, true);
			}
		}

		private void HandleRegistrationRecordChanged(object sender, EventArgs e) {
			if (IsValidationSuspended) {
				return;
			}

			// Any barcode change on a candidate's L1 media leads to a throttled revalidation.
			Notifier.InvokeThrottled(OnRegistrationChanged, 250, true);
		}
		
		private void HandleRegistrationCandidatesItemsChanged(object sender,
				CollectionChangeEventArgs<OblaRo.Models.MediaRegistration> e) {
			// Keeps one subscription per listed item: handlers are detached from removed items
			// before they are attached to added ones.
			foreach (var reg in e.Removed) {
				reg.PropertyChanged -= HandleRegistrationPropertyChanged;
				reg.L1Media.BarcodeChanged -= HandleRegistrationRecordChanged;
			}

			foreach (var reg in e.Added) {
				reg.PropertyChanged += HandleRegistrationPropertyChanged;
				reg.L1Media.BarcodeChanged += HandleRegistrationRecordChanged;
			}
		}

		private void OnArePageFilenamesBatesNumbersChanged() {
			// For each document candidate that has its own files, sets each page's Bates number
			// from its filename without extension, so ABC0001.tif gives ABC0001, or clears it when
			// the option is off. It revalidates only if the last validation found page files among
			// the checked documents.
			foreach (var doc in RegistrationCandidates.ReadOnly
					.Where(f => f.L1Media.MediaType == MediaType.Document && !f.L1Media.IsFileShared).ToReadOnly()) {
				foreach (var file in doc.L2Media) {
					if (!ArePageFilenamesBatesNumbers) {
						file.BatesNumber = null;
					}
					else {
						file.BatesNumber = Path.GetFileNameWithoutExtension(file.Filename);
					}
				}
			}
			
			if (HasPageFiles) {
				ValidateRegistrations().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		private void OnCombineFolderedByIdChanged() {
			// With no candidates, it returns before the setting is saved. With no foldered
			// candidates, it returns right after saving it.
			if (RegistrationCandidates.Count == 0) {
				return;
			}

			// Saves the choice, then rebuilds folder-sourced candidates. The distinct parent
			// folders of their child source paths become new registrations: children x/a.pdf and
			// x/b.pdf give one registration for x. These replace the foldered items, and the whole
			// list is processed again.
			var combineAsL1 = CombineFolderedMediaByID;
			AppSettings.MediaRegistration.CombineFolderedMediaAsL1 = combineAsL1;
			var regCandidates = RegistrationCandidates.ToList();
			var foldered = regCandidates.Where(f => f.IsSourceFoldered).ToList();
			if (foldered.Count == 0) {
				return;
			}

			var foldersOfFoldered = foldered
				.Select(f => f.ChildSourcePaths)
				.WhereNotNull()
				.SelectMany(f => f)
				.Select(f => Path.GetDirectoryName(f))
				.Distinct()
				.ToReadOnly();
			var newParents = Registrar.CreateRegistrations(foldersOfFoldered);

			regCandidates.RemoveEach(foldered);
			regCandidates.AddRange(newParents);
			RegistrationCandidates.SetItems(regCandidates.AsReadOnlyArray());

			PrepareRegistrations().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		private void SelectedRegistrationCandidates_ItemsChanged(object sender, 
				CollectionChangeEventArgs<OblaRo.Models.MediaRegistration> e) {
			// Lets bindings re-read HasSelectedRegistrationCandidates whenever the highlighted
			// rows change.
			OnPropertyChanged(nameof(HasSelectedRegistrationCandidates));
		}

		private bool IsValidationSuspended => _suppressValidation > 0;
		private IMediaRegistrar Registrar => CaseContext.MediaRegistrar;
		public ObservableList<MediaRegistration> RegistrationCandidates { get; }
		/// <summary>
		/// L1 media of the highlighted rows, handed to the edit dialogs for selected rows.
		/// </summary>
		private IReadOnlyArray<IL1MediaWithFile> SelectedRecords =>
			SelectedRegistrationCandidates.SelectToReadOnly(c => c.L1Media);
		public IMediaContext MediaContext { get; }

		public char CustomDelimiterChar {
			// First character of the custom value, or an underscore when the value is empty.
			get => CustomDelimiterValue is { Length: > 0 }
					? CustomDelimiterValue[0] : '_';
		}

		public string CustomDelimiterValue {
			get => _customDelimiterValue;
			set {
				// Reduces input to one character. If a longer entry still contains the old value,
				// the new part is kept: old _ and input _# give #. Otherwise the last character is
				// kept, so ab gives b, and empty input becomes _.
				if (value.Length > 1) {
					var oldText = _customDelimiterValue;
					if (value != oldText && value.Contains(oldText)) {
						var withoutOld = value.Replace(oldText, "");
						if (withoutOld.Length > 0) {
							value = withoutOld;
						}
					}

					if (value.Length > 1) {
						value = new string(value[value.Length - 1], 1);
					}
				}

				if (value.Length == 0) {
					value = "_";
				}

				if (!Notifier.SetProperty(ref _customDelimiterValue, value, out _, true, nameof(CustomDelimiterValue)))
					return;
				// Switching to Custom resets IDs and names through SelectedDelimiter's setter. The
				// direct reset is needed only when Custom was already selected.
				if (SelectedDelimiterValue != RegistrationDelimiter.Custom) {
					SelectedDelimiterValue = RegistrationDelimiter.Custom;
				}
				else {
					TaskExtensions.HandleFaulted(ResetIdsAndNames(), LogAspect.Tasks_BackgroundOperation);
				}
				OnPropertyChanged(nameof(DelimiterLabel));
				OnPropertyChanged(nameof(DelimiterValue));
				OnPropertyChanged(nameof(CustomDelimiterValue));
			}
		}

		public IReadOnlyArray<Option<RegistrationDelimiter>> Delimiters { get; }
		public Option<RegistrationDelimiter> CustomDelimiter { get; }
		public IReadOnlyArray<MediaRegistration> Registrations { get; private set; }
		public ObservableList<MediaRegistration> SelectedRegistrationCandidates { get; }
		
		public bool IsLoading {
			get => _isLoading;
			set {
				// A real change also notifies the combined flags that depend on loading state.
				if (Notifier.SetProperty(ref _isLoading, value, nameof(IsLoading))) {
					OnPropertyChanged(nameof(IsLoadingOrValidating));
					OnPropertyChanged(nameof(HasErrorsAndIsNotLoadingOrValidating));
					OnPropertyChanged(nameof(HasWarningsAndIsNotLoadingOrValidating));
				}
			}
		}

		public bool IsValidating {
			get => _isValidating;
			set {
				if (Notifier.SetProperty(ref _isValidating, value, nameof(IsValidating))) {
					OnPropertyChanged(nameof(IsLoadingOrValidating));
					OnPropertyChanged(nameof(HasErrorsAndIsNotLoadingOrValidating));
					OnPropertyChanged(nameof(HasWarningsAndIsNotLoadingOrValidating));
				}
			}
		}

		public bool IsLoadingOrValidating {
			// Computed from the two backing fields.
			get { return _isValidating || _isLoading; }
			set { return; }
		}

		public bool HasPageFiles {
			get => _hasPageFiles;
			set => Notifier.SetProperty(ref _hasPageFiles, value, nameof(HasPageFiles));
		}

		public bool ArePageFilenamesBatesNumbers {
			get => _arePageFilenamesBatesNumbers;
			set {
				// A real change rewrites page Bates numbers through
				// OnArePageFilenamesBatesNumbersChanged.
				if (Notifier.SetProperty(ref _arePageFilenamesBatesNumbers, value, nameof(ArePageFilenamesBatesNumbers))) {
					OnArePageFilenamesBatesNumbersChanged();
				}
			}
		}

		public bool ValidateBates {
			get => _validateBates;
			set => Notifier.SetProperty(ref _validateBates, value, nameof(ValidateBates));
		}

		public Option<RegistrationDelimiter> SelectedDelimiter {
			get => _selectedDelimiter;
			set {
				// A real change resets IDs and names in the background, then refreshes every
				// option's IsSelected and the derived delimiter properties.
				if (!Notifier.SetProperty(ref _selectedDelimiter, value, out _, true, nameof(SelectedDelimiter))) 
					return;

				TaskExtensions.HandleFaulted(ResetIdsAndNames(), LogAspect.Tasks_BackgroundOperation);
				CustomDelimiter.RaiseIsSelectedPropertyChanged();
				foreach (var delim in Delimiters) {
					delim.RaiseIsSelectedPropertyChanged();
				}
				OnPropertyChanged(nameof(HasCustomDelimiter));
				OnPropertyChanged(nameof(SelectedDelimiterValue));
				OnPropertyChanged(nameof(DelimiterLabel));
				OnPropertyChanged(nameof(DelimiterValue));
				OnPropertyChanged(nameof(SelectedDelimiter));
			}
		}

		public string DelimiterLabel {
			get {
				if (SelectedDelimiterValue == RegistrationDelimiter.Custom) {
					var customVal = CustomDelimiterValue;
					return !string.IsNullOrEmpty(customVal) ? customVal : "_";
				}

				return SelectedDelimiter?.Name ?? RegistrationDelimiter.None.ToString();
			}
		}

		public RegistrationDelimiter SelectedDelimiterValue {
			// Reads None when nothing is selected. Writing Custom picks the custom option, and
			// other values pick the matching listed option. A value with no listed match leaves
			// the selection unchanged.
			get => SelectedDelimiter?.Value ?? RegistrationDelimiter.None;
			set {
				if (value == RegistrationDelimiter.Custom) {
					SelectedDelimiter = CustomDelimiter;
				} else {
					var delim = Delimiters.FirstOrDefault(s => s.Value == value);
					if (delim != null)
						SelectedDelimiter = delim;
				}
			}
		}

		public char? DelimiterValue {
			get {
				// Maps the selection to the character used for splitting: None gives null, Hyphen
				// gives '-', Custom gives its character, and Space or any other value gives ' '.
				return SelectedDelimiterValue switch {
					RegistrationDelimiter.None => null,
					RegistrationDelimiter.Hyphen => '-',
					RegistrationDelimiter.Custom => CustomDelimiterChar,
					_ => ' ',
				};
			}
			set {
				if (value == null) {
					SelectedDelimiterValue = RegistrationDelimiter.None;
				} else  {
					switch (value.Value) {
						case ' ':
							SelectedDelimiterValue = RegistrationDelimiter.Space;
							break;
						case '-':
							SelectedDelimiterValue = RegistrationDelimiter.Hyphen;
							break;
						// Any other character is stored as the custom value before Custom is
						// selected.
						default:
							CustomDelimiterValue = new string(value.Value, 1);
							SelectedDelimiterValue = RegistrationDelimiter.Custom;
							break;
					}
				}
			}
		}

		public bool HasCustomDelimiter => SelectedDelimiter?.Value == RegistrationDelimiter.Custom;

		public int DelimiterOccurrence {
			get => _delimiterOccurrence;
			set {
				// A real change resets IDs and names in the background.
				if (!Notifier.SetProperty(ref _delimiterOccurrence, value, out _, true, nameof(DelimiterOccurrence)))
					return;
				TaskExtensions.HandleFaulted(ResetIdsAndNames(), LogAspect.Tasks_BackgroundOperation);
				OnPropertyChanged(nameof(DelimiterLabel));
				OnPropertyChanged(nameof(DelimiterValue));
				OnPropertyChanged(nameof(DelimiterOccurrence));
			}
		}

		public string MediaCount {
			get => _mediaCount;
			set => Notifier.SetProperty(ref _mediaCount, value, nameof(MediaCount));
		}

		public int? ErrorCount {
			get => _errorCount;
			set {
				// Dependent properties are notified on every assignment, whether or not the value
				// changed.
				Notifier.SetProperty(ref _errorCount, value, nameof(ErrorCount));
				OnPropertyChanged(nameof(IsLoadingOrValidating));
				OnPropertyChanged(nameof(HasErrors));
				OnPropertyChanged(nameof(HasErrorsAndIsNotLoadingOrValidating));
			}
		}

		public int? WarningCount {
			get => _warningCount;
			set {
				if (Notifier.SetProperty(ref _warningCount, value, nameof(WarningCount))) {
					OnWarningCountChanged();
				}
			}
		}

		/// <summary>
		/// Stays false while loading, whatever the count, and a null count also gives false;
		/// HasWarnings follows the same rule.
		/// </summary>
		public bool HasErrors => !IsLoading
			? ErrorCount is > 0
			: false;

		public bool HasWarnings => !IsLoading
			? WarningCount is > 0
			: false;

		public bool HasErrorsAndIsNotLoadingOrValidating => HasErrors && !IsLoadingOrValidating;

		public bool HasWarningsAndIsNotLoadingOrValidating => HasWarnings && !IsLoadingOrValidating;

		public double PercentProcessed {
			get => _percentProcessed;
			set => Notifier.SetProperty(ref _percentProcessed, value, nameof(PercentProcessed));
		}

		public bool HasSelectedRegistrationCandidates => SelectedRegistrationCandidates.Count > 0;

		public bool CombineFolderedMediaByID {
			get => _combineFolderedMediaByID;
			set {
				// The rebuild runs on every assignment, even when the value is the same.
				Notifier.SetProperty(ref _combineFolderedMediaByID, value, nameof(CombineFolderedMediaByID));
				OnCombineFolderedByIdChanged();
			}
		}

		public bool? IsAllChecked {
			get => _isAllChecked;
			set {
				// Clicking from the mixed (null) state always yields true, and a null value
				// otherwise becomes false. A real change then checks or unchecks every candidate
				// in the background.
				if (!_isAllChecked.HasValue) {
					value = true;
				}
				if (!value.HasValue) {
					value = false;
				}
				if (!Notifier.SetProperty(ref _isAllChecked, value, out _, true, nameof(IsAllChecked)))
					return;

				if (!(value ?? false))
					TaskExtensions.HandleFaulted(UncheckAll(), LogAspect.Tasks_BackgroundOperation);
				else if (value ?? false)
					TaskExtensions.HandleFaulted(CheckAll(), LogAspect.Tasks_BackgroundOperation);
				OnPropertyChanged(nameof(IsAllChecked));
			}
		}
	}

}
