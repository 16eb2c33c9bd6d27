/*
 * Drives the dialog where the user builds an ordered list of objection report columns, chooses an
 * output file type and a designation arrangement, and confirms before the report is made. Column
 * view models come from a factory and are initialized before they enter Columns. Each change to
 * Columns runs a handler that rebuilds the designation and objection lists and fills missing links
 * between columns. On Yes, validation checks which column kinds are present and runs each column's
 * own check. It then writes the links back as indexes, builds report elements from the script
 * records and asks the user to confirm any remarks that matched nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.ViewModels.Reporting
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IObjectionReportViewModel))]
	public class ObjectionReportViewModel
		: ReportViewModelBase<ObjectionReportSettings>,
		  IObjectionReportViewModel
	{
		/// <summary>
		/// Builds a column view model from a column model and this dialog; used both by AddColumn
		/// and when columns are restored from settings.
		/// </summary>
		private readonly Func<ObjectionReportColumn, IObjectionReportViewModel, IObjectionReportColumnViewModel> _itemFactory;
		/// <summary>
		/// Called once per validation that finds unmatched remarks, so each confirmation gets a new
		/// status dialog.
		/// </summary>
		private readonly Func<IFileStatusViewModel>                                                              _fileErrorFactory;
		private          IObjectionReportColumnViewModel                                                         _selectedColumn;
		private          bool                                                                                    _showAdvancedOptions;
		/// <summary>
		/// Stays unset until the background load in OnViewAppearing picks an arrangement from the
		/// list.
		/// </summary>
		private          Option<DesignationArrangement>                                                          _selectedDesignationArrangement;

		public ObjectionReportViewModel(
			ICaseContext                                                                                    caseContext,
			Func<ObjectionReportColumn, IObjectionReportViewModel, IObjectionReportColumnViewModel>         itemFactory,
			Func<IFileStatusViewModel>                                                                      fileErrorFactory,
			ITranscriptToolkit                                                                              transcriptToolkit,
			IViewModelContext                                                                               viewModelContext
		) : base(caseContext, viewModelContext)
		{
			_itemFactory     = itemFactory;
			_fileErrorFactory = fileErrorFactory;
			TranscriptToolkit = transcriptToolkit;

			DisplayName     = "Create Objection Report";
			YesOkCaption    = "Create Report";

			FileTypes.SetItems(
				ReadOnlyArray.AsReadOnlyArray(new []
				{
					Option.Create("Microsoft Excel (.xlsx)", FileType.Xlsx),
					Option.Create("Microsoft Word (.docx)",  FileType.Docx),
					Option.Create("PDF",                     FileType.Pdf)
				})
			);

			SelectedFileType = FileTypes[0];

			// Columns and DesignationArrangements are filled inside the background task in
			// OnViewAppearing, and the other two lists are rebuilt by the ItemsChanged handler
			// that this fill triggers.
			this.SetViewSynchronizationEnabled(Columns,               true);
			this.SetViewSynchronizationEnabled(DesignationColumns,    true);
			this.SetViewSynchronizationEnabled(ObjectionColumns,      true);
			this.SetViewSynchronizationEnabled(DesignationArrangements, true);
		}


		// ***** Public Properties

		public ObservableList<DesignationsColumn> DesignationColumns    { get; } = new ObservableList<DesignationsColumn>();
		/// <summary>
		/// Derived from Columns by Columns_ItemsChanged and replaced on every change, so edits made
		/// here directly would be overwritten.
		/// </summary>
		public ObservableList<ObjectionsColumn>   ObjectionColumns      { get; } = new ObservableList<ObjectionsColumn>();
		public ObservableList<IObjectionReportColumnViewModel> Columns  { get; } = new ObservableList<IObjectionReportColumnViewModel>();

		public ObservableList<Option<DesignationArrangement>> DesignationArrangements { get; } = new ObservableList<Option<DesignationArrangement>>();

		public Option<DesignationArrangement> SelectedDesignationArrangement
		{
			get => _selectedDesignationArrangement;
			set
			{
				// The notification is raised only when SetProperty reports a real change.
				if (Notifier.SetProperty(ref _selectedDesignationArrangement, value, out var oldValue))
					OnPropertyChanged(nameof(SelectedDesignationArrangement));
			}
		}

		public IObjectionReportColumnViewModel SelectedColumn
		{
			get => _selectedColumn;
			set
			{
				// The move and has-selection flags all depend on the selection, so each one is
				// re-announced with it.
				if (Notifier.SetProperty(ref _selectedColumn, value, out var oldValue))
				{
					OnPropertyChanged(nameof(CanMoveSelectedColumnUp));
					OnPropertyChanged(nameof(CanMoveSelectedColumnDown));
					OnPropertyChanged(nameof(HasSelectedColumn));
					OnPropertyChanged(nameof(SelectedColumn));
				}
			}
		}

		public bool HasAnyColumns
			=> Columns.Count > 0;

		public bool HasSelectedColumn
			=> SelectedColumn != null;

		/// <summary>
		/// With three columns, the first one gives Up false and Down true, and the last one gives
		/// Up true and Down false.
		/// </summary>
		public bool CanMoveSelectedColumnUp
			=> HasSelectedColumn && Columns.IndexOf(SelectedColumn) > 0;

		public bool CanMoveSelectedColumnDown
			=> HasSelectedColumn && Columns.IndexOf(SelectedColumn) < Columns.Count - 1;

		public bool ShowAdvancedOptions
		{
			get => _showAdvancedOptions;
			set => Notifier.SetProperty(ref _showAdvancedOptions, value);
		}

		public ITranscriptToolkit TranscriptToolkit { get; }


		// ***** Command Methods

		public async Task AddColumn(ObjectionReportColumnType type)
		{
			// The view model is initialized before it is added, so the ItemsChanged handler only
			// ever sees initialized columns.
			var column = _itemFactory(ObjectionReportColumn.Create(type), this);
			await column.Initialize();
			Columns.Add(column);
			SelectedColumn = column;
		}

		/// <summary>
		/// Removes the selected column if there is one and always leaves the selection empty
		/// afterwards.
		/// </summary>
		public void RemoveSelectedColumn()
		{
			var selectedIndex = SelectedColumn;
			if (selectedIndex is not null)
				Columns.Remove(selectedIndex);

			SelectedColumn = null;
		}

		public void MoveSelectedColumnUp()
		{
			var selectedColumn = SelectedColumn;
			if (selectedColumn is not null)
			{
				// ShiftItems moves the item at this index one step toward the front. The selected
				// object stays the same, so a column at index 2 moves to 1 and stays selected.
				var index = Columns.IndexOf(selectedColumn);
				if (index > 0)
					Columns.ShiftItems(ReadOnlyArray.AsReadOnlyArrayOf(index), -1);
			}
		}

		public void MoveSelectedColumnDown()
		{
			var selectedColumn = SelectedColumn;
			if (selectedColumn is not null)
			{
				var index = Columns.IndexOf(selectedColumn);
				// The last column cannot move further down, so nothing happens when the index is
				// Count - 1.
				if (index < Columns.Count - 1)
					Columns.ShiftItems(ReadOnlyArray.AsReadOnlyArrayOf(index), +1);
			}
		}


		// ***** Protected Methods

		protected override async Task<bool> ValidateYesResult()
		{
			// Each flag records whether at least one column of that kind is present.
			var hasResponses   = Columns.Any(c => c.Item is ResponsesColumn);
			var hasRulings     = Columns.Any(c => c.Item is RulingsColumn);
			var hasDesignation = Columns.Any(c => c.Item is DesignationsColumn);
			var hasObjection   = Columns.Any(c => c.Item is ObjectionsColumn);

			if (!hasDesignation)
			{
				await NavigationService.ShowWarningDialog("Please add at least one designations column.", "Error");
				return false;
			}

			// An objections column is required only when responses or rulings columns exist.
			if (!hasObjection && (hasResponses | hasRulings))
			{
				await NavigationService.ShowWarningDialog("Please add at least one objections column.");
				return false;
			}

			foreach (var col in Columns)
			{
				// Stops at the first column whose own validation fails.
				if (!await col.Validate())
					return false;
			}

			var records = Records.ToReadOnlyWhereOfType<IScriptRecord>();

			var columnsReadOnly = Columns.ReadOnly;
				foreach (var column in columnsReadOnly)
				{
					// Content of each objection-type column is cleared here, before
					// CreateRootElements runs for the records below.
					if (column.Item is ObjectionsColumnBase cb) cb.ClearContent();

					switch (column.Item)
					{
						// Designation columns keep the ids of the highlighters ticked in their
						// view model.
						case DesignationsColumn dc:
							dc.HighlighterIds = column.Highlighters.Where(h => h.IsSelected)
							                          .SelectToArray(v => v.Value.Id)
							                          .AsReadOnlyArray();
							break;

						// Links are saved as positions in the current column order.
						// Columns_ItemsChanged reads these indexes back when the columns are
						// restored from settings.
						case ObjectionsColumn oc:
							var ci = columnsReadOnly.FirstOrDefault(ci => ci.Item == column.ObjectedTo);
							oc.ObjectingToColumnIndex = ReadOnlyArray.IndexOf(columnsReadOnly, ci);
							break;

						case ResponsesColumn rc:
							var ri = columnsReadOnly.FirstOrDefault(ri => ri.Item == column.RespondedTo);
							rc.RespondingToColumnIndex = ReadOnlyArray.IndexOf(columnsReadOnly, ri);
							break;

						// Rulings use the same RespondedTo link as responses, stored in their own
						// index field.
						case RulingsColumn rc:
							var ri2 = columnsReadOnly.FirstOrDefault(ri => ri.Item == column.RespondedTo);
							rc.RulingOnColumnIndex = ReadOnlyArray.IndexOf(columnsReadOnly, ri2);
							break;
					}
				}

			var columns        = columnsReadOnly.SelectToReadOnlyWhereNotNull(c => c.Item);
			var arrangement    = SelectedDesignationArrangement.Value;
			var highlighters   = TranscriptToolkit.Highlighters;
			var repo           = CaseContext.Repository;

			var designatedDepoIds = new List<string>();
			var unused = new List<ObjectionReportUnusedRemark>();
			var designElems = new List<ObjectionReportDesignations>();

			foreach (var scriptRecord in records)
			{
				// For each record, the deposition ids of its elements are collected once and its
				// designation elements are kept for the matching pass below.
				var elems = await ObjectionReportHelper.CreateRootElements(scriptRecord, columns, arrangement, highlighters, repo, TranscriptToolkit);

				designatedDepoIds.AddRange(elems.SelectDistinctToArray(e => e.Deposition.Id));
				designElems.AddRange(elems.OfType<ObjectionReportDesignations>());
			}

				foreach (var e in designElems)
				{
					var range = e.PageLineRange;
					var objs  = e.Objections;

					// For each designation element, this takes the objection columns linked to its
					// designation column, then the responses and rulings linked to each of them.
					// From all of these it gathers remarks with a usage count of zero.
					foreach (var colObj in Columns.Where(c => c.ObjectedTo == e.Column)
					                              .Select(c => c.Item)
					                              .OfType<ObjectionsColumn>())
					{
						// Passing the list built so far skips remarks already gathered for an
						// earlier element; the check compares by reference.
						unused.AddRange(GetUnusedRemarks(colObj, unused));

						foreach (var resp in Columns.Where(c => c.RespondedTo == colObj)
						                            .Select(c => c.Item)
						                            .OfType<ResponsesColumn>())
						{
							unused.AddRange(GetUnusedRemarks(resp, unused));
						}

						foreach (var rule in Columns.Where(c => c.RespondedTo == colObj)
						                            .Select(c => c.Item)
						                            .OfType<RulingsColumn>())
						{
							unused.AddRange(GetUnusedRemarks(rule, unused));
						}
					}
				}

			// The confirmation is shown only when at least one remark went unmatched.
			if (unused.Count > 0)
			{
				var desigs = unused.Any(u => u.IsObjection);
				var objs   = unused.Any(u => u.IsResponse || u.IsRuling);

				// If both flags are true, the wording becomes "designations or objections"; if
				// desigs is false, it is "objections".
				var which  = desigs ? "designations" : "objections";
				if (desigs & objs)
				{
					which += " or objections";
				}

				var message = $"The lines below in the input file(s) could not be matched to {which}.";

				// The ids are deduplicated with the same IdComparer that the Contains check below
				// uses.
				designatedDepoIds.Dedupe(IdComparer.Default);

				// Lists once each the deposition ids of unmatched remarks that belong to no
				// deposition the report designated.
				var transcriptIds = unused
					.Select(u => u.Remark.DepositionId)
					.Where(i => !designatedDepoIds.Contains(i, IdComparer.Default))
					.Distinct(IdComparer.Default)
					.ToList();

				if (transcriptIds.Count > 0)
				{
					message +=
						" Additionally, the following transcript IDs in the input file could not be matched to any of the" +
						" designations in the report:" + Str.Nl2 +
						transcriptIds.Join(Str.Nl, 3);
				}

				message +=
					Str.Nl2 +
					"Do you want to continue? The unmatched items will not be included on the report.";

				var sr = _fileErrorFactory();
				sr.DisplayName  = "Create Objection Report";
				sr.YesOkCaption = "Yes, Continue";
				sr.NoCaption    = "No, Go Back";
				sr.Status       = message;

				// Sorted by file name, then line number, so the user can find the lines in the
				// input files.
				sr.Items        = unused
					.OrderBy(u => u.Filename)
					.ThenBy(u => u.LineNumber)
					.ToReadOnly();

				// This waits for the dialog task until the user chooses. Anything other than Yes
				// keeps this dialog open.
				var rc = await sr.ShowDialog();

				// Only an explicit Yes lets validation go on to the base check.
				if (rc != DialogResult.Yes)
					return false;
			}

			// The base validation runs only after every check above has passed.
			return await base.ValidateYesResult();
		}

		/// <summary>
		/// Wraps content remarks and then error remarks of the column whose usage count is zero,
		/// skipping any remark object already present in allUnused.
		/// </summary>
		private static IEnumerable<ObjectionReportUnusedRemark> GetUnusedRemarks(ObjectionsColumnBase column, IReadOnlyList<ObjectionReportUnusedRemark> allUnused)
		{
			var result = new List<ObjectionReportUnusedRemark>();

			result.AddRange(
				column.Content
					.Where(static c => c.UsageCount == 0)
					.Where(c => !allUnused.Any(u => ReferenceEquals(u.Remark , c)))
					.Select(c => new ObjectionReportUnusedRemark(c, column))
			);

			result.AddRange(
				column.Errors
					.Where(static c => c.UsageCount == 0)
					.Where(c => !allUnused.Any(u => ReferenceEquals(u.Remark, c)))
					.Select(c => new ObjectionReportUnusedRemark(c, column))
			);

			return result;
		}

		protected override Task OnYesResult()
		{
			// Nothing is saved when there are no dialog settings.
			if (DialogSettings is { } s)
			{
				s.Columns = Columns
					.ReadOnly
					.SelectToReadOnlyWhereNotNull(c => c.Item);

				// Reports made from this dialog always set ShowInViewer to false.
				s.ShowInViewer = false;
				// The previous arrangement is kept when nothing is selected.
				s.DesignationArrangement = SelectedDesignationArrangement?.Value ?? s.DesignationArrangement;
			}

			return base.OnYesResult();
		}

		protected override void OnViewAppearing()
		{
			// The handler is subscribed before the background load, so its SetItems call rebuilds
			// the derived lists and fills the links; OnViewDisappearing removes it after the base
			// call.
			Columns.ItemsChanged += Columns_ItemsChanged;
			base.OnViewAppearing();
			Task.Run(async () =>
			{
				// Restores the saved columns through the same factory as AddColumn; with no
				// settings, the list is empty.
				var columns = DialogSettings?.Columns.SelectToReadOnly(c => _itemFactory(c, this))
				              ?? ReadOnlyArray<IObjectionReportColumnViewModel>.Empty;

				foreach (var vm in columns)
				{
					// Columns are initialized one after another and only then put into the list.
					await vm.Initialize();
				}

				Columns.SetItems(columns);

				DesignationArrangements.SetItems(
					ReadOnlyArray.AsReadOnlyArray(new []
					{
						Option.Create("Offset stacked", DesignationArrangement.StackedOffset),
						Option.Create("Stacked",        DesignationArrangement.Stacked),
						Option.Create("Full Transcript", DesignationArrangement.Transcript)
					})
				);

				// Picks the entry that matches the saved arrangement, or falls back to the first
				// entry, "Offset stacked".
				SelectedDesignationArrangement =
					DesignationArrangements.FirstOrDefault(o => o.Value == DialogSettings?.DesignationArrangement) ?? DesignationArrangements[0];
			}).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		protected override void OnViewDisappearing()
		{
			base.OnViewDisappearing();
			Columns.ItemsChanged -= Columns_ItemsChanged;
		}

		private void Columns_ItemsChanged(object sender, CollectionChangeEventArgs<IObjectionReportColumnViewModel> e)
		{
			// Both derived lists are rebuilt in full on every change to Columns.
			DesignationColumns.SetItems(Columns.SelectToReadOnlyWhereNotNull(c => c.Item as DesignationsColumn));
			ObjectionColumns.SetItems(Columns.SelectToReadOnlyWhereNotNull(c => c.Item as ObjectionsColumn));

			var columnsReadOnly = Columns.ReadOnly;
			foreach (var column in columnsReadOnly)
			{
				switch (column.Item)
				{
					case ObjectionsColumn oc:
						// Only a missing link is filled. An index within range takes the column at
						// that position, which is null if it is not a designations column. A
						// negative index takes the last designation column. An index of 5 with
						// three columns leaves the link null.
						if (column.ObjectedTo is null)
						{
							if (oc.ObjectingToColumnIndex >= 0 && oc.ObjectingToColumnIndex < columnsReadOnly.Count)
								column.ObjectedTo = columnsReadOnly[oc.ObjectingToColumnIndex].Item as DesignationsColumn;
							else if (oc.ObjectingToColumnIndex < 0)
								column.ObjectedTo = DesignationColumns.LastOrDefault();
						}
						break;

					// Responses follow the same rule, pointing at objection columns.
					case ResponsesColumn rc:
						if (column.RespondedTo is null)
						{
							if (rc.RespondingToColumnIndex >= 0 && rc.RespondingToColumnIndex < columnsReadOnly.Count)
								column.RespondedTo = columnsReadOnly[rc.RespondingToColumnIndex].Item as ObjectionsColumn;
							else if (rc.RespondingToColumnIndex < 0)
								column.RespondedTo = ObjectionColumns.LastOrDefault();
						}
						break;

					// Rulings follow the same rule, sharing the RespondedTo link.
					case RulingsColumn rc:
						if (column.RespondedTo is null)
						{
							if (rc.RulingOnColumnIndex >= 0 && rc.RulingOnColumnIndex < columnsReadOnly.Count)
								column.RespondedTo = columnsReadOnly[rc.RulingOnColumnIndex].Item as ObjectionsColumn;
							else if (rc.RulingOnColumnIndex < 0)
								column.RespondedTo = ObjectionColumns.LastOrDefault();
						}
						break;
				}
			}

			// If the selected column was removed or nothing was selected, the first column is
			// selected, or none when the list is empty.
			if (SelectedColumn is null || !Columns.Contains(SelectedColumn))
				SelectedColumn = Columns.FirstOrDefault();

			// Indexes and count may have changed, so the flags that depend on them are
			// re-announced.
			OnPropertyChanged(nameof(CanMoveSelectedColumnUp));
			OnPropertyChanged(nameof(CanMoveSelectedColumnDown));
			OnPropertyChanged(nameof(HasAnyColumns));
		}
	}
}
