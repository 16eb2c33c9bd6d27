/*
 * Drives a dockable transcript viewer: it loads the lines of the active deposition, colors the
 * designations of the selected script over them, and turns selected lines into designation scenes,
 * splits, removals, links, clipboard text and media previews. Selection runs through a chain of
 * properties (script and scene, then deposition, segment, designation and link) in which setting a
 * child sets its parent and setting a parent clears a child that no longer belongs to it. Loading
 * runs through ReloadAll, LoadSelectedRecord and RefreshHighlightedLines, with SyncLock-guarded
 * flags that stop re-entry. Edits hold the case context, commit through a read-write repository,
 * then stamp _lastRecordKey and _lastOperationTime so the follow-up refresh keeps the scroll
 * position.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Diagnostics;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations
{
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ITranscriptViewerViewModel))]
	public class TranscriptViewerViewModel : DockableViewModelBase, ITranscriptViewerViewModel
	{
		#region Fields

		/// <summary>
		/// Builds the add-link dialog from a designation, the transcript line the link goes on, and
		/// the held case context; AddLinkAtSelection invokes it once per request.
		/// </summary>
		private readonly Func<Designation, TranscriptLine, ICaseContext, IAddLinkViewModel> _addLinkModelFactory;

		/// <summary>
		/// Set by ReloadAll under SyncLock; while it is true, another ReloadAll call returns at
		/// once instead of running a second reload alongside the first.
		/// </summary>
		private bool _isReloadingAll;
		/// <summary>
		/// Set by LoadSelectedRecord under SyncLock while it rewrites the selection chain.
		/// RefreshHighlightedLines checks it and returns early, so the many setter cascades during
		/// a load do not each start a refresh; LoadSelectedRecord runs one refresh after clearing
		/// it.
		/// </summary>
		private bool _isUpdatingSelection;
		private int? _selectedPageNumber;
		private bool _isPinned;
		private bool _isSearchCaseSensitive;
		private RecordOption<Highlighter>? _activeHighlighter;
		private RecordOption<Deposition>? _activeDeposition;
		private Deposition _selectedDeposition;
		private DepositionSegment _selectedDepositionSegment;
		private Designation _selectedDesignation;
		private Link _selectedLink;
		private IScriptRecord _selectedScript;
		private ISceneRecord _selectedScene;
		private ITranscriptLineViewModel _transcriptTopLine;
		/// <summary>
		/// Cached command-state flags: CanZoomIn and CanZoomOut come from RefreshZoom,
		/// CanPublishSelectionAsVideo from OnActiveDepositionChanged, and the rest from
		/// OnSelectedLinesChanged. Their setters only store and notify.
		/// </summary>
		private bool _canZoomIn;
		private bool _canZoomOut;
		private bool _canPublishSelectionAsVideo;
		private bool _canPreviewSelection;
		private bool _hasSelectedLines;
		private bool _hasContiguousSelectedLines;
		private bool _hasContiguousSelectedLinesInSelectedScene;
		private bool _hasPartialContiguousSelectedLinesInSelectedScene;
		private bool _hasSelectedRangeEndInSelectedSceneBeforeLimitStop;
		private bool _hasSelectedRangeBeginInSelectedSceneAfterLimitStart;

		/// <summary>
		/// Time of the last edit started here. RefreshHighlightedLines moves the top line only when
		/// more than one second has passed since it, so the refresh caused by an edit does not
		/// scroll the view. LoadSelectedRecord resets it to DateTime.MinValue.
		/// </summary>
		private DateTime _lastOperationTime;
		/// <summary>
		/// Key of the designation the last edit produced or changed. OnSelectedDesignationChanged
		/// refreshes only when the new designation has this key, and RefreshHighlightedLines treats
		/// a matching key as a regular update that leaves the top line alone. Empty means no
		/// pending edit.
		/// </summary>
		private RecordKey _lastRecordKey;

		private IReadOnlyArray<RecordOption<Deposition>> _depositions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
		private IReadOnlyArray<RecordOption<Highlighter>> _highlighters = ReadOnlyArray<RecordOption<Highlighter>>.Empty;
		private string _sourceLabel = string.Empty;
		private string _searchText = string.Empty;
		private string _searchStatus = string.Empty;
		private IReadOnlyArray<ISceneRecord> _highlightedScenes = ReadOnlyArray<ISceneRecord>.Empty;

		#endregion

		#region Constructors

		public TranscriptViewerViewModel(
			Func<Designation, TranscriptLine, ICaseContext, IAddLinkViewModel> addLinkModelFactory,
			ITranscriptToolkit transcriptToolkit,
			IViewModelContext viewModelContext) :
			base(viewModelContext)
		{
			_addLinkModelFactory = addLinkModelFactory;
			DisplayName = "Transcript Viewer";

			TranscriptToolkit = transcriptToolkit;

			this.SetViewSynchronizationEnabled(this.TranscriptLines, true);
			this.SetViewSynchronizationEnabled(this.SelectedTranscriptLines, true);

			// Selecting a record elsewhere in the app arrives here as a message and is handed to
			// LoadSelectedRecord through HandleRecordSelectionChanged.
			ViewModelContext.AppMessenger.Register<RecordSelectionChangedMessage>(this, HandleRecordSelectionChanged);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Lines are created in transcript order and code here treats a line's LineIndex as its
		/// position in this list, both when restoring a selection after a reload and when widening
		/// a single-line selection for publishing. The selected-lines list may hold lines in any
		/// order, so its readers sort it first.
		/// </summary>
		public ObservableList<ITranscriptLineViewModel> TranscriptLines { get; } = new ObservableList<ITranscriptLineViewModel>();
		public ObservableList<ITranscriptLineViewModel> SelectedTranscriptLines { get; } = new ObservableList<ITranscriptLineViewModel>();
		public ObservableList<ITranscriptLineViewModel> SearchResults { get; } = new ObservableList<ITranscriptLineViewModel>();

		public ITranscriptToolkit TranscriptToolkit { get; set; }
		/// <summary>
		/// Holds the text of the last search that actually ran, while SearchText follows what is
		/// typed; ClearSearch empties both.
		/// </summary>
		public string SearchedText { get; private set; } = string.Empty;

		public IReadOnlyArray<RecordOption<Deposition>> Depositions
		{
			get => _depositions;
			set => Notifier.SetProperty(ref _depositions, value);
		}

		public IReadOnlyArray<RecordOption<Highlighter>> Highlighters
		{
			get => _highlighters;
			set => Notifier.SetProperty(ref _highlighters, value);
		}

		/// <summary>
		/// Scenes of the selected script as of the last refresh; RefreshHighlightedLines replaces
		/// it and empties it when no lines are loaded.
		/// </summary>
		protected IReadOnlyArray<ISceneRecord> HighlightedScenes
		{
			get => _highlightedScenes;
			set => Notifier.SetProperty(ref _highlightedScenes, value);
		}

		IReadOnlyArray<ITranscriptLineViewModel> ITranscriptViewerViewModel.TranscriptLines => TranscriptLines.ReadOnly;
		
		public TranscriptToolbarSettings ToolbarSettings => AppSettings.Designations.TranscriptToolbarSettings;

		public int? SelectedPageNumber
		{
			get => _selectedPageNumber;
			set => Notifier.SetProperty(ref _selectedPageNumber, value);
		}

		public RecordOption<Deposition>? ActiveDeposition
		{
			get => _activeDeposition;
			set
			{
				if (!Notifier.SetProperty(ref _activeDeposition, value, out var oldValue))
					return;

				// The old deposition is unbound before OnActiveDepositionChanged starts and the
				// new one is bound after, so only the active deposition's Changed event can force
				// a transcript reload.
				if (oldValue?.Value is not null)
					UnbindDeposition(oldValue.Value);

				// Started without awaiting; failures are logged through HandleFaulted instead of
				// reaching the caller, and the setter continues while the refresh may still be
				// running.
				OnActiveDepositionChanged().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

				if (value?.Value is not null)
					BindDeposition(value.Value);

				OnPropertyChanged(nameof(HasActiveDeposition));
				OnPropertyChanged(nameof(ActiveDeposition));
			}
		}

		public RecordOption<Highlighter>? ActiveHighlighter
		{
			get => _activeHighlighter;
			set
			{
				if (!Notifier.SetProperty(ref _activeHighlighter, value, out var oldValue))
					return;

				OnPropertyChanged(nameof(ActiveHighlighter));

				// Both options raise IsSelected changes so the old one reports unselected and the
				// new one selected; each option's isSelectedCallback compares against
				// ActiveHighlighter, so the field already holds the new value when these fire.
				value?.RaiseIsSelectedPropertyChanged();
				oldValue?.RaiseIsSelectedPropertyChanged();
			}
		}

		public Deposition SelectedDeposition
		{
			get => _selectedDeposition;
			set
			{
				if (!Notifier.SetProperty(ref _selectedDeposition, value, out var oldValue))
					return;

				// Selecting a deposition also makes it the active one unless the viewer is pinned;
				// with IsPinned the transcript stays on the current deposition while the selection
				// moves elsewhere.
				if (value is not null && !IsPinned)
					SetActiveDeposition(value);

				// Clears the segment when it belongs to a different deposition; that setter in
				// turn clears the designation, which clears the link.
				if (value == null || !value.IsEquivalent(SelectedDepositionSegment?.Parent))
					SelectedDepositionSegment = null;

				OnPropertyChanged(nameof(SelectedDeposition));
			}
		}

		public DepositionSegment SelectedDepositionSegment
		{
			get => _selectedDepositionSegment;
			set
			{
				if (!Notifier.SetProperty(ref _selectedDepositionSegment, value, out var oldValue))
					return;

				// SetProperty has already stored the new segment, so when this setter is reached
				// upward from a designation, the check against that designation's parent passes
				// and it is kept. Example: setting SelectedLink sets SelectedDesignation to the
				// link's parent, which sets SelectedDepositionSegment, which sets
				// SelectedDeposition; each step leaves the child just set in place.
				if (value == null || !value.IsEquivalent(SelectedDesignation?.Parent))
					SelectedDesignation = null;

				if (value is not null)
					SelectedDeposition = value.Parent;

				OnPropertyChanged(nameof(SelectedDepositionSegment));
			}
		}

		public Designation SelectedDesignation
		{
			get => _selectedDesignation;
			set
			{
				if (!Notifier.SetProperty(ref _selectedDesignation, value, out var oldValue))
					return;

				// The old designation's change events are removed before the new one is bound, so
				// events from a designation no longer shown do not refresh the viewer.
				if (oldValue is not null)
					UnbindDesignation(oldValue);

				if (value == null || !value.IsEquivalent(SelectedLink?.Parent))
					SelectedLink = null;

				if (value is not null)
					SelectedDepositionSegment = value.Parent;

				// Clears the line selection and refreshes highlights only when this designation
				// carries the key the last edit stored; see OnSelectedDesignationChanged.
				OnSelectedDesignationChanged().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

				if (value is not null)
					BindDesignation(value);

				OnPropertyChanged(nameof(SelectedDesignation));
			}
		}

		public Link SelectedLink
		{
			get => _selectedLink;
			set
			{
				if (!Notifier.SetProperty(ref _selectedLink, value, out var oldValue))
					return;

				if (value is not null)
					SelectedDesignation = value.Parent;

				OnPropertyChanged(nameof(SelectedLink));
			}
		}

		public IScriptRecord SelectedScript
		{
			get => _selectedScript;
			set
			{
				if (!Notifier.SetProperty(ref _selectedScript, value, out var oldValue))
					return;

				// A script clears the selected scene unless that scene is one of its children; the
				// scene setter then clears the designation and link.
				if (value == null || !value.IsEquivalent(SelectedScene?.Parent))
					SelectedScene = null;

				OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScript));
				OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScript));
				OnPropertyChanged(nameof(SelectedScript));
			}
		}

		public ISceneRecord SelectedScene
		{
			get => _selectedScene;
			set
			{
				if (!Notifier.SetProperty(ref _selectedScene, value, out var oldValue))
					return;

				// A scene selects its script and its designation; a scene whose attachment is not
				// a Designation leaves SelectedDesignation null, which clears the link. The
				// designation setter then walks up to segment and deposition.
				if (value is not null)
				{
					SelectedScript = value.Parent;
					SelectedDesignation = value.Attachment as Designation;
				}
				else
					SelectedDesignation = null;

				OnPropertyChanged(nameof(HasContiguousSelectedLinesInSelectedScene));
				OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScene));
				OnPropertyChanged(nameof(HasSingleSelectedLineInSelectedScene));
				OnPropertyChanged(nameof(HasSelectedRangeBeginInSelectedSceneAfterLimitStart));
				OnPropertyChanged(nameof(HasSelectedRangeEndInSelectedSceneBeforeLimitStop));
				OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScene));
				OnPropertyChanged(nameof(SelectedScene));
			}
		}

		public bool IsPinned
		{
			get => _isPinned;
			set => Notifier.SetProperty(ref _isPinned, value);
		}

		public string SearchText
		{
			get => _searchText;
			set
			{
				if (!Notifier.SetProperty(ref _searchText, value, out var oldValue))
					return;

				// Any edit of the search text drops the previous results and their line marks; a
				// new search runs only through FindAll, FindNext or FindPrevious.
				OnSearchTextChanged();
				OnPropertyChanged(nameof(HasSearchText));
				OnPropertyChanged(nameof(SearchText));
			}
		}

		public string SourceLabel
		{
			get => _sourceLabel;
			set => Notifier.SetProperty(ref _sourceLabel, value);
		}

		public bool HasActiveDeposition => ActiveDeposition?.Value is not null;

		public bool HasSelectedLines
		{
			get => _hasSelectedLines;
			set
			{
				if (!Notifier.SetProperty(ref _hasSelectedLines, value, out var oldValue))
					return;

				// The combined properties are computed getters with no backing field, so the
				// setter raises their change notifications itself.
				OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScene));
				OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScript));
				OnPropertyChanged(nameof(HasSelectedLines));
			}
		}

		/// <summary>
		/// False when there is no designation or it has no attributes. The computed *AndSelected*
		/// and *AndNotReadOnly* properties below all include it, so a read-only designation
		/// disables the edit commands that depend on them.
		/// </summary>
		public bool IsReadOnlyDesignation => SelectedDesignation?.Attributes?.IsReadOnly ?? false;

		public bool HasContiguousSelectedLines
		{
			get => _hasContiguousSelectedLines;
			set => Notifier.SetProperty(ref _hasContiguousSelectedLines, value);
		}

		public bool HasContiguousSelectedLinesInSelectedScene
		{
			get => _hasContiguousSelectedLinesInSelectedScene;
			set => Notifier.SetProperty(ref _hasContiguousSelectedLinesInSelectedScene, value);
		}

		public bool HasPartialContiguousSelectedLinesInSelectedScene
		{
			get => _hasPartialContiguousSelectedLinesInSelectedScene;
			set => Notifier.SetProperty(ref _hasPartialContiguousSelectedLinesInSelectedScene, value);
		}

		public bool HasPartialContiguousSelectedLinesInSelectedSceneAndNotReadOnly => HasPartialContiguousSelectedLinesInSelectedScene && !IsReadOnlyDesignation;
		public bool HasContiguousSelectedLinesAndSelectedScript => HasContiguousSelectedLines && SelectedScript is not null && !IsReadOnlyDesignation;
		public bool HasContiguousSelectedLinesAndSelectedScene => HasContiguousSelectedLines && SelectedScene is not null && !IsReadOnlyDesignation;
		public bool HasSelectedLinesAndSelectedScript => HasSelectedLines && SelectedScript is not null && !IsReadOnlyDesignation;
		public bool HasSelectedLinesAndSelectedScene => HasSelectedLines && SelectedScene is not null && !IsReadOnlyDesignation;
		/// <summary>
		/// True for exactly one selected line that lies inside the selected designation's limit,
		/// with the designation writable.
		/// </summary>
		public bool HasSingleSelectedLineInSelectedScene => SelectedTranscriptLines.Count == 1 && HasContiguousSelectedLinesInSelectedScene && !IsReadOnlyDesignation;

		public bool HasSelectedRangeEndInSelectedSceneBeforeLimitStop
		{
			get => _hasSelectedRangeEndInSelectedSceneBeforeLimitStop;
			set => Notifier.SetProperty(ref _hasSelectedRangeEndInSelectedSceneBeforeLimitStop, value);
		}

		public bool HasSelectedRangeEndInSelectedSceneBeforeLimitStopAndNotReadOnly => HasSelectedRangeEndInSelectedSceneBeforeLimitStop && !IsReadOnlyDesignation;

		public bool HasSelectedRangeBeginInSelectedSceneAfterLimitStart
		{
			get => _hasSelectedRangeBeginInSelectedSceneAfterLimitStart;
			set => Notifier.SetProperty(ref _hasSelectedRangeBeginInSelectedSceneAfterLimitStart, value);
		}

		public bool HasSelectedRangeBeginInSelectedSceneAfterLimitStartAndNotReadOnly => HasSelectedRangeBeginInSelectedSceneAfterLimitStart && !IsReadOnlyDesignation;

		public bool IsSearchCaseSensitive
		{
			get => _isSearchCaseSensitive;
			set
			{
				if (!Notifier.SetProperty(ref _isSearchCaseSensitive, value, out var oldValue))
					return;

				// Changing case sensitivity reruns the search at once when a search is active, so
				// the results always match the current setting.
				if (HasSearchText) FindAll();

				OnPropertyChanged(nameof(IsSearchCaseSensitive));
			}
		}

		public ITranscriptLineViewModel TranscriptTopLine
		{
			get => _transcriptTopLine;
			set
			{
				if (!Notifier.SetProperty(ref _transcriptTopLine, value, out var oldValue))
					return;

				OnPropertyChanged(nameof(TranscriptTopLine));
			}
		}

		public string SearchStatus
		{
			get => _searchStatus;
			set => Notifier.SetProperty(ref _searchStatus, value);
		}

		public bool CanZoomIn
		{
			get => _canZoomIn;
			set => Notifier.SetProperty(ref _canZoomIn, value);
		}

		public bool CanZoomOut
		{
			get => _canZoomOut;
			set => Notifier.SetProperty(ref _canZoomOut, value);
		}

		public bool CanPublishSelectionAsVideo
		{
			get => _canPublishSelectionAsVideo;
			set => Notifier.SetProperty(ref _canPublishSelectionAsVideo, value);
		}

		public bool CanPreviewSelection
		{
			get => _canPreviewSelection;
			set => Notifier.SetProperty(ref _canPreviewSelection, value);
		}

		public bool HasSearchText => SearchResults.Count > 0 || !string.IsNullOrEmpty(SearchText);

		#endregion

		#region Methods

		/// <summary>
		/// A fresh DesignationSettings with SetDefaults supplies the default size; only the font
		/// size is copied into the live settings, leaving every other format value as it was.
		/// </summary>
		public void ResetTextSize()
		{
			var defaultSettings = new DesignationSettings();
			defaultSettings.SetDefaults();

			AppSettings.Designations.TranscriptTextStyle.Format.FontSize = defaultSettings.TranscriptTextStyle.Format.FontSize;
		}

		/// <summary>
		/// Steps to the smallest configured size larger than the current font size. Example: with
		/// sizes 10, 12 and 14, current 12 gives 14; current 13, which is not in the list, also
		/// gives 14; current 14 finds nothing and stays. RefreshZoom then updates CanZoomIn and
		/// CanZoomOut.
		/// </summary>
		public void ZoomIn()
		{
			var textSizes = AppSettings.Designations.TranscriptTextSizes
				.OrderBy(t => t)
				.ToReadOnly();

			float current = AppSettings.Designations.TranscriptTextStyle.Format.FontSize;

			foreach (float textSize in textSizes)
			{
				if (textSize > current)
				{
					AppSettings.Designations.TranscriptTextStyle.Format.FontSize = textSize;
					break;
				}
			}

			RefreshZoom();
		}

		/// <summary>
		/// Mirror of ZoomIn over sizes sorted descending: the first size smaller than the current
		/// one wins, so with 10, 12 and 14 a current size of 13 becomes 12, and 10 stays 10.
		/// </summary>
		public void ZoomOut()
		{
			var textSizes = AppSettings.Designations.TranscriptTextSizes
				.OrderByDescending(t => t)
				.ToReadOnly();

			float current = AppSettings.Designations.TranscriptTextStyle.Format.FontSize;

			foreach (float textSize in textSizes)
			{
				if (textSize < current)
				{
					AppSettings.Designations.TranscriptTextStyle.Format.FontSize = textSize;
					break;
				}
			}

			RefreshZoom();
		}

		/// <summary>
		/// Scrolls by making the first line on SelectedPageNumber the top line; when no line has
		/// that page, including when the number is null, the top line is left unchanged.
		/// </summary>
		public void GoToSelectedPage()
		{
			int? selectedPage = SelectedPageNumber;

			foreach (var line in TranscriptLines.ReadOnly)
			{
				if (line.Item.Page != selectedPage)
					continue;

				TranscriptTopLine = line;
				break;
			}
		}

		/// <summary>
		/// Results are cleared before the text so that the SearchText setter's own
		/// ClearSearchResults call finds nothing left to reset.
		/// </summary>
		public void ClearSearch()
		{
			ClearSearchResults();
			SearchedText = "";
			SearchText = "";
		}

		/// <summary>
		/// Rebuilds SearchResults for SearchText over all loaded lines. Each line is first tested
		/// alone through TryFindText; when that fails, a multi-word search joins the line with the
		/// next one to catch a phrase that starts on this line and ends on the next. With no lines
		/// or blank text the results stay empty and no status is posted.
		/// </summary>
		public void FindAll()
		{
			ClearSearchResults();

			var lines = TranscriptLines.ReadOnly;
			var needle = SearchText;

			if (lines.Count == 0 || string.IsNullOrWhiteSpace(needle))
			{
				OnPropertyChanged(nameof(HasSearchText));
				return;
			}

			SearchedText = needle;

			// Lower-casing the needle once lets the joined-line comparison below use plain IndexOf
			// and equality against lower-cased line text.
			if (!IsSearchCaseSensitive)
				needle = needle.ToLower();

			var results = new List<ITranscriptLineViewModel>();

			for (int i = 0, l = lines.Count; i < l; i++)
			{
				var line = lines[i];
				var text = line.Item;

				// Find in current line
				if (line.TryFindText(needle, IsSearchCaseSensitive, false))
				{
					results.Add(line);
					continue;
				}

				// Find in current and next line
				string haystack = IsSearchCaseSensitive ? text.Text : text.Text?.ToLower() ?? string.Empty;
				// Only a search containing a space can straddle two lines, and the last line has
				// no next line to join, so other searches stop after the single-line test.
				string rhs = needle.Trim();

				if (rhs.Contains(' ') && i != (lines.Count - 1))
				{
					var nextLine = lines[i + 1].Item;

					// Only join lines with the same page and line prefix
					if (nextLine.IsSynced && !nextLine.IsPrefixed)
					{
						// The bounds keep only matches that start inside this line but do not fit
						// within it. Example: line "the witness said" (16 characters), next line
						// "he was home", needle "said he" (7 characters): minIgnoreIndex is 10,
						// maxIgnoreIndex is 15, and the joined text becomes "the witness said he
						// was home".
						int minIgnoreIndex = (haystack.Length - needle.Length) + 1;
						int maxIgnoreIndex = haystack.Length - 1;
						haystack += $" {(IsSearchCaseSensitive ? nextLine.Text : nextLine.Text?.ToLower())}";
						// The anchor is the needle's leading whitespace plus its first word. In
						// the example it is "said", found at 12; 12 lies within 10 to 15, 12 + 7
						// fits in the joined text, and the 7 characters there equal "said he", so
						// the match range is 12 to 15.
						string bookend = needle.Substring(0, needle.IndexOf(rhs)) + rhs.Split(' ')[0];

						int index = haystack.IndexOf(bookend);

						while (index >= 0)
						{
							if (index >= minIgnoreIndex && index <= maxIgnoreIndex
								&& (index + needle.Length) <= haystack.Length
								&& haystack.Substring(index, needle.Length) == needle)
							{
								// The match is a result of this line, marked on its part of the
								// line for Find Next and Find Previous. The next line is consumed by
								// it, so the outer loop skips testing it on its own.
								line.MatchInfo = new TranscriptSearchMatchInfo(new TranscriptSearchMatch(new RangeI(index, maxIgnoreIndex), line).AsReadOnlyArrayOf());
								results.Add(line);
								i++;
								break;
							}

							// Searches again from one character on; once the index reaches the
							// last character no further search is made and the loop ends.
							index = index < (haystack.Length - 1)
								? haystack.IndexOf(bookend, index + 1)
								: -1;
						}
					}
				}
			}

			SearchResults.SetItems(results.AsReadOnlyArray());

			// Humanizer's ToQuantity writes the count with N0 formatting and the matching singular
			// or plural, giving "1 line" or "3 lines".
			string message = $"Found {"line".ToQuantity(SearchResults.Count, "N0")} matching '{SearchText}'.";
			ViewModelContext.AppMessenger.Notify(message);
			SearchStatus = message;
			OnPropertyChanged(nameof(HasSearchText));
		}

		/// <summary>
		/// Runs FindAll first when there are no results yet, then walks forward from the top line,
		/// or the first selected line when there is no top line, wrapping past the end to the
		/// start. The first line whose MatchInfo has a match becomes the top line; the walk stops
		/// when it comes back to its starting line.
		/// </summary>
		public void FindNext()
		{
			var lines = TranscriptLines.ReadOnly;

			if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText))
				return;

			if (SearchResults.Count == 0)
				FindAll();

			var current = TranscriptTopLine ?? SelectedTranscriptLines.FirstOrDefault();
			int currentIndex = lines.FindLineIndex(current?.Item?.PageLine);

			// Search forward from the top line of the viewer
			for (int i = currentIndex + 1; i != currentIndex; i++)
			{
				if (i >= lines.Count)
					i = 0;

				if (i == currentIndex)
					break;

				var l = lines[i];

				if (l.MatchInfo.HasMatch)
				{
					TranscriptTopLine = l;
					break;
				}
			}
		}

		/// <summary>
		/// Same walk as FindNext but backward, wrapping from the first line to the last.
		/// </summary>
		public void FindPrevious()
		{
			var lines = TranscriptLines.ReadOnly;

			if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText))
				return;

			if (SearchResults.Count == 0)
				FindAll();

			var current = TranscriptTopLine ?? SelectedTranscriptLines.FirstOrDefault();
			int currentIndex = lines.FindLineIndex(current?.Item.PageLine);

			// Search backward from the top line of the viewer
			for (int i = currentIndex - 1; i != currentIndex; i--)
			{
				if (i < 0)
					i = lines.Count - 1;

				var l = lines[i];

				if (l.MatchInfo.HasMatch)
				{
					TranscriptTopLine = l;
					break;
				}
			}
		}

		/// <summary>
		/// Copies every line from the first to the last selected page:line, unselected lines
		/// between them included, under a header line giving that range.
		/// </summary>
		public void CopySelectedText(bool includePageLine)
		{
			if (!TryGetSelection(out var lines, out _))
				return;

			var first = lines.Min(s => s.Item.PageLine);
			var last = lines.Max(s => s.Item.PageLine);
			var allLines = TranscriptLines.ReadOnly;

			int firstIndex = allLines.FindLineIndex(first);
			int lastIndex = allLines.FindLineIndex(last);
			bool hasPrefixedLines = lines.Any(s => s.Item.IsPrefixed);

			if (firstIndex < 0 || lastIndex < 0)
				return;

			var sb = new StringBuilder();
			sb.AppendLine($"(Page {allLines[firstIndex].PageLine} to {allLines[lastIndex].PageLine})");

			// Starts at 0 so the first copied line writes its page number when includePageLine is
			// set, unless that line is on page 0.
			int currentPage = 0;

			for (int i = firstIndex; i <= lastIndex; i++)
			{
				var line = allLines[i];

				// With page:line each line is written as its line number, a tab and its prefixed
				// text, under a page-number line that appears whenever the page changes.
				if (includePageLine)
				{
					if (line.Item.Page != currentPage)
					{
						currentPage = line.Item.Page;
						sb.AppendLine(currentPage.ToString());
					}

					sb.AppendLine($"{line.Item.Line}\t{line.Item.PrefixedText}");
				}
				else
				{
					// Without page:line the text is rebuilt as paragraphs: a prefixed line starts
					// a paragraph and the unprefixed lines after it are appended with single
					// spaces.
					string text = line.Item.PrefixedText.Trim();

					// Following unprefixed lines are absorbed by the inner loop, so only the first
					// copied line can arrive here unprefixed; it is indented four spaces when the
					// selection also holds prefixed lines.
					if (hasPrefixedLines && !line.Item.IsPrefixed)
						text = "    " + text;

					sb.Append(text);

					for (int j = i + 1; j <= lastIndex; j++)
					{
						var subLine = allLines[j];

						if (subLine.Item.IsPrefixed)
							break;

						// Continuation lines use Text rather than PrefixedText, so no prefix is
						// repeated inside a paragraph; moving i to j makes the outer loop resume
						// after the absorbed lines.
						sb.Append(" " + (subLine.Item.Text ?? string.Empty).Trim());

						// Increment index
						i = j;
					}

					sb.AppendLine();
				}
			}

			ViewModelContext.Clipboard.Set(sb.ToString());
			ViewModelContext.AppMessenger.Notify("Copied selection to the clipboard.");
		}

		/// <summary>
		/// Builds a citation from the transcript date, written year-month-day without zero padding,
		/// followed by either a trial transcript reference or the deponent's name from
		/// GetFirstInitialLastName, and the lowest to highest selected page:line.
		/// </summary>
		public void CopyCitation()
		{
			if (!TryGetSelection(out var lines, out var depo))
				return;

			var min = lines.Min(l => l.Item.PageLine);
			var max = lines.Max(l => l.Item.PageLine);
			var transcript = depo.Transcript;
			var date = transcript.Date;
			string result = string.Empty;

			// Write date
			if (date.HasValue)
			{
				result = $"{date.Value.Year}-{date.Value.Month}-{date.Value.Day}";
			}

			// Write source label
			if (depo.Attributes?.IsNonDepoTranscript ?? false)
				result += $" Trial Tr. at {min}-{max}";
			else
			{
				var lastInitial = TranscriptToolkit.GetFirstInitialLastName(transcript.Deponent);
				result += $" {lastInitial} Dep. Tr. {min}-{max}";
			}

			ViewModelContext.Clipboard.Set(result);
			ViewModelContext.AppMessenger.Notify("Copied cite to clipboard.");
		}

		/// <summary>
		/// Works on a deep clone of the deposition with its children loaded for finding the first
		/// segment that covers the selected lines. When that segment's media file is missing, the
		/// user may remap media, and the method returns after that dialog in every case without
		/// publishing.
		/// </summary>
		public async Task PublishSelectionAsVideo()
		{
			if (!TryGetSelection(out var lines, out var depo))
				return;

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			// Find the deposition segment associated with this designation
			var depoClone = depo.Clone(deepCopy: true);
			DepositionSegment firstDepoSegment;

			using (var repo = await caseContext.Repository.OpenRead())
			{
				await depoClone.LoadChildren(repo);

				firstDepoSegment = await TranscriptToolkit.GetFirstSegment(depoClone, lines.ToItems(), repo);
			}

			if (firstDepoSegment == null)
			{
				// Can't find the video
				Log.Error("The selection can't be published.", LogAspect.Media_Playback);
				return;
			}

			if (!firstDepoSegment.TryFindExistingMediaPath(out string path))
			{
				// Without a file name the segment is labeled by the deposition id and its segment
				// barcode number.
				string segmentLabel = firstDepoSegment.Filename ?? $"{depoClone.Id} (Segment #{firstDepoSegment.Limit.SegmentBarcodeId})";
				string msg =
					$"The selection can't be published because the media file couldn't be found." +
					Str.Nl2 + segmentLabel;

				var dialog = NavigationService.CreateMessageDialog(null);
				dialog.Message = msg + Str.Nl2 + "Do you want to locate the missing file?";
				dialog.Title = "Publish Selection";
				dialog.Icon = MessageBoxIcon.Warning;
				dialog.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
				dialog.NoCaption = "Cancel";
				dialog.IsNoOptionVisible = true;
				dialog.YesOkCaption = "Choose Media...";

				if (await dialog.ShowDialog() != DialogResult.Yes)
					return;

				// Ask the user for the file location
				var remapped = await Commands.RemapMediaFiles.Execute(new RecordCommandParameter { Records = depoClone.AsReadOnlyArrayOf() });

				if (!remapped.IsCompleted)
					return;

				Log.Error(msg, LogAspect.Media_Playback);
				return;
			}
			else if (lines.Count == 1)
			{
				// Remove any remaining lines after this line
				var allLines = TranscriptLines.ReadOnly;

				// A single selected line is widened to every following line of the same segment,
				// using its LineIndex as the position in TranscriptLines; Where filters rather
				// than stops, so any line of that segment after it is kept.
				lines = allLines
					.Skip(lines[0].LineIndex)
					.Where(l => l.Segment.IsEquivalent(firstDepoSegment))
					.ToReadOnly();
						
			}

			await TranscriptToolkit.PublishImpeachment(depoClone, lines);
		}

		/// <summary>
		/// Collects the distinct VideoIds of the selected lines and checks that each has a segment,
		/// matched by SegmentBarcodeId, whose media file exists. All missing files are listed in
		/// one dialog; if the user remaps and the command completes, the preview runs, otherwise
		/// the method returns.
		/// </summary>
		public async Task PreviewSelection()
		{
			if (!TryGetSelection(out var lines, out var depo))
				return;

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			// Find the deposition segments associated with this transcript
			int[] ids = lines
				.Select(l => l.Item.VideoId)
				.Distinct()
				.ToArray();

			var depoClone = depo.Clone(deepCopy: true);
			IReadOnlyArray<DepositionSegment> depoSegments;

			using (var repo = await caseContext.Repository.OpenRead())
			{
				depoSegments = await depoClone.GetChildren(repo);
			}

			// Make sure all the media exists
			List<string> missingFileNames = null;

			foreach (int id in ids)
			{
				var depoSegment = depoSegments.FirstOrDefault(c => c.Limit.SegmentBarcodeId == id);

				// A VideoId with no matching segment has no media either, and is reported by its
				// segment number.
				if (depoSegment is null || !depoSegment.TryFindExistingMediaPath(out var existingPath))
				{
					(missingFileNames ??= new List<string>()).Add(depoSegment?.Filename ?? $"{depoClone.Id} (Segment #{id})");
				}
			}

			if (missingFileNames is not null && missingFileNames.Count > 0)
			{
				// ShowQuantityAs.None yields only the word, singular or plural by count, with no
				// number in front.
				string quantity = "file".ToQuantity(missingFileNames.Count, ShowQuantityAs.None);
				string msg =
					$"The selection can't be previewed because the following media {quantity} couldn't be found:" +
					Str.Nl2 + missingFileNames.Join(Str.Nl);

				var dialog = NavigationService.CreateMessageDialog(null);
				dialog.Message = msg + Str.Nl2 + $"Do you want to locate the missing {quantity}?";
				dialog.Title = "Preview Selection";
				dialog.Icon = MessageBoxIcon.Warning;
				dialog.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
				dialog.NoCaption = "Cancel";
				dialog.IsNoOptionVisible = true;
				dialog.YesOkCaption = "Choose Media...";

				if (await dialog.ShowDialog() != DialogResult.Yes)
					return;
				
				// Ask the user for the file location
				var remapped = await Commands.RemapMediaFiles.Execute(new RecordCommandParameter {  Records = depoSegments });

				if (!remapped.IsCompleted)
					return;
			}

			await TranscriptToolkit.PreviewDesignation(depoClone, lines);
		}

		/// <summary>
		/// Inserts scenes for the selected lines into the selected scene's script at that scene's
		/// own position, so they come before it, then selects the first new scene and plays it.
		/// Stamping _lastOperationTime and, after the commit, _lastRecordKey before SelectedScene
		/// changes makes the follow-up refresh keep the current scroll position.
		/// </summary>
		public async Task InsertSelectionAbove()
		{
			if (!TryGetSelection(out var lines, out var depo, out var designation, out var scene))
				return;

			var presentation = scene.Parent;
			int index = presentation.Children.IndexOf(scene);

			if (index < 0)
				return; // Should never happen since we take the scene from the designation

			_lastOperationTime = System.DateTime.Now;

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			// Insert scene before current scene
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				var newScenes = await InsertDesignationScenes(index, presentation, depo, lines, repo);

				scene = newScenes.FirstOrDefault();

				await repo.CommitChanges();
			}

			_lastRecordKey = (scene?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
			SelectedScene = scene;

			if (scene is not null)
			{
				// Wait at least a second before playing the media
				await System.Threading.Tasks.Task.Delay(1000);

				var msg = new ShowInMediaBarMessage(scene);
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		/// <summary>
		/// Same flow as InsertSelectionAbove, inserting at the scene's index plus one so the new
		/// scenes follow it.
		/// </summary>
		public async Task InsertSelectionBelow()
		{
			if (!TryGetSelection(out var lines, out var depo, out var designation, out var scene))
				return;

			var presentation = scene.Parent;
			int index = presentation.Children.IndexOf(scene);

			if (index < 0)
				return; // Should never happen since we take the scene from the designation

			_lastOperationTime = System.DateTime.Now;

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			// Insert scene after current scene
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				var newScenes = await InsertDesignationScenes(index + 1, presentation, depo, lines, repo);

				scene = newScenes.FirstOrDefault();

				await repo.CommitChanges();
			}

			_lastRecordKey = (scene?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
			SelectedScene = scene;

			if (scene is not null)
			{
				// Wait at least a second before playing the media
				await System.Threading.Tasks.Task.Delay(1000);

				var msg = new ShowInMediaBarMessage(scene);
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		public Task<ISceneRecord> AddSelection() => AddSelection(scrollTo: false);

		/// <summary>
		/// Appends scenes for the selected lines at the end of the selected script, at index
		/// ChildCount, and selects the last scene inserted. scrollTo only decides whether
		/// _lastOperationTime is stamped.
		/// </summary>
		public async Task<ISceneRecord> AddSelection(bool scrollTo)
		{
			if (!TryGetSelection(out var lines, out var depo, out IScriptRecord presentation))
				return null;

			if (!scrollTo)
				_lastOperationTime = System.DateTime.Now;

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return null;

			using var _ = caseContext;

			// Save scenes
			ISceneRecord scene;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				var newScenes = await InsertDesignationScenes(presentation.ChildCount, presentation, depo, lines, repo);
				scene = newScenes.LastOrDefault();
				await repo.CommitChanges();
			}

			_lastRecordKey = (scene?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
			SelectedScene = scene;

			if (scene is not null)
			{
				ViewModelContext.AppMessenger.Notify($"Saved '{scene.GetLabel()}'");

				// Wait at least a second before playing the media
				await System.Threading.Tasks.Task.Delay(1000);

				var msg = new ShowInMediaBarMessage(scene);
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}

			return scene;
		}

		public async Task AddAllAsNewList()
		{
			var lines = TranscriptLines.ReadOnly;
			var depo = ActiveDeposition;
			var highlighter = ActiveHighlighter?.Value ??
				Highlighters.FirstOrDefault()?.Value;

			if (lines is null || depo is null || highlighter is null || lines.Count == 0)
				return;

			// Ask the user for the scene list info
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			int firstIndex = 0;
			int lastIndex = lines.Count - 1;

			while (firstIndex < lastIndex && string.IsNullOrWhiteSpace(lines[firstIndex].Item.Text))
				firstIndex++;

			while (lastIndex > firstIndex && string.IsNullOrWhiteSpace(lines[lastIndex].Item.Text))
				lastIndex--;

			if (firstIndex > 0 || lastIndex < lines.Count - 1)
			{
				int count = (lastIndex - firstIndex) + 1;

				if (count == 0)
					return;

				lines = lines.Skip(firstIndex).Take(count).ToReadOnly();
			}

			await CreateDesignationList(lines, null, null, caseContext);
		}

		public async Task CreateDesignationListFromSelection()
		{
			if (!TryGetSelection(out var lines, out var depo))
				return;

			// The active highlighter is preferred, then the first available one; with neither, no
			// list is created.
			var highlighter = ActiveHighlighter?.Value ??
				Highlighters.FirstOrDefault()?.Value;

			if (highlighter is null)
				return;

			// Ask the user for the scene list info
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			var transcript = depo.Transcript;
			// The id is built from the deponent's initials and the first selected page:line, and
			// passing it means no edit dialog opens.
			var lastNameInitials = TranscriptToolkit.GetLastFirstInitials(transcript.Deponent);
			var firstLine = lines.Min(l => l.Item.PageLine);
			string id = $"{lastNameInitials}-{firstLine.PgLn}";

			// Save designation list record and designations
			await CreateDesignationList(lines, id, null, caseContext);
		}

		/// <summary>
		/// Takes the deposition from the first line and throws ArgumentException when the list is
		/// empty or that line has none. With a null id a default id is filled in and the record
		/// editor opens; cancelling throws OperationCanceledException to the caller. The id then
		/// goes through BarcodeHelper.GetFirstAvailableId, and the script and its scenes, inserted
		/// at index 0, are saved in one commit before the first scene is selected and played.
		/// </summary>
		public async Task<IScriptRecord> CreateDesignationList(IReadOnlyArray<ITranscriptLineViewModel> lines, string id, string name, ICaseContext caseContext)
		{
			var depo = lines.FirstOrDefault()?.Deposition ?? throw new ArgumentException("Lines must have an associated deposition.");
			var presentation = caseContext.Repository.CreateRecord<DesignationScript>();
			presentation.Id = id;
			presentation.Name = name;

			if (id is null)
			{
				var transcript = depo.Transcript;
				var lastNameInitials = TranscriptToolkit.GetLastFirstInitials(transcript.Deponent);
				var firstLine = lines.Min(l => l.Item.PageLine);
				presentation.Id = $"{lastNameInitials}-{firstLine.PgLn}";

				var createResult = await Commands.EditRecords.Execute(new EditRecordsCommandParameter { Records = presentation.AsReadOnlyArrayOf() });

				if (createResult.IsCancelled)
					throw new OperationCanceledException();

				id = presentation.Id;
			}

			_lastOperationTime = System.DateTime.Now;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				presentation.Id = await BarcodeHelper.GetFirstAvailableId(id, repo);

				// Save script
				await repo.Save(presentation);

				// Insert designations
				await InsertDesignationScenes(0, presentation, depo, lines, repo);

				// Commit changes
				await repo.CommitChanges();
			}

			var scene = (await presentation.GetChildren(caseContext.Repository)).FirstOrDefault();

			_lastRecordKey = (scene?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
			SelectedScene = scene;

			ViewModelContext.AppMessenger.Notify($"Saved '{presentation.GetLabel()}'");

			if (scene is not null)
			{
				// Wait at least a second before playing the media
				await System.Threading.Tasks.Task.Delay(1000);

				var msg = new ShowInMediaBarMessage(scene);
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}

			return presentation;
		}

		/// <summary>
		/// Requires exactly one selected line, enforced by Guard.IsCountBetween(1, 1), inside a
		/// selected designation. The add-link dialog gets the designation, that line and the held
		/// case context; the notification depends on whether the returned link carries the Unlink
		/// attribute.
		/// </summary>
		public async Task AddLinkAtSelection()
		{
			if (!TryGetSelection(out var lines, out var depo, out Designation parentDesignation))
				return;

			Guard.IsCountBetween(1, 1, lines, nameof(lines));
			var line = lines[0];

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			var dialog = _addLinkModelFactory.Invoke(parentDesignation, line.Item, caseContext);

			if (await dialog.ShowDialog() != DialogResult.Yes)
				return;

			var link = dialog.Link;

			if (link.GetAttributes().Unlink)
			{
                ViewModelContext.AppMessenger.Notify($"Cleared document link at {line.PageLine}.");
                return;
			}

			ViewModelContext.AppMessenger.Notify($"Add link to '{link.Attachment?.GetLabel()}'.");
		}

		/// <summary>
		/// Inserts a clear link at the single selected line of the selected designation and commits
		/// it in the same read-write context.
		/// </summary>
		public async Task ClearLinkedAtSelection()
		{
			if (!TryGetSelection(out var lines, out var depo, out Designation designation))
				return;

			Guard.IsCountBetween(1, 1, lines, nameof(lines));

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				await TranscriptToolkit.InsertClearLink(designation, lines[0].Item, null, repo);

				await repo.CommitChanges();
			}

			ViewModelContext.AppMessenger.Notify($"Add cleared link to'{designation.Name}'.");
		}

		/// <summary>
		/// Splits the selected designation so the first selected line starts the second part. After
		/// a split the line selection is cleared and the new scene, with its designation's key
		/// stored in _lastRecordKey, is selected and sent to the media bar; a null result from the
		/// toolkit leaves the selection as it was.
		/// </summary>
		public async Task SplitBeforeSelection()
		{
			if (!TryGetSelection(out var lines, out var depo, out var designation, out var scene))
				return;

			var firstLine = lines[0];

			if (firstLine.Item.PageLine <= designation.Limit.FirstPageLine)
				return; // No lines would remain in the first scene after the split
			
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			ISceneRecord newScene = null;

			_lastOperationTime = System.DateTime.Now;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				newScene = await TranscriptToolkit.SplitDesignation(scene, designation, firstLine.Item.PageLine, repo);

				// Save changes (commit actions)
				await repo.CommitChanges();
			}

			if (newScene is null)
				return;

			SelectedTranscriptLines.Clear();
			_lastRecordKey = (newScene?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
			SelectedScene = newScene;

			if (newScene is not null)
			{
				var msg = new ShowInMediaBarMessage(newScene);
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		/// <summary>
		/// Same flow as SplitBeforeSelection, splitting after the last selected line; nothing
		/// happens when that line is at or past the designation's last line.
		/// </summary>
		public async Task SplitAfterSelection()
		{
			if (!TryGetSelection(out var lines, out var depo, out var designation, out var scene))
				return;

			var lastLine = lines[^1];

			if (lastLine.Item.PageLine >= designation.Limit.LastPageLine)
				return; // No lines would remain in the second scene after the split
			
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			ISceneRecord newScene = null;

			_lastOperationTime = System.DateTime.Now;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				// offset: 1 keeps the last selected line in the first part, so the split falls
				// after the selection.
				newScene = await TranscriptToolkit.SplitDesignation(scene, designation, lastLine.Item.PageLine, offset: 1, removeLineCountBeforeSplit: 0, repo);

				// Save changes (commit actions)
				await repo.CommitChanges();
			}

			if (newScene is null)
				return;

			SelectedTranscriptLines.Clear();
			_lastRecordKey = (newScene?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
			SelectedScene = newScene;

			if (newScene is not null)
			{
				var msg = new ShowInMediaBarMessage(newScene);
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		/// <summary>
		/// Removes the page:line range from the first to the last selected line, as sorted by
		/// TryGetSelection, so unselected lines between them are removed too.
		/// </summary>
		public async Task RemoveSelection()
		{
			if (!TryGetSelection(out var lines, out var depo, out var designation, out var scene))
				return;

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			var firstLine = lines[0];
			var lastLine = lines[^1];

			_lastOperationTime = System.DateTime.Now;

			ISceneRecord newScene = null;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				newScene = await TranscriptToolkit.RemoveLines(scene, designation, new PageLineRange(firstLine.Item.PageLine, lastLine.Item.PageLine), repo);

				await repo.CommitChanges();
			}

			if (newScene is null)
				return;

			SelectedTranscriptLines.Clear();
			_lastRecordKey = (newScene?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
			SelectedScene = newScene;

			if (newScene is not null)
			{
				var msg = new ShowInMediaBarMessage(newScene);
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		/// <summary>
		/// Replaces the selected designation's range with the selected lines, then clears the
		/// selection and refreshes highlights in a new read context after the commit.
		/// _lastRecordKey is set to the edited designation so that refresh leaves the top line
		/// where it is.
		/// </summary>
		public async Task SetLimitToSelection()
		{
			if (!TryGetSelection(out var lines, out Deposition deposition, out Designation designation))
				return;

			// Save scenes
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			_lastOperationTime = System.DateTime.Now;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				// Links left outside the new range are confirmed with the user first.
				await TranscriptToolkit.UpdateDesignation(designation, lines.ToItems(), doNotConfirmLinkRange: false, repo);
				await repo.CommitChanges();
			}

			_lastRecordKey = designation.RecordKey;
			SelectedTranscriptLines.Clear();

			using (var repo = await caseContext.Repository.OpenRead())
			{
				await RefreshHighlightedLines(forceRefresh: false, keepTopLineIfPossible: false, repo);
			}
		}

		/// <summary>
		/// Does nothing when the deposition already is active by AutoId. A null argument picks the
		/// toolkit's first deposition; an AutoId not above 0, such as the -1 used when there are
		/// none, changes nothing. Activation happens only through a matching entry in Depositions,
		/// so a deposition without an option is ignored.
		/// </summary>
		public void SetActiveDeposition(Deposition depo)
		{
			if (depo is not null && depo?.AutoId == ActiveDeposition?.Value?.AutoId)
				return;

			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _ = caseContext;

			var depositions = TranscriptToolkit.Depositions;

			// Set active deposition
			int activeDepositionId = depo is null
				? depositions.FirstOrDefault()?.AutoId ?? -1
				: depo.AutoId;

			if (activeDepositionId > 0)
			{
				var match = Depositions.FirstOrDefault(d => d.Value?.AutoId == activeDepositionId);

				if (match is not null)
					ActiveDeposition = match;
			}
		}

		#endregion

		#region Drag & Drop

		/// <summary>
		/// Marks the drag handled when GetDragDropLine finds a valid target line and the selected
		/// designation is not read-only; GetDragDropLine also sets the drag message and the copy
		/// operation as it validates.
		/// </summary>
		protected override void OnDragOver(DragDropEventArgs e)
		{
			// Allow designations bar to select the hovered designation
			if (GetDragDropLine(e.DragDrop, out _, out var designation) is not null
				&& (designation is null || designation.Attributes?.IsReadOnly != true))
			{
				e.IsHandled = true;
			}
		}

		/// <summary>
		/// Repeats the checks of OnDragOver, then starts HandleDrop without awaiting it; failures
		/// are logged through HandleFaulted.
		/// </summary>
		protected override void OnDropped(DragDropEventArgs e)
		{
			var droppedAtLine = GetDragDropLine(e.DragDrop, out var record, out var designation);

			if (droppedAtLine is null || record is null || designation is null || designation.Attributes?.IsReadOnly == true)
				return;

			e.IsHandled = true;

			HandleDrop(droppedAtLine, record, designation).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Inserts a visible link from the dropped record at the drop line, with split screen taken
		/// from the app setting, commits it and shows the link on the line view model at once,
		/// without waiting for a refresh.
		/// </summary>
		protected async Task HandleDrop(ITranscriptLineViewModel droppedAtLine, IMediaRecord droppedRecord, Designation droppedOnDesignation)
		{
			if (!ViewModelContext.Case.TryHold(out var context))
				return;

			using var _ = context;

			// Insert scenes
			Link link;

			using (var repo = await context.Repository.OpenReadWrite())
			{
				bool isDefaultSplitScreen = OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen;

				link = await TranscriptToolkit.InsertLink(
					droppedOnDesignation,
					droppedAtLine.Item,
					droppedRecord,
					hideLink: false,
					hideText: false,
					hideVideo: false,
					isDefaultSplitScreen,
					position: null,
					repo);

				await repo.CommitChanges();
			}

			droppedAtLine.Link = link;
		}

		/// <summary>
		/// Accepts only a drag of exactly one tree record dropped onto a transcript line inside the
		/// selected designation's page:line range. On success it sets the drop position, copy
		/// operation and message and returns the line; otherwise it returns null, and the out
		/// values may already be partly set.
		/// </summary>
		protected ITranscriptLineViewModel GetDragDropLine(
			DragDropInfo dragDrop,
			out IMediaRecord record,
			out Designation designation)
		{
			record = null;
			designation = null;

			var viewModels = dragDrop.Dragging.ToArrayWhereOfType<ITreeRecordViewModel>();

			if (viewModels.Length != 1)
				return null;

			// The record is the dragged item's attachment or the item itself. A Treatment passes
			// only when HasSharedClips returns false; a null record or any other type fails,
			// because the null-conditional then yields null, which is not false.
			record = viewModels[0].Item.GetAttachmentOrSelf() as IMediaRecord;

			// Only allow documents, pages and treatments without shared clips to be attached to transcript lines
			if (!(record is Document || record is Page || ((record as Treatment)?.HasSharedClips() == false)))
				return null;

			designation = SelectedDesignation;

			if (designation is null || dragDrop.DroppedOnto is not ITranscriptLineViewModel line ||
				!designation.Limit.PageLineRange.Contains(line.Item.PageLine))
			{
				return null;
			}

			// The &= clears every DropPosition flag except OnItem, so the drop is treated as
			// landing on the line itself.
			dragDrop.DropPosition &= DropPosition.OnItem;
			dragDrop.Message = $"Add Link to '{record.GetLabel()}' at {line.PageLine}";
			dragDrop.Operation = DragDropOperation.Copy;

			return line;
		}

		#endregion

		#region Helpers

		protected async Task<List<ISceneRecord>> InsertDesignationScenes(
			int index,
			IScriptRecord script,
			Deposition deposition,
			IReadOnlyList<ITranscriptLineViewModel> transcriptLines,
			IRepositoryReadWriteContext repo)
		{
			// If no highlighter is active, the first one is used. With no highlighters at all,
			// or no scene made from the lines, nothing is inserted and the list is empty.
			var highlighter = ActiveHighlighter?.Value ??
				Highlighters.FirstOrDefault()?.Value;

			if (highlighter is null)
				return new List<ISceneRecord>();

			return await TranscriptToolkit.InsertDesignationScenes(
				index, script, deposition,
				highlighter,
				transcriptLines.ToItems(), repo) ?? new List<ISceneRecord>();
		}

		/// <summary>
		/// Base overload: returns the selected lines sorted by PageLine and the active deposition,
		/// succeeding only when the deposition exists and at least one line is selected. The out
		/// values are assigned even on failure. Each overload below adds one more selected record
		/// that must be non-null: the script, the designation, the designation and scene, or all of
		/// them.
		/// </summary>
		public bool TryGetSelection(out IReadOnlyArray<ITranscriptLineViewModel> lines, out Deposition deposition)
		{
			lines = SelectedTranscriptLines.ReadOnly.OrderBy(l => l.Item.PageLine).ToReadOnly();
			deposition = ActiveDeposition?.Value;
			return deposition is not null && lines.Count > 0;
		}

		protected bool TryGetSelection(out IReadOnlyArray<ITranscriptLineViewModel> lines, out Deposition deposition, out IScriptRecord presentation)
		{
			presentation = SelectedScript;
			return TryGetSelection(out lines, out deposition) && presentation is not null;
		}

		protected bool TryGetSelection(out IReadOnlyArray<ITranscriptLineViewModel> lines, out Deposition deposition, out Designation designation)
		{
			designation = SelectedDesignation;
			return TryGetSelection(out lines, out deposition) && designation is not null;
		}

		protected bool TryGetSelection(out IReadOnlyArray<ITranscriptLineViewModel> lines, out Deposition deposition, out Designation designation, out ISceneRecord scene)
		{
			scene = SelectedScene;
			return TryGetSelection(out lines, out deposition, out designation) && scene is not null;
		}

		protected bool TryGetSelection(out IReadOnlyArray<ITranscriptLineViewModel> lines, out Deposition deposition, out Designation designation, out ISceneRecord scene, out IScriptRecord presentation)
		{
			presentation = SelectedScript;
			return TryGetSelection(out lines, out deposition, out designation, out scene) && presentation is not null;
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Removing the toolkit handlers before adding them keeps a single subscription when the
		/// view appears more than once while a case is open. The selection handler is added here
		/// and removed in OnViewDisappeared, so the selection flags are recomputed only while the
		/// view is shown. Drop is enabled and a full reload starts in the background.
		/// </summary>
		protected override void OnViewAppeared()
		{
			SelectedTranscriptLines.ItemsChanged += HandleSelectedTranscriptLinesItemsChanged;

			if (ViewModelContext.Case.IsCaseOpen)
			{
				TranscriptToolkit.HighlightersChanged -= TranscriptToolkit_HighlightersChanged;
				TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;

				TranscriptToolkit.HighlightersChanged += TranscriptToolkit_HighlightersChanged;
				TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
			}

			base.OnViewAppeared();
			IsDropAllowed = true;

			ReloadAll().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		protected override void OnViewDisappeared()
		{
			SelectedTranscriptLines.ItemsChanged -= HandleSelectedTranscriptLinesItemsChanged;
			base.OnViewDisappeared();
		}

		protected void OnSearchTextChanged()
		{
			ClearSearchResults();
		}

		#endregion

		#region Async Helpers

		/// <summary>
		/// Runs on the thread pool. The test-and-set under SyncLock makes a concurrent call return
		/// at once, so two reloads never interleave, and the finally block clears the flag even
		/// when loading throws. Zoom state and content are reset before the shown and case-open
		/// checks, so a hidden viewer or closed case ends empty.
		/// </summary>
		private Task ReloadAll()
		{
			return TaskHelper.InvokeOnThreadPool(async () =>
			{
				using (TimedLocker.Lock(SyncLock))
				{
					if (this._isReloadingAll)
						return;

					this._isReloadingAll = true;
				}

				try
				{
					this.RefreshZoom();
					this.ClearContent();

					if (!this.IsShown || !ViewModelContext.Case.TryHold(out var caseContext))
						return;

					// Below, highlighter options are built before the selection is loaded so the
					// refreshes that follow can color lines, and deposition options before
					// LoadSelectedRecord so SetActiveDeposition can find a matching option.
					using var _1 = caseContext;

					// Load highlighter options
					await this.RebuildHighlighterOptions();

					// Load deposition options
					this.RebuildDepositionOptions();

					// Select types and records
					await this.LoadSelectedRecord();

					// Reload the active deposition
					var depo = this.ActiveDeposition?.Value;

					// The active deposition is re-read by primary key and media type; a null
					// result means it no longer exists and the active deposition is cleared. The
					// re-read record is only tested, not stored.
					if (depo is not null)
					{
						var filter = new PrimaryKeyFilter(depo.AutoId) & new MediaTypeInFilter(MediaType.Deposition);
						var range = new RecordRange(filter, maxCount: 1);

						using var repo = await caseContext.Repository.OpenRead();
						(depo) = (await repo.Select<Deposition>(range)).FirstOrDefault();
					}

					if (depo is null)
						this.ActiveDeposition = null;

					// With nothing active, the deposition chosen by LoadSelectedRecord is
					// activated, or the first one when that is null.
					if (this.ActiveDeposition == null)
						this.SetActiveDeposition(this.SelectedDeposition);
				}
				finally
				{
					using (TimedLocker.Lock(SyncLock))
					{
						this._isReloadingAll = false;
					}
				}
			});
		}

		/// <summary>
		/// Wraps each toolkit highlighter in a RecordOption whose selection callback sets
		/// ActiveHighlighter and whose IsSelected reads it, so the options and ActiveHighlighter
		/// always agree. The previous highlighter is kept by Id, otherwise Id 1, otherwise the
		/// first option. Lines are then refreshed so their colors use the new options.
		/// </summary>
		private async Task RebuildHighlighterOptions()
		{
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _1 = caseContext;

			// Reload highlighter options
			var highlighters = TranscriptToolkit.Highlighters;
			int selectedId = ActiveHighlighter?.Value?.Id ?? 1;

			var options = highlighters.SelectToReadOnly(h => RecordOption.Create(h,
				onIsSelectedPropertyChanged: (i) =>
				{
					ActiveHighlighter = Highlighters
						.FirstOrDefault(s => s.Value?.Id == i?.Id);
				},
				isSelectedCallback: (i) => ActiveHighlighter?.Value?.Id == i?.Id))
				;

			var selectedOption =
				options.FirstOrDefault(h => h.Value?.Id == selectedId)
				?? options.FirstOrDefault();

			// Clearing first raises the IsSelected change on the old option, which is about to be
			// dropped; the new option and list are then set with notifications suspended.
			ActiveHighlighter = null;

			using (BeginNotifySuspensionScopeLocked())
			{
				ActiveHighlighter = selectedOption;
				Highlighters = options;
			}

			// Update highlighter for loaded lines
			using var repo = await caseContext.Repository.OpenRead();

			await RefreshHighlightedLines(forceRefresh: false, keepTopLineIfPossible: false, repo);
		}

		/// <summary>
		/// Guard.IsNotNull throws when any deposition lacks a transcript, before any option
		/// changes. The active deposition is kept by AutoId when still present, otherwise the first
		/// one is used; ActiveDeposition, Depositions and SelectedDeposition are set together with
		/// notifications suspended.
		/// </summary>
		private void RebuildDepositionOptions()
		{
			var depositions = TranscriptToolkit.Depositions;

			foreach (var depo in depositions)
				Guard.IsNotNull(depo.Transcript, "transcript");

			int selectedId = ActiveDeposition?.Value?.AutoId ?? depositions.FirstOrDefault()?.AutoId ?? -1;

			var options = depositions.SelectToReadOnly((d) => RecordOption.Create(d, null, null));

			var selectedOption =
				options.FirstOrDefault(h => h.Value?.AutoId == selectedId)
				?? options.FirstOrDefault();

			var deposition = selectedOption?.Value;

			using (BeginNotifySuspensionScopeLocked())
			{
				ActiveDeposition = selectedOption;
				Depositions = options;
				SelectedDeposition = deposition;
			}
		}

		/// <summary>
		/// Moves the selection chain to a record: the given one, else the media bar's first
		/// selected item, else the active or first deposition, with a Notebook standing for its
		/// attachment. Depositions, segments and designations select their top-level deposition; a
		/// Link selects the scene holding its designation and then the link; a script selects its
		/// first designation scene, or only the script; a designation scene is selected directly.
		/// </summary>
		private async Task LoadSelectedRecord(ICaseRecord record = null)
		{
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _1 = caseContext;

			using var repo = await caseContext.Repository.OpenRead();

			// A call made while another is updating returns here, before the try, so it does not
			// clear the other call's flag.
			using (TimedLocker.Lock(SyncLock))
			{
				if (_isUpdatingSelection)
					return;

				_isUpdatingSelection = true;
			}

			try
			{
				if (record is null)
				{
					// Default to the first primary record
					record = NavigationService.MediaBar.ActiveContent?.SelectedItems.FirstOrDefault();
				}

				if (record is Notebook notebook)
					record = notebook.Attachment;

				var depo = TranscriptToolkit.Depositions.FirstOrDefault();

				if (record is null)
				{
					record = ActiveDeposition?.Value ?? depo;
				}

				switch (record)
				{
					case Deposition:
					case DepositionSegment:
					case Designation:
						if ((record as IMediaRecord)?.FindL1Media() is Deposition l1Deposition)
							SelectedDeposition = l1Deposition;
						break;
					case Link link:

						var designation = link.Parent;

						// The scene is looked up only when the selected scene is not already
						// attached to this designation. When none is found the script is cleared,
						// which clears scene and designation; SelectedLink then reselects the
						// designation through the link's parent.
						if (SelectedScene?.Attachment != designation)
						{
							ISceneRecord foundScene = null;

							if (designation is not null)
							{
								var scenes = await repo.FindRecordsHavingAttachment(
									designation.DatabaseId.AsReadOnlyArrayOf(),
									includeDescendants: false);

								foundScene = scenes.OfType<ISceneRecord>().FirstOrDefault();
							}

							if (foundScene is not null)
								SelectedScene = foundScene;
							else
								SelectedScript = null;
						}

						SelectedLink = link;
						break;
					case IScriptRecord script:
						await script.LoadChildren(repo);

						var firstScene = script.Children.ReadOnly
							.FirstOrDefault(c => (c as ISceneRecord)?.Attachment is Designation);

						if (firstScene is not null)
							SelectedScene = (ISceneRecord)firstScene;
						else
							SelectedScript = script;
						break;
					case ISceneRecord scene:
						if (scene.Attachment is Designation)
							SelectedScene = scene;
						break;
				}

				var selectedDeposition = SelectedDeposition;

				if (selectedDeposition is null)
					SelectedDeposition = depo;
				else
				{
					bool isActiveDeposition = ActiveDeposition?.Value?.IsEquivalent(selectedDeposition) ?? false;

					// When nothing is active, or the viewer is unpinned and another deposition is
					// active, the selected one is activated and the method returns before the
					// refresh below; the finally block still clears the flag, and
					// ActiveDeposition's setter starts its own background refresh.
					if (ActiveDeposition == null || (!IsPinned && !isActiveDeposition))
					{
						SetActiveDeposition(selectedDeposition);
						return;
					}
				}
			}
			finally
			{
				using (TimedLocker.Lock(SyncLock))
				{
					_isUpdatingSelection = false;
				}
			}

			// Load the current view
			await RefreshHighlightedLines(false, false, repo);

			// Resets the edit markers after the refresh, so the next refresh is free to move the
			// top line to the selection.
			this._lastOperationTime = DateTime.MinValue;
			this._lastRecordKey = RecordKey.Empty;
		}

		/// <summary>
		/// Returns the first loaded line at or after the limit's first page:line, relying on
		/// TranscriptLines being in page:line order; null when there is no limit or every line
		/// comes before it.
		/// </summary>
		private ITranscriptLineViewModel GetFirstLine(IHasLimit hasLimit)
		{
			var limit = hasLimit?.Limit;

			if (limit is null)
				return null;

			var firstPageLine = limit.FirstPageLine;

			foreach (var line in TranscriptLines.ReadOnly)
			{
				if (line.Item.PageLine >= firstPageLine)
					return line;
			}

			return null;
		}

		/// <summary>
		/// Always clears the line selection, but refreshes only when the designation carries
		/// _lastRecordKey, the key an edit here has just stored.
		/// </summary>
		private async Task OnSelectedDesignationChanged()
		{
			// Load the current view
			SelectedTranscriptLines.Clear();

			if (SelectedDesignation?.RecordKey == _lastRecordKey && ViewModelContext.Case.TryHold(out var caseContext))
			{
				using var _1 = caseContext;

				using var repo = await caseContext.Repository.OpenRead();

				await RefreshHighlightedLines(false, false, repo);
			}
		}

		/// <summary>
		/// Holds the case and opens its own read context, for callers such as the event handlers
		/// that have none.
		/// </summary>
		protected async Task RefreshHighlightedLines(bool forceRefresh = false, bool keepTopLineIfPossible = false)
		{
			// Get supporting records
			if (!ViewModelContext.Case.TryHold(out var caseContext))
				return;

			using var _1 = caseContext;

			using var repo = await caseContext.Repository.OpenRead();

			await RefreshHighlightedLines(forceRefresh, keepTopLineIfPossible, repo);
		}

		/// <summary>
		/// Returns at once while LoadSelectedRecord is updating the selection. Otherwise it reloads
		/// transcript lines when forced, when none are loaded or when they belong to another
		/// deposition, gathers segments, the selected script's designations and the selected
		/// designation's links, applies all line states on the main thread, and finally may move
		/// the top line.
		/// </summary>
		private async Task RefreshHighlightedLines(bool forceRefresh, bool keepTopLineIfPossible, IRepositoryReadContext repo)
		{
			using (TimedLocker.Lock(SyncLock))
			{
				if (_isUpdatingSelection)
					return;
			}

			var perf = PerformanceTimer.StartNew(SelectedDesignation?.Name);

			try
			{
				var depo = ActiveDeposition?.Value;
				var script = SelectedScript;
				var sceneRec = SelectedScene;

				IReadOnlyArray<ISceneRecord> scenes = ReadOnlyArray<ISceneRecord>.Empty;
				IReadOnlyArray<Designation> designations = ReadOnlyArray<Designation>.Empty;
				IReadOnlyArray<Link> links = ReadOnlyArray<Link>.Empty;

				var designation = SelectedDesignation;
				var lines = TranscriptLines.ReadOnly;

				if (forceRefresh || lines.Count == 0 || !lines[0].Deposition.IsEquivalent(depo))
				{
					await this.ReloadTranscriptLines(keepTopLineIfPossible, repo);
					lines = TranscriptLines.ReadOnly;

					perf.Mark("Loaded lines");
				}

				// Reset the highlighted scenes if there are no lines
				if (lines.Count == 0)
				{
					this.HighlightedScenes = scenes;
					this.TranscriptTopLine = null;

					perf.Mark("Done! (no lines)");
					return;
				}

				// Load deposition segments
				IReadOnlyArray<DepositionSegment> segments = ReadOnlyArray<DepositionSegment>.Empty;

				if (depo is not null)
				{
					await repo.LoadChildren(depo.AsReadOnlyArrayOf());

					segments = depo.Children.ReadOnly;
				}

				// Prepare the active designation
				if (designation is not null && sceneRec is null)
				{
					var mainScene = await repo.FindRecordsHavingAttachment(
						designation.DatabaseId.AsReadOnlyArrayOf(),
						includeDescendants: false);

					sceneRec = mainScene.OfType<ISceneRecord>().FirstOrDefault();

					perf.Mark("Loaded scene record");
				}

				// Prepare other designation records
				if (script is not null)
				{
					// Scene records of the selected script; only scenes attached to a Designation
					// contribute to the designations drawn below.
					await script.LoadChildren(repo);

					scenes = ReadOnlyArray.ToReadOnly<ISceneRecord>(script.Children.ReadOnly);
					designations = scenes
						.Select(c => c.Attachment as Designation)
						.WhereNotNull()
						.ToReadOnly();
				}

				// Load designation link points
				if (designation is not null)
				{
					var linkChildren = await repo.SelectChildren(designation);

					links = ReadOnlyArray.ToReadOnly<Link>(linkChildren);
				}

				perf.Mark("Prepared designation");

				// Update UI state
				await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
				{
					// Each line's notifications are suspended while its state is reset and
					// rebuilt; the DeferredAction disposes every suspension when the lambda ends,
					// early returns included.
					List<IDisposable> suspensions = new List<IDisposable>();
					using var _1 = new DeferredAction(() => suspensions.DisposeEach());

					this.HighlightedScenes = scenes;

					foreach (var line in lines)
					{
						suspensions.Add(line.BeginNotifySuspensionScope());

						line.IsFirstInSegment = false;
						line.IsActiveDesignation = false;
						line.Highlighter = null;
						line.Link = null;
						line.Designation = null;
					}

					perf.Mark("Cleared line states");

					// Marks the first line of each deposition segment; a segment whose first
					// page:line is not among the loaded lines is skipped.
					foreach (var segment in segments)
					{
						int segmentFirstIndex = lines.FindLineIndex(segment.Limit?.FirstPageLine);

						if (segmentFirstIndex < 0)
							continue;

						var firstLine = lines[segmentFirstIndex];
						suspensions.Add(firstLine.BeginNotifySuspensionScope());
						firstLine.IsFirstInSegment = true;
					}

					perf.Mark("Set segment indicators");

					// With no scenes there is nothing to highlight: the view goes to the first
					// line unless the top line is to be kept.
					if (scenes.Count == 0 && this.HighlightedScenes.Count == 0)
					{
						if (!keepTopLineIfPossible)
							this.TranscriptTopLine = lines[0];

						return;
					}

					// When the selection points at a different deposition than the one shown, no
					// highlights are applied; an unpinned viewer returns to the first line.
					if (this.SelectedDeposition?.IsEquivalent(depo) == false)
					{
						if (!this.IsPinned)
							this.TranscriptTopLine = lines[0];

						return;
					}

					foreach (var d in designations)
					{
						// Only designations whose grandparent, the deposition above their segment,
						// is the active deposition are drawn.
						if (d?.Parent?.Parent?.IsEquivalent(depo) != true)
							continue;

						var highlighter = this.Highlighters.FirstOrDefault(h => h.Value?.Id == d?.Limit?.HighlighterId)?.Value;

						bool isActiveDesignation = d.AutoId == designation?.AutoId;

						int firstIndex = lines.FindLineIndex(d.Limit?.FirstPageLine);
						int lastIndex = lines.FindLineIndex(d.Limit?.LastPageLine);

						// Skips designations whose first page:line is not loaded or whose last
						// page:line is not found at or after it.
						if (firstIndex < 0 || lastIndex < firstIndex)
							continue;

						// Highlight lines in designation
						for (int i = firstIndex; i <= lastIndex; i++)
						{
							var line = lines[i];

							suspensions.Add(line.BeginNotifySuspensionScope());

							// On overlapping designations the active one's color wins: another
							// designation may set the highlighter only on lines not already marked
							// active, and IsActiveDesignation stays set once set. Designation,
							// however, always ends as the last one drawn over the line.
							if (isActiveDesignation || !line.IsActiveDesignation)
								line.Highlighter = highlighter;

							line.IsActiveDesignation |= isActiveDesignation;
							line.Designation = d;

							if (isActiveDesignation)
							{
								// Link markers are shown only for the selected designation,
								// matched to lines by page:line.
								line.Link = links.FirstOrDefault(l => l.PageLine == line.Item.PageLine);
							}
						}
					}

					perf.Mark("Set line states");
				});

				// Update viewer state
				if (!keepTopLineIfPossible)
				{
					// Make sure this isn't from a scroll event
					bool lastOperationWasRegularUpdate =
						!_lastRecordKey.IsEmpty
						&& this._lastRecordKey == designation?.RecordKey;

					// The top line moves only when keepTopLineIfPossible is false, the refresh is
					// not for the designation the last edit stored, and more than a second has
					// passed since that edit. Example: an insert stamps both the time and the new
					// key, so its refresh leaves the scroll where the user was.
					if (!lastOperationWasRegularUpdate && (System.DateTime.Now - this._lastOperationTime).TotalSeconds > 1)
					{
						this.TranscriptTopLine = GetPreferredTopLine();

						perf.Mark("Set top line");
					}
				}
			}
			finally
			{
				perf.Stop();
			}
		}

		/// <summary>
		/// When the selected designation belongs to another deposition, a pinned viewer keeps its
		/// top line and an unpinned one goes to the first line. Otherwise it tries the
		/// designation's first line, then the selected segment's, then the first transcript line,
		/// each accepted only when it belongs to the active deposition; the last two checks compare
		/// by reference. Null when none qualifies.
		/// </summary>
		private ITranscriptLineViewModel GetPreferredTopLine()
		{
			var depo = ActiveDeposition?.Value;

			if (depo is null)
				return null;

			if (depo != null)
			{
				// If the selected designation belongs to another deposition, keep the pinned position or show the first line
				if (!depo.IsEquivalent(SelectedDesignation?.Parent?.Parent))
				{
					if (IsPinned)
						return TranscriptTopLine;

					return TranscriptLines?.FirstOrDefault();
				}
			}

			// Put the first line of the designation at the top of the viewer, falling back to the deposition segment and then the first transcript line
			var designationFirstLine = GetFirstLine(SelectedDesignation);

			if (!depo.IsEquivalent(designationFirstLine?.Deposition))
			{
				designationFirstLine = GetFirstLine(SelectedDepositionSegment);

				if (!ReferenceEquals(depo, designationFirstLine?.Deposition))
				{
					designationFirstLine = TranscriptLines.FirstOrDefault();

					if (!ReferenceEquals(depo, designationFirstLine?.Deposition))
						designationFirstLine = null;
				}
			}

			return designationFirstLine;
		}

		/// <summary>
		/// Resets the viewer to empty. ClearSearch runs first so search marks are removed from
		/// lines still loaded; setting ActiveDeposition to null unbinds the old deposition and
		/// starts OnActiveDepositionChanged, which sets the "No transcript selected." label.
		/// </summary>
		private void ClearContent()
		{
			ClearSearch();

			TranscriptLines.Clear();
			SelectedTranscriptLines.Clear();
			SearchResults.Clear();
			Highlighters = ReadOnlyArray<RecordOption<Highlighter>>.Empty;
			SelectedDeposition = null;
			SelectedScript = null;
			ActiveHighlighter = null;
			ActiveDeposition = null;
			TranscriptTopLine = null;
		}

		/// <summary>
		/// Resets MatchInfo on each result line so FindNext and FindPrevious no longer stop on it,
		/// then empties the list.
		/// </summary>
		private void ClearSearchResults()
		{
			SearchStatus = "";

			foreach (var line in SearchResults.ReadOnly)
				line.MatchInfo = TranscriptSearchMatchInfo.None;

			SearchResults.Clear();
			OnPropertyChanged(nameof(HasSearchText));
		}

		/// <summary>
		/// Zoom in is enabled while the font is below the largest configured size and zoom out
		/// while it is above the smallest; a font between two sizes enables both.
		/// </summary>
		private void RefreshZoom()
		{
			var settings = OblaRoContext.AppSettings.Designations;

			float maxSize = settings.TranscriptTextSizes.Max();
			float minSize = settings.TranscriptTextSizes.Min();

			CanZoomIn = settings.TranscriptTextStyle.Format.FontSize < maxSize;
			CanZoomOut = settings.TranscriptTextStyle.Format.FontSize > minSize;
		}

		/// <summary>
		/// Updates the label and publish availability, mirrors the active deposition into
		/// SelectedDeposition and clears the search, whose matches belong to the old lines, before
		/// refreshing. When unpinned, the SelectedDeposition setter calls SetActiveDeposition,
		/// which returns at once because the AutoId already matches.
		/// </summary>
		private async Task OnActiveDepositionChanged()
		{
			var depo = ActiveDeposition?.Value;
			SourceLabel = depo?.GetLabel() ?? "No transcript selected.";
			CanPublishSelectionAsVideo = depo?.IsTranscriptSynced() ?? false;
			SelectedDeposition = depo;
			ClearSearch();
			
			// Load the current view
			if (ViewModelContext.Case.TryHold(out var caseContext))
			{
				using var _1 = caseContext;

				using var repo = await caseContext.Repository.OpenRead();

				await RefreshHighlightedLines(false, false, repo);
			}
		}

		/// <summary>
		/// Loads the active deposition's lines into TranscriptLines. With keepTopLine it records
		/// the top line's index and the selected lines' indices to restore afterwards; otherwise
		/// both start fresh. Any return before didReload is set, for a missing deposition or
		/// transcript, a record that no longer exists or unreadable lines, leaves both lists
		/// cleared by the finally block.
		/// </summary>
		private async Task ReloadTranscriptLines(bool keepTopLine, IRepositoryReadContext repo)
		{
			var depo = ActiveDeposition?.Value;
			var transcript = depo?.Transcript;

			// Reload transcript lines
			bool didClear = TranscriptLines.Count > 0;

			// Preserve scroll position
			int topLineIndex = TranscriptTopLine?.LineIndex ?? 0;

			// Preserve selection
			int[] selectedIndices = Array.Empty<int>();

			if (!keepTopLine)
			{
				TranscriptTopLine = null;
				topLineIndex = 0;
			}
			else
				selectedIndices = SelectedTranscriptLines.Select(s => s.LineIndex).ToArray();

			bool didReload = false;

			try
			{
				if (depo is null || transcript is null)
					return;

				try
				{
					if (!await repo.Exists(depo))
						return;
				}
				catch (ArgumentException)
				{
					// An ArgumentException from Exists drops the active deposition altogether,
					// which also unbinds it.
					ActiveDeposition = null;
					return;
				}

				// ChildCount is set from the repository's count before LoadChildren runs.
				int transcriptLineCount = await repo.GetChildCount(depo);
				depo.ChildCount = transcriptLineCount;

				await depo.LoadChildren(repo);

				if (!depo.TryGetTranscriptLines(out var transcriptLines))
				{
					string path = transcript.GetAbsoluteFilePath();

					// The missing-file error is logged only when lines were showing before this
					// reload, and only when the file is in fact absent.
					if (didClear && !OblaRoContext.FileManager.IsFile(path))
						Log.Error("Transcript file not found:" + Str.Nl2 + path, LogAspect.Media_Playback);

					return;
				}

				didReload = true;

				var originalLines = TranscriptLines.ReadOnly;
				var originalFirstLine = originalLines.FirstOrDefault()?.Deposition;

				// Replace the transcript lines without rebinding the item view models when the first line belongs to the same deposition
				// This is a performance optimization - it allows us to avoid unloading videos, etc.
				if (originalFirstLine?.IsEquivalent(depo) == true)
				{
					// Fast path for the same deposition with the same line count and the same
					// first and last page:line. The existing view models keep their bindings and
					// only their Item is swapped on the main thread, null first so each assignment
					// is a change from null. Top line and selection are left as they were.
					if (transcriptLines.Count == originalLines.Count
						&& originalLines[0].Item.PageLine == transcriptLines[0].PageLine
						&& originalLines[^1].Item.PageLine == transcriptLines[^1].PageLine)
					{
						await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
						{
							for (var i = 0; i < originalLines.Count; i++)
							{
								var vm = originalLines[i];
								vm.Item = null;
								vm.Item = transcriptLines[i];
							}
						});

						// Only a reload of the same shape ends here. Another deposition, or this
						// one with another line count or page:line range, is rebuilt below.
						return;
					}
				}

				var lines = transcriptLines.Select((l, i) => TranscriptToolkit.CreateLineModel(l, depo, i)).ToReadOnly();

				// The top line is set before SetItems while notifications of both the view model
				// and the list are suspended.
				using (this.BeginNotifySuspensionScope(false))
				using (this.TranscriptLines.BeginNotifySuspensionScope(false))
				{
					// topLineIndex is an index into the new list. It is 0 unless the top line
					// is being kept; a kept top line past the new end becomes the last line.
					this.TranscriptTopLine = lines[Math.Min(topLineIndex, lines.Count - 1)];
					this.TranscriptLines.SetItems(lines);
				}

				// Selection is restored by index into the new list; indices past its end are
				// dropped. Without keepTopLine the index list is empty and the selection is
				// cleared.
				if (selectedIndices.Length > 0)
				{
					var selectedLines = new List<ITranscriptLineViewModel>();

					foreach (int index in selectedIndices)
					{
						if (index >= lines.Count)
							continue;

						selectedLines.Add(lines[index]);
					}

					SelectedTranscriptLines.SetItems(selectedLines.AsReadOnlyArray());
				}
				else
					SelectedTranscriptLines.Clear();
			}
			finally
			{
				if (!didReload)
				{
					TranscriptLines.Clear();
					SelectedTranscriptLines.Clear();
				}
			}
		}

		private void OnSelectedLinesChanged()
		{
			var depo = ActiveDeposition?.Value;
			var selectedDepo = SelectedDeposition;
			var scene = SelectedScene;
			var designation = SelectedDesignation;
			var selectedLines = SelectedTranscriptLines.ReadOnly.OrderBy(l => l.LineIndex).ToReadOnly();

			// Update selection state
			bool hasSelectedLines = selectedLines.Count > 0;
			// The scene-relative flags need the selected deposition to be the one shown and both a
			// scene and a designation selected.
			bool hasAvailableDepo = selectedDepo?.IsEquivalent(depo) == true && scene is not null && designation is not null;

			bool hasContiguousSelectedLines = false;
			bool hasAnyOverlapInSelectedScene = false;
			bool hasPartialOverlapInSelectedScene = false;
			bool hasLinesBeginningAfterSelectedSceneStart = false;
			bool hasLinesEndingBeforeSelectedSceneStop = false;

			if (selectedLines.Count > 0)
			{
				var first = selectedLines[0];
				var last = selectedLines[^1];
				bool hasSelection = false;
				bool isContiguous = true;
				// Contiguity is judged by LineIndex, not page:line: indices 7, 8, 9 pass, while 7,
				// 9 fail at the second line.
				int lastSelectedIndex = first.LineIndex - 1;

				foreach (var line in selectedLines)
				{
					hasSelection = true;

					if (line.LineIndex != lastSelectedIndex + 1)
					{
						isContiguous = false;
						break;
					}

					lastSelectedIndex++;
				}

				hasContiguousSelectedLines = hasSelection && isContiguous;

				// Overlap requires a contiguous selection; any single selected line inside the
				// designation's limit is enough.
				if (hasContiguousSelectedLines && hasAvailableDepo)
				{
					var designationFirst = designation.Limit?.FirstPageLine ?? PageLine.MinValue;
					var designationLast = designation.Limit?.LastPageLine ?? PageLine.MinValue;

					foreach (var line in selectedLines)
					{
						if (designationFirst <= line.Item.PageLine  && line.Item.PageLine <= designationLast)
						{
							hasAnyOverlapInSelectedScene = true;
							break;
						}
					}
				}

				if (hasAnyOverlapInSelectedScene && hasAvailableDepo)
				{
					var designationFirst = designation.Limit.FirstPageLine;
					var designationLast = designation.Limit.LastPageLine;
					var selectedFirst = first.Item.PageLine;
					var selectedLast = last.Item.PageLine;

					hasPartialOverlapInSelectedScene = selectedFirst > designationFirst || selectedLast < designationLast;
				}

				// The begin and end tests use only the first and last selected lines and do not
				// require a contiguous selection.
				if (hasSelectedLines && hasAvailableDepo)
				{
					var designationFirst = designation.Limit.FirstPageLine;
					var designationLast = designation.Limit.LastPageLine;
					var selectedLine = first.Item.PageLine;

					hasLinesBeginningAfterSelectedSceneStart = designationFirst < selectedLine && selectedLine <= designationLast;
				}

				if (hasSelectedLines && hasAvailableDepo)
				{
					var designationFirst = designation.Limit.FirstPageLine;
					var designationLast = designation.Limit.LastPageLine;
					var selectedLine = last.Item.PageLine;

					hasLinesEndingBeforeSelectedSceneStop = designationFirst <= selectedLine && selectedLine < designationLast;
				}
			}

			HasContiguousSelectedLines = hasContiguousSelectedLines;
			HasSelectedLines = hasSelectedLines;
			CanPreviewSelection = hasContiguousSelectedLines && depo.IsTranscriptSynced();
			
			HasContiguousSelectedLinesInSelectedScene = hasAnyOverlapInSelectedScene;
			HasPartialContiguousSelectedLinesInSelectedScene = hasPartialOverlapInSelectedScene;
			HasSelectedRangeBeginInSelectedSceneAfterLimitStart = hasLinesBeginningAfterSelectedSceneStart;
			HasSelectedRangeEndInSelectedSceneBeforeLimitStop = hasLinesEndingBeforeSelectedSceneStop;

			// The stored flags' setters notify only on change; these calls also cover the computed
			// combinations, whose other inputs such as the selected scene or read-only state may
			// change without any stored flag changing.
			OnPropertyChanged(nameof(HasSelectedLines));
			OnPropertyChanged(nameof(HasContiguousSelectedLines));
			OnPropertyChanged(nameof(HasContiguousSelectedLinesInSelectedScene));
			OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScript));
			OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScene));
			OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScript));
			OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScene));
			OnPropertyChanged(nameof(HasSingleSelectedLineInSelectedScene));
			OnPropertyChanged(nameof(HasSelectedRangeBeginInSelectedSceneAfterLimitStart));
			OnPropertyChanged(nameof(HasSelectedRangeBeginInSelectedSceneAfterLimitStartAndNotReadOnly));
			OnPropertyChanged(nameof(HasSelectedRangeEndInSelectedSceneBeforeLimitStop));
			OnPropertyChanged(nameof(HasSelectedRangeEndInSelectedSceneBeforeLimitStopAndNotReadOnly));
			OnPropertyChanged(nameof(HasPartialContiguousSelectedLinesInSelectedSceneAndNotReadOnly));
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Detaches from toolkit change events, then reloads; ReloadAll clears content before it
		/// checks for an open case.
		/// </summary>
		protected override async Task OnCaseClosed(CaseClosedMessage msg)
		{
			TranscriptToolkit.HighlightersChanged -= TranscriptToolkit_HighlightersChanged;
			TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;

			await base.OnCaseClosed(msg);
			await ReloadAll();
		}

		/// <summary>
		/// Subscribes to toolkit events only after the reload has built the highlighter and
		/// deposition options.
		/// </summary>
		protected override async Task OnCaseOpened(CaseOpenedMessage msg)
		{
			await base.OnCaseOpened(msg);

			await ReloadAll();

			TranscriptToolkit.HighlightersChanged += TranscriptToolkit_HighlightersChanged;
			TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
		}

		/// <summary>
		/// Change, child collection and child-deleted events of the designation all lead to
		/// RefreshHighlightedLines; SelectedDesignation's setter pairs each bind with an unbind of
		/// the previous designation.
		/// </summary>
		private void BindDesignation(Designation designation)
		{
			if (designation is null)
				return;

			designation.AssociatedChangedAsync += Designation_AssociatedChanged;
			designation.ChildCollectionChanged += Designation_ChildCollectionChanged;
			designation.ChildAssociatedDeleted += Designation_ChildAssociatedDeleted;
		}

		private void UnbindDesignation(Designation designation)
		{
			if (designation is null)
				return;

			designation.AssociatedChangedAsync -= Designation_AssociatedChanged;
			designation.ChildCollectionChanged -= Designation_ChildCollectionChanged;
			designation.ChildAssociatedDeleted -= Designation_ChildAssociatedDeleted;
		}

		/// <summary>
		/// Only the active deposition is bound; ActiveDeposition's setter unbinds the old one
		/// before binding the new.
		/// </summary>
		private void BindDeposition(Deposition depo)
		{
			depo.Changed += Deposition_Changed;
		}

		private void UnbindDeposition(Deposition depo)
		{
			depo.Changed -= Deposition_Changed;
		}

		/// <summary>
		/// A changed deposition forces its lines to reload while keeping the top line and selection
		/// where possible.
		/// </summary>
		private void Deposition_Changed(object sender, EventArgs e)
		{
			RefreshHighlightedLines(forceRefresh: true, keepTopLineIfPossible: true)
				.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		private void Designation_ChildAssociatedDeleted(object sender, RecordKeysEventArgs e)
		{
			RefreshHighlightedLines().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		private void Designation_ChildCollectionChanged(object sender, CollectionChangeEventArgs e)
		{
			RefreshHighlightedLines().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// The refresh task is returned to the event raiser rather than started detached like the
		/// other designation handlers.
		/// </summary>
		private Task Designation_AssociatedChanged(object? sender, EventArgs e)
		{
			return RefreshHighlightedLines();
		}

		/// <summary>
		/// Takes the first case record in the message; with none, null is passed and
		/// LoadSelectedRecord falls back to the media bar selection.
		/// </summary>
		private void HandleRecordSelectionChanged(object a, RecordSelectionChangedMessage msg)
		{
			LoadSelectedRecord(msg.Records.OfType<ICaseRecord>().FirstOrDefault()).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		private Task TranscriptToolkit_HighlightersChanged(object? sender, EventArgs e)
		{
			return RebuildHighlighterOptions();
		}

		/// <summary>
		/// Wraps the synchronous rebuild in a task to fit the event's task-returning handler
		/// signature.
		/// </summary>
		private Task TranscriptToolkit_DepositionsChanged(object? sender, EventArgs e)
		{
			return TaskHelper.InvokeAndReturnAsTask(RebuildDepositionOptions);
		}

		private void HandleSelectedTranscriptLinesItemsChanged(object sender, CollectionChangeEventArgs<ITranscriptLineViewModel> e)
		{
			OnSelectedLinesChanged();
		}

		#endregion
	}
}
