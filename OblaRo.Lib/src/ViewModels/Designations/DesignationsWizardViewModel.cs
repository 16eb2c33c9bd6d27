/*
 * Lets the user build designation lists as an ordered set of wizard lines, where each line is a
 * script, deposition, highlighter or designation entry, and then save them to the case repository.
 * Lines come from picking options, importing text files, or cloning stored scripts, and each one
 * is inserted at the caret, which InsertionIndex maps to a line. Sorting, overlap removal and
 * page-to-page merging turn the lines into script records through the tree model, change them with
 * the transcript toolkit, and rebuild the lines from the result. Validation collects problem
 * lines, and when the lines are valid and AutoUpdate is on it schedules a throttled rebuild of the
 * preview tree. Saving validates, confirms replacement of stored lists whose ids collide, then
 * inserts the scripts and commits; option lists refresh when the view appears and on toolkit
 * change events, which are subscribed only between OnViewAppeared and OnViewDisappeared.
 */
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Diagnostics;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using System.ComponentModel;

namespace OblaRo.ViewModels.Designations
{
	/// <summary>
	/// Registered per dependency, so each resolution of IDesignationsWizardViewModel gets its own
	/// wizard with its own lines.
	/// </summary>
	[ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof( IDesignationsWizardViewModel ) )]
	public class DesignationsWizardViewModel : CaseScopedDialogViewModel, IDesignationsWizardViewModel
	{
		#region Fields

		/// <summary>
		/// Builds the record editor dialog that AddNewScript uses to collect the new script's id
		/// and name.
		/// </summary>
		private readonly Func<ICaseContext, IEditRecordViewModel> _editRecordModelFactory;
		/// <summary>
		/// Creates each line view model; the wizard passes itself so every line is bound to this
		/// instance.
		/// </summary>
		private readonly Func<ICaseContext, IDesignationsWizardViewModel, IDesignationsWizardLineViewModel> _lineModelFactory;
		/// <summary>
		/// Unfiltered script choices; ScriptOptions holds the subset that matches ScriptFilter.
		/// </summary>
		private IReadOnlyArray<RecordOption<DesignationScript>> _allScriptOptions = ReadOnlyArray<RecordOption<DesignationScript>>.Empty;
		private IReadOnlyArray<RecordOption<Deposition>> _allDepositionOptions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
		private string? _parsedTextError;
		private string? _parsedTextWarning;
		private IReadOnlyArray<RecordOption<DesignationScript>> _scriptOptions = ReadOnlyArray<RecordOption<DesignationScript>>.Empty;
		private IReadOnlyArray<RecordOption<Highlighter>> _highlighterOptions = ReadOnlyArray<RecordOption<Highlighter>>.Empty;
		private IReadOnlyArray<RecordOption<Deposition>> _depositionOptions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
		private IReadOnlyArray<Highlighter> _highlighters = ReadOnlyArray<Highlighter>.Empty;
		private IReadOnlyArray<Deposition> _depositions = ReadOnlyArray<Deposition>.Empty;
		/// <summary>
		/// Mirrored into app settings by the AutoUpdate setter and read back in OnViewAppeared.
		/// </summary>
		private bool _autoUpdate;
		private bool _backUpBeforeUpdate;
		/// <summary>
		/// Index into Lines of the line that holds the caret; kept in step with InsertionIndex.
		/// </summary>
		private int _currentLineIndex;
		/// <summary>
		/// Caret offset in characters, where every line counts as its text length plus 4.
		/// </summary>
		private int _insertionIndex;
		private bool _isInsertionAtEndOfLine;
		private Highlighter? _currentLineHighlighter;
		/// <summary>
		/// A counter rather than a flag, so overlapping loads such as AddScripts and a tree build
		/// keep IsLoading true until the last one finishes.
		/// </summary>
		private int _loadCount;
		private bool _isSaving;
		private string? _depositionFilter;
		private string? _scriptFilter;
		private bool _showInstructions;
		private bool _suppressInstructions;

		private bool _showWarnings;
		private List<string> _problemLines;
		/// <summary>
		/// Read and written only under SyncLock; it keeps a second BuildTreeInternal call from
		/// starting while one is running.
		/// </summary>
		private bool _isBuildingTree;

		#endregion // Fields

		#region Fields/Internal

		private List<DesignationScene> DeletedScenes { get; } = new List<DesignationScene>();

		#endregion // Fields/Internal

		#region Properties

		/// <summary>
		/// Replacing the full list also replaces the visible list, but the ScriptFilter text itself
		/// is left unchanged.
		/// </summary>
		public IReadOnlyArray<RecordOption<DesignationScript>> AllScriptOptions
		{
			get => _allScriptOptions;
			set
			{
				// SetProperty reports no change for an equal value, and the dependent
				// notifications are then skipped.
				if( !Notifier.SetProperty( ref _allScriptOptions, value ) )
					return;

				ScriptOptions = value; // Clear any filter

				OnPropertyChanged( nameof( HasScripts ) );
				OnPropertyChanged( nameof( AllScriptOptions ) );
			}
		}

		public IReadOnlyArray<RecordOption<Deposition>> AllDepositionOptions
		{
			get => _allDepositionOptions;
			set
			{
				if( !Notifier.SetProperty( ref _allDepositionOptions, value ) )
					return;

				DepositionOptions = value; // Clear any filter

				OnPropertyChanged( nameof( HasDepositions ) );
				OnPropertyChanged( nameof( AllDepositionOptions ) );
			}
		}

		public string? ParsedTextError
		{
			get => _parsedTextError;
			set
			{
				if( !Notifier.SetProperty( ref _parsedTextError, value ) )
					return;

				OnPropertyChanged( nameof( HasParseError ) );
				OnPropertyChanged( nameof( ParsedTextError ) );
			}
		}

		public string? ParsedTextWarning
		{
			get => _parsedTextWarning;
			set
			{
				if( !Notifier.SetProperty( ref _parsedTextWarning, value ) )
					return;

				OnPropertyChanged( nameof( HasParseWarning ) );
				OnPropertyChanged( nameof( ParsedTextWarning ) );
			}
		}

		/// <summary>
		/// Null, empty or whitespace-only text all count as having no error.
		/// </summary>
		public bool HasParseError => !string.IsNullOrWhiteSpace( ParsedTextError );
		public bool HasParseWarning => !string.IsNullOrWhiteSpace( ParsedTextWarning );

		public ITranscriptToolkit TranscriptToolkit { get; }

		public IDesignationsTreeViewModel TreeModel { get; }

		public IReadOnlyArray<RecordOption<DesignationScript>> ScriptOptions
		{
			get => _scriptOptions;
			set => Notifier.SetProperty( ref _scriptOptions, value );
		}

		public IReadOnlyArray<RecordOption<Highlighter>> HighlighterOptions
		{
			get => _highlighterOptions;
			set => Notifier.SetProperty( ref _highlighterOptions, value );
		}

		public IReadOnlyArray<RecordOption<Deposition>> DepositionOptions
		{
			get => _depositionOptions;
			set => Notifier.SetProperty( ref _depositionOptions, value );
		}

		public IReadOnlyArray<Highlighter> Highlighters
		{
			get => _highlighters;
			set => Notifier.SetProperty( ref _highlighters, value );
		}

		public IReadOnlyArray<Deposition> Depositions
		{
			get => _depositions;
			set => Notifier.SetProperty( ref _depositions, value );
		}

		/// <summary>
		/// Persisted to the app settings on every change; switching it on validates the lines at
		/// once, which can schedule a tree rebuild.
		/// </summary>
		public bool AutoUpdate
		{
			get => _autoUpdate;
			set
			{
				if( !Notifier.SetProperty( ref _autoUpdate, value ) )
					return;

				OblaRoContext.AppSettings.Designations.IsWizardAutoUpdateEnabled = value;
				if( value )
					ValidateLines();

				OnPropertyChanged( nameof( AutoUpdate ) );
			}
		}

		public bool BackUpBeforeUpdate
		{
			get => _backUpBeforeUpdate;
			set
			{
				if( !Notifier.SetProperty( ref _backUpBeforeUpdate, value ) )
					return;

				OblaRoContext.AppSettings.Designations.IsWizardBackupExistingEnabled = value;

				OnPropertyChanged( nameof( BackUpBeforeUpdate ) );
			}
		}

		/// <summary>
		/// Validates the line the caret is leaving, so a line's error shows once the user moves off
		/// it.
		/// </summary>
		public int CurrentLineIndex
		{
			get => _currentLineIndex;
			set
			{
				if( !Notifier.SetProperty( ref _currentLineIndex, value, out var oldValue ) )
					return;

				var lines = Lines.ReadOnly;
				// The old index can point past the end after lines were removed, so it is
				// range-checked before use.
				if( oldValue >= 0 && oldValue <= lines.Count - 1 )
				{
					var oldLine = lines[oldValue];
					oldLine.Validate();
				}

				OnPropertyChanged( nameof( CurrentLineIndex ) );
			}
		}

		public int InsertionIndex
		{
			get => _insertionIndex;
			set
			{
				// The line mapping still runs when the offset is unchanged; only the
				// InsertionIndex notification is skipped.
				bool notifyValue = true;
				if( !Notifier.SetProperty( ref _insertionIndex, value ) )
					notifyValue = false;

				using( BeginNotifySuspensionScope( false ) )
				{
					// Offset 0, or no lines at all, puts the caret at the start of the first line.
					if( value == 0 || Lines.Count == 0 )
					{
						IsInsertionAtEndOfLine = false;
						CurrentLineIndex = 0;
						CurrentLineHighlighter = FindHighlighterAtLine( 0 );
					}
					else
					{
						// Determine which line the insertion index belongs to
						var index = value;
						var lineIndex = -1;
						var lines = Lines.ReadOnly;

						foreach( var line in lines )
						{
							index -= (line.Text.Length + 4); // crlf adjustment
							++lineIndex;

							if( index <= 0 )
								break;
						}

						// An offset past the last line leaves lineIndex on the last line, and the
						// clamp also covers a list that yields -1.
						lineIndex = Math.Max( 0, Math.Min( ( lines.Count - 1 ), lineIndex ) );
						// Empty lines never count as end-of-line. Otherwise the residue must be at
						// least -2, which is within two characters of where the line's separator
						// starts.
						IsInsertionAtEndOfLine = !string.IsNullOrEmpty( lines[lineIndex].Text ) && index >= -2;
						// The highlighter is found before CurrentLineIndex changes, because that
						// setter validates the line being left.
						CurrentLineHighlighter = FindHighlighterAtLine( lineIndex );
						CurrentLineIndex = lineIndex;
					}
				}
				if( notifyValue )
					OnPropertyChanged( nameof( InsertionIndex ) );
			}
		}

		public bool IsInsertionAtEndOfLine
		{
			get => _isInsertionAtEndOfLine;
			set => Notifier.SetProperty( ref _isInsertionAtEndOfLine, value );
		}

		public Highlighter? CurrentLineHighlighter
		{
			get => _currentLineHighlighter;
			set => Notifier.SetProperty( ref _currentLineHighlighter, value );
		}

		/// <summary>
		/// IsLoading and CanSave are derived from this value, so they are re-announced on every
		/// change.
		/// </summary>
		public int LoadCount
		{
			get => _loadCount;
			set
			{
				if( !Notifier.SetProperty( ref _loadCount, value ) )
					return;

				OnPropertyChanged( nameof( IsLoading ) );
				OnPropertyChanged( nameof( CanSave ) );
				OnPropertyChanged( nameof( LoadCount ) );
			}
		}

		public bool IsSaving
		{
			get => _isSaving;
			set
			{
				if( !Notifier.SetProperty( ref _isSaving, value ) )
					return;

				OnPropertyChanged( nameof( CanSave ) );
				OnPropertyChanged( nameof( IsSaving ) );
			}
		}

		/// <summary>
		/// Saving is blocked while any load is running or a save is already in progress.
		/// </summary>
		public bool CanSave => !IsLoading && !IsSaving;

		public bool IsLoading => LoadCount > 0;

		public IObservableList<IDesignationsWizardLineViewModel> Lines { get; }

		/// <summary>
		/// Filled by RefreshContent with the ids of stored media of the listed non-script types.
		/// </summary>
		public IReadOnlyArray<string> NonScriptIds { get; set; } = ReadOnlyArray<string>.Empty;

		/// <summary>
		/// A null options array reads as no scripts.
		/// </summary>
		public bool HasScripts => AllScriptOptions?.Count > 0;

		public bool HasDepositions => AllDepositionOptions?.Count > 0;

		public bool HasHighlighters => HighlighterOptions?.Count > 0;

		public string? DepositionFilter
		{
			get => _depositionFilter;
			set
			{
				if( !Notifier.SetProperty( ref _depositionFilter, value ) )
					return;

				OnDepositionFilterChanged();
				OnPropertyChanged( nameof( HasDepositionFilter ) );
				OnPropertyChanged( nameof( DepositionFilter ) );
			}
		}

		public string? ScriptFilter
		{
			get => _scriptFilter;
			set
			{
				if( !Notifier.SetProperty( ref _scriptFilter, value ) )
					return;

				OnScriptFilterChanged();
				OnPropertyChanged( nameof( HasScriptFilter ) );
				OnPropertyChanged( nameof( ScriptFilter ) );
			}
		}

		public bool ShowWarnings
		{
			get => _showWarnings;
			set
			{
				if( !Notifier.SetProperty( ref _showWarnings, value ) )
					return;

				OnPropertyChanged( nameof( ShowWarnings ) );
			}
		}

		public bool HasDepositionFilter => !string.IsNullOrEmpty( DepositionFilter );
		public bool HasScriptFilter => !string.IsNullOrEmpty( ScriptFilter );

		/// <summary>
		/// Preset to the transcripts format for the import command bound to this dialog.
		/// </summary>
		public ImportCommandParameter ImportTranscriptsCommandParameter { get; } = new ImportCommandParameter()
		{
			Format = ImportFormat.Transcripts,
		};

		/// <summary>
		/// Rebuilt from scratch on every validation pass and copied as-is to the clipboard.
		/// </summary>
		public List<string> ProblemLines { get; } = new List<string>();

		public bool ShowInstructions
		{
			get => _showInstructions;
			set
			{
				if( !Notifier.SetProperty( ref _showInstructions, value ) )
					return;

				OnPropertyChanged( nameof( ShowInstructions ) );
			}
		}
		public bool SuppressInstructions
		{
			get => _suppressInstructions;
			set
			{
				if( !Notifier.SetProperty( ref _suppressInstructions, value ) )
					return;

				OnPropertyChanged( nameof( SuppressInstructions ) );
			}
		}

		#endregion // Properties

		#region Constructors

		public DesignationsWizardViewModel(
			ICaseContext caseContext,
			Func<ICaseContext, IDesignationsWizardViewModel, IDesignationsWizardLineViewModel> lineModelFactory,
			Func<ICaseContext, IEditRecordViewModel> editRecordModelFactory,
			IDesignationsTreeViewModel treeModel,
			ITranscriptToolkit transcriptToolkit,
			IViewModelContext viewModelContext ) : base( caseContext, viewModelContext )
		{
			_editRecordModelFactory = editRecordModelFactory;
			_lineModelFactory = lineModelFactory;

			TreeModel = treeModel;
			TranscriptToolkit = transcriptToolkit;

			// The constructor starts with instructions shown and warnings hidden; the first line
			// added or validated hides the instructions.
			DisplayName = "Designation Wizard";

			DeletedScenes.Clear();

			ShowInstructions = true;
			ShowWarnings = false;
			_problemLines = new List<string>();

			// The line list is created with view synchronization enabled before it is exposed as
			// Lines.
			var lines = new ObservableList<IDesignationsWizardLineViewModel>();
			this.SetViewSynchronizationEnabled( lines, true );
			Lines = lines;
		}

		#endregion // Constructors

		#region Methods

		/// <summary>
		/// Rebuilds the line order from the script records built from the lines. Each script line
		/// is followed by its scenes, sorted by deposition order, highlighter and page/line as
		/// requested. A deposition or highlighter header is emitted only when it differs from the
		/// last one emitted, and existing header lines are reused before new ones are created. Each
		/// placed line is removed from the working copy so it is placed once, and lines not reached
		/// in the walk are not carried into the new list.
		/// </summary>
		public async Task SortScenes( bool byDeposition, bool byHighlighter, bool byPageLine )
		{
			var allLines = Lines.ReadOnly;
			var lines = allLines.ToList();
			IReadOnlyArray<DesignationScript> scripts;
			using( var repo = await CaseContext.Repository.OpenRead() )
				scripts = await TreeModel.CreateTreeItems( allLines, repo );

			// Returns before validating when the lines form no scripts. Validation suppresses
			// auto-update, so sorting never schedules a tree build.
			if( scripts.Count == 0 )
				return;
			if( !ValidateLines( true ) )
				return;

			// Now for sorting...
			var sortedLines = new List<IDesignationsWizardLineViewModel>();

			// Left null when not sorting by deposition, and each script then sorts with an empty
			// deposition order.
			Dictionary<IScriptRecord, List<Deposition>>? depositionsMap = null;
			if( byDeposition )
				depositionsMap = await TranscriptToolkit.GetDepositionOrder( scripts, CaseContext );

			var highlighters = TranscriptToolkit.Highlighters;
			// These trackers are not reset per script, so a header is skipped whenever it matches
			// the last header emitted, even across script boundaries.
			var depoIdForLastLine = string.Empty;
			var highlighterForLastRange = 0;
			foreach( var script in scripts )
			{
				var order = depositionsMap?[script] ?? new List<Deposition>();
				var scenes = script.Children.OfType<ISceneRecord>().OrderBy( order, byHighlighter, byPageLine ).ToReadOnly();
				var listLine = lines.FirstOrDefault( l => l.IsScript && l.ScriptRecord?.Id == script.Id );
				Guard.IsNotNull( listLine, nameof( listLine ) );
				sortedLines.Add( listLine );
				lines.Remove( listLine );
				foreach( var scene in scenes )
				{
					var designation = scene.Attachment as Designation;
					var range = designation?.Limit;
					var depo = designation?.Parent?.Parent;
					// Scenes without a designation, a limit or a grandparent deposition add no
					// lines.
					if( designation == null || range == null || depo == null )
						continue;

					if( depo.Id != depoIdForLastLine )
					{
						var depoLine = lines.FirstOrDefault( l => l.IsDeposition && l.Deposition?.Id == depo.Id ) ?? CreateLine( depo );
						Guard.IsNotNull( depoLine, nameof( depoLine ) );
						sortedLines.Add( depoLine );
						lines.Remove( depoLine );
						depoIdForLastLine = depo.Id;
					}

					if( range.HighlighterId != highlighterForLastRange )
					{
						var highlighterLine = lines.FirstOrDefault( l => l.IsHighlighter && l.Highlighter?.Id == range.HighlighterId );
						if( highlighterLine == null )
						{
							var hl = highlighters.FirstOrDefault( h => h.Id == range.HighlighterId );
							Guard.IsNotNull( hl, nameof( hl ) );
							highlighterLine = CreateLine( hl );
						}
						Guard.IsNotNull( highlighterLine, nameof( highlighterLine ) );
						sortedLines.Add( highlighterLine );
						lines.Remove( highlighterLine );
						highlighterForLastRange = range.HighlighterId;
					}

					// The designation line is matched by page/line range equality; the first
					// remaining match wins, and removing it lets a repeated range match the next
					// line.
					var line = lines.FirstOrDefault( l => l.IsDesignation && l.Designation?.Limit?.PageLineRange == range.PageLineRange );
					Guard.IsNotNull( line, nameof( line ) );
					sortedLines.Add( line );
					lines.Remove( line );
				}
			}

			Lines.Clear();
			Lines.SetItems( sortedLines.AsReadOnlyArray() );
		}

		/// <summary>
		/// Going through the filter setters restores the full option lists.
		/// </summary>
		public void ResetFilters()
		{
			DepositionFilter = null;
			ScriptFilter = null;
		}

		/// <summary>
		/// Converts the lines to scripts, lets the toolkit remove overlapping designations, and
		/// replaces every line with lines regenerated from the returned scripts.
		/// </summary>
		public async Task RemoveOverlaps()
		{
			ShowInstructions = false;
			IReadOnlyArray<DesignationScript> scripts;
			using( var repo = await CaseContext.Repository.OpenRead() )
				scripts = await TreeModel.CreateTreeItems( Lines.ReadOnly, repo );

			try
			{
				var deOverlapped = await TranscriptToolkit.RemoveDesignationOverlaps( scripts, false, CaseContext );
				var lines = new List<IDesignationsWizardLineViewModel>();
				using( var repo = await CaseContext.Repository.OpenRead() )
				{
					foreach( var script in deOverlapped.OfType<DesignationScript>() )
						lines.AddRange( await CreateLines( script, repo ) );
				}
				Lines.SetItems( lines.AsReadOnlyArray() );
			}
			catch( OperationCanceledException )
			{
			}
		}

		/// <summary>
		/// Loads each script's children, then lets the toolkit merge each script's scenes. A merge
		/// is detected by the child count changing; if no count changes the lines are not touched,
		/// otherwise they are regenerated from the same script objects.
		/// </summary>
		public async Task MergePageToPage()
		{
			ShowInstructions = false;
			IReadOnlyArray<DesignationScript> scripts;
			using( var repo = await CaseContext.Repository.OpenRead() )
				scripts = await TreeModel.CreateTreeItems( Lines.ReadOnly, repo );

			var didMerge = false;
			using( var repo = await CaseContext.Repository.OpenRead() )
				await repo.LoadChildren( scripts );

			foreach( var script in scripts )
			{
				var count = script.ChildCount;
				await TranscriptToolkit.MergePageToPage( script.Children.ReadOnly, false, CaseContext );
				if( count != script.ChildCount )
					didMerge = true;
			}
			if( !didMerge )
				return;

			var lines = new List<IDesignationsWizardLineViewModel>();
			using( var repo = await CaseContext.Repository.OpenRead() )
			{
				foreach( var script in scripts )
					lines.AddRange( await CreateLines( script, repo ) );
			}

			Lines.SetItems( lines.AsReadOnlyArray() );
		}

		/// <summary>
		/// Text lines take their meaning from the text, while the overloads below configure a line
		/// from a record. All overloads hide the instructions.
		/// </summary>
		public IDesignationsWizardLineViewModel CreateLine( string text )
		{
			ShowInstructions = false;
			var line = _lineModelFactory( CaseContext, this );
			line.Text = text;
			ShowInstructions = false;
			return line;
		}

		public IDesignationsWizardLineViewModel CreateLine( DesignationScript script )
		{
			ShowInstructions = false;
			var line = _lineModelFactory( CaseContext, this );
			line.SetAsScript( script );
			return line;
		}

		public IDesignationsWizardLineViewModel CreateLine( Highlighter highlighter )
		{
			ShowInstructions = false;
			var line = _lineModelFactory( CaseContext, this );
			line.SetAsHighlighter( highlighter );
			return line;
		}

		public IDesignationsWizardLineViewModel CreateLine( Deposition deposition )
		{
			ShowInstructions = false;
			var line = _lineModelFactory( CaseContext, this );
			line.SetAsDeposition( deposition );
			return line;
		}

		public IDesignationsWizardLineViewModel CreateLine( Designation designation )
		{
			ShowInstructions = false;
			var line = _lineModelFactory( CaseContext, this );
			line.SetAsDesignation( designation );
			return line;
		}

		/// <summary>
		/// Expands one stored script into lines. A script line comes first, then for each scene a
		/// deposition line when the deposition's AutoId changes, a highlighter text line when the
		/// highlighter id changes, and the designation line. With scenes from deposition A under
		/// highlighters 1, 1, 2, the output is script, A, 1, designation, designation, 2,
		/// designation.
		/// </summary>
		public async Task<IReadOnlyArray<IDesignationsWizardLineViewModel>> CreateLines( DesignationScript script, IRepositoryReadContext repo )
		{
			ShowInstructions = false;
			// Sets the suffix on the shared friendly serializer options, so the change applies to
			// every later use of those options, not just this call.
			DesignationSerializerOptions.Friendly.LineSuffix = string.Empty;
			var lines = new List<IDesignationsWizardLineViewModel>();
			var scenes = await script.GetChildren( repo );
			var highlighters = TranscriptToolkit.Highlighters;
			Deposition? currentDepo = null;
			Highlighter? taggedHighlighter = null;

			lines.Add( CreateLine( script ) );
			foreach( var scene in scenes )
			{
				var designation = scene.Attachment as Designation;
				var depo = designation?.Parent?.Parent;
				if( script == null || depo == null || designation == null )
					continue;

				// A designation without a limit maps to id -1, and the Guard below then requires a
				// highlighter with that id.
				var highlighterId = designation.Limit?.HighlighterId ?? -1;
				// currentDepo starts null, so the first usable scene always emits a deposition
				// header.
				if( depo.AutoId != currentDepo?.AutoId )
				{
					// The deposition's children are loaded before its line is created.
					await depo.LoadChildren( repo );
					currentDepo = depo;
					lines.Add( CreateLine( depo ) );
				}

				if( highlighterId != taggedHighlighter?.Id )
				{
					taggedHighlighter = highlighters.FirstOrDefault( h => h.Id == highlighterId );
					Guard.IsNotNull( taggedHighlighter, nameof( taggedHighlighter ) );
					// The highlighter header is added as serialized text rather than through the
					// highlighter overload of CreateLine.
					lines.Add( CreateLine( DesignationSerializer.SerializeHighlighterId( highlighterId ) ) );
				}

				lines.Add( CreateLine( designation ) );
			}

			return lines.AsReadOnlyArray();
		}

		/// <summary>
		/// Rebuilds the preview tree from the current lines. The busy check runs before the try
		/// block, so a rejected call neither changes LoadCount nor clears the flag held by the
		/// build that is running.
		/// </summary>
		protected async Task BuildTreeInternal()
		{
			lock( SyncLock )
			{
				if( _isBuildingTree )
					return;

				_isBuildingTree = true;
			}
			
			try
			{
				LoadCount++;

				// Must clear tree items and give UI a chance to refresh when
				// run on a background thread, or else you get a cross
				// thread error when clearing the old items.
				TreeModel.TreeItems.ClearAll();
				await Task.Delay( 50 );

				using( var repo = await CaseContext.Repository.OpenRead() )
				{
					var newTreeItems = await TreeModel.CreateTreeItems( Lines.ReadOnly, repo );
					TreeModel.TreeItems.TryAddItems( newTreeItems );
				}
				await Task.Delay( 50 );

				// Expands every top-level tree item once the new items are added.
				foreach( var item in TreeModel.TreeItems )
					item.IsExpanded = true;
			}
			finally
			{
				lock( SyncLock )
					_isBuildingTree = false;

				LoadCount--;
			}
		}

		public bool ValidateLines() => ValidateLines( false );
		public bool ValidateLines( bool suppressAutoUpdate )
		{
			int errorCount = 0, warningCount = 0;
			var lines = Lines.ReadOnly;
			ProblemLines.Clear();

			// Any line at all hides the instructions; this method never shows them again.
			if( lines.Any() )
				ShowInstructions = false;

			var index = 0;
			foreach( var l in lines )
			{
				index++;
				if( !l.Validate() )
				{
					errorCount++;
					var lineMessage = $"Line {index}\t{l.Text}\tError: {l.Error}";
					ProblemLines.Add( lineMessage );
				}

				if( l.HasWarning )
				{
					warningCount++;
					var lineMessage = $"Line {index}\t{l.Text}\tWarning: {l.Warning}";
					ProblemLines.Add( lineMessage );
				}
			}

			if( errorCount > 0 )
			{
				ParsedTextWarning = null;
				ParsedTextError = "The highlighted lines above contain errors.";
				ShowWarnings = true;
				return false;
			}
			if( warningCount > 0 )
			{
				ParsedTextWarning = "The highlighted lines above contain warnings.";
				ShowWarnings = true;
			}
			else
			{
				ParsedTextWarning = null;
				ShowWarnings = false;
			}
			ParsedTextError = null;

			if( AutoUpdate && !suppressAutoUpdate )
				Notifier.InvokeThrottled( BuildTreeInternal, 500, true );

			return true;
		}

		private void InsertLine( IDesignationsWizardLineViewModel line )
		{
			InsertLines( line.AsReadOnlyArrayOf() );
		}

		/// <summary>
		/// Each string becomes a text line through CreateLine.
		/// </summary>
		private void InsertLines( IReadOnlyArray<string> text )
		{
			InsertLines( text.SelectToReadOnly( t => CreateLine( t ) ) );
		}

		/// <summary>
		/// Inserts the lines before the caret line, or after it when the caret is at the end of
		/// that line, clamped to the end of the list. The caret then moves forward by the same
		/// per-line length plus 4 that InsertionIndex uses, so it lands after the inserted text.
		/// Inserting "ab" and "cde" moves it by 2 + 3 + 2 × 4 = 13.
		/// </summary>
		private void InsertLines( IReadOnlyArray<IDesignationsWizardLineViewModel> lines )
		{
			if( lines.Count == 0 )
				return;

			// Find the start of the inserted line
			var localInsertionLine = IsInsertionAtEndOfLine ? CurrentLineIndex + 1 : CurrentLineIndex;
			localInsertionLine = Math.Min( Lines.Count, localInsertionLine );

			var adjustment = lines.Sum( l => l.Text?.Length ?? 0 ) + (lines.Count * 4); // \r\n\r\n = 4 chars

			using( BeginNotifySuspensionScope( false ) )
			{
				Lines.InsertRange( localInsertionLine, lines );
				// Setting InsertionIndex re-runs the caret-to-line mapping, which updates
				// CurrentLineIndex and the current highlighter.
				InsertionIndex += adjustment;
			}
		}

		/// <summary>
		/// Finds the highlighter that the indicated line will fall under.
		/// </summary>
		private Highlighter FindHighlighterAtLine( int lineIndex )
		{
			var defaultHighlighter = DefaultHighlighter;
			var lines = Lines.ReadOnly;

			// Validate the selected line index
			if( lineIndex < 0 || lineIndex >= lines.Count )
				return defaultHighlighter;

			// Walk backwards through lines until we find the first highlighter
			// before this line index, and return its highlighter.
			for( int i = lineIndex; i >= 0; --i )
			{
				var checkLine = lines[i];
				if( checkLine.IsHighlighter )
					return checkLine.Highlighter;
			}

			// If no highlighter is found, use the first highlighter in our list.
			return defaultHighlighter;
		}

		/// <summary>
		/// Reloads the choices shown in the wizard: all stored scripts, whose option action adds
		/// that script with faults logged, then highlighters, depositions and the ids of non-script
		/// media.
		/// </summary>
		private async Task RefreshContent()
		{
			DeletedScenes.Clear();
			using( var repo = await CaseContext.Repository.OpenRead() )
			{
				// Don't use super-deep nesting -- just find the scripts
				var scripts = (await repo.Select<DesignationScript>())
				                        .OrderBy( d => d.Id ).ToReadOnly();
				AllScriptOptions = scripts
				                  .OrderBy( d => d.Id, IdComparer.Default )
				                  .Select( d => RecordOption.Create( d, s => AddScript( s ).HandleFaulted( LogAspect.Tasks_BackgroundOperation ), _ => false ) )
				                  .ToArray( scripts.Count )
				                  .AsReadOnlyArray();
				RefreshHighlighters();
				RefreshDepositions();

				// Gather a list of all non-script media IDs
				var range = new RecordRange( new MediaTypeInFilter( MediaType.Audiovisual, MediaType.Deposition, MediaType.Document,
				                                                   MediaType.MediaScript, MediaType.TimelineScript ) );
				var media = await repo.Select<IL1Media>( range );
				NonScriptIds = media.SelectToReadOnly( m => m.Id );
			}
		}

		/// <summary>
		/// Refreshes the highlighter choices and keeps the current highlighter by id. The id comes
		/// from the current line's highlighter, else the default highlighter, else 1, and falls
		/// back to the default when no highlighter has that id. Highlighter lines with a positive
		/// id are re-pointed to the matching refreshed instance; lines with no match keep their old
		/// one.
		/// </summary>
		private void RefreshHighlighters()
		{
			var defaultHighlighter = TranscriptToolkit.DefaultHighlighter;
			var currentId = CurrentLineHighlighter?.Id ?? defaultHighlighter?.Id ?? 1;
			var highlighters = TranscriptToolkit.Highlighters;
			var lines = Lines.ReadOnly;
			DefaultHighlighter = TranscriptToolkit.DefaultHighlighter;
			Highlighters = highlighters;
			HighlighterOptions = highlighters.SelectToReadOnly( h => RecordOption.Create( h, s => SetHighlighter( s ), _ => false ) );
			CurrentLineHighlighter = highlighters.FirstOrDefault( h => h.Id == currentId ) ?? defaultHighlighter;

			foreach( var l in lines )
			{
				if( !l.IsHighlighter )
					continue;

				var id = l.Highlighter?.Id ?? 0;
				if( id > 0 )
				{
					var highlighter = highlighters.FirstOrDefault( h => h.Id == id );
					if( highlighter != null )
						l.SetAsHighlighter( highlighter );
				}
			}

			// Raised again after the setter so bindings re-read the options even when the setter
			// saw no change.
			OnPropertyChanged( nameof( HighlighterOptions ) );
		}

		/// <summary>
		/// Options are ordered by Id, and choosing one inserts that deposition at the caret with
		/// faults logged.
		/// </summary>
		private void RefreshDepositions()
		{
			var depositions = TranscriptToolkit.Depositions;
			Depositions = depositions;
			AllDepositionOptions = depositions.OrderBy( d => d.Id )
			                                 .Select( d => RecordOption.Create( d, s => SetDeposition( s ).HandleFaulted( LogAspect.Tasks_BackgroundOperation ), _ => false ) )
			                                 .ToReadOnly();
		}

		/// <summary>
		/// Inserts a highlighter line at the caret, then recomputes the current highlighter from
		/// the caret line.
		/// </summary>
		public void SetHighlighter( Highlighter highlighter )
		{
			ShowInstructions = false;
			InsertLine( CreateLine( highlighter ) );
			CurrentLineHighlighter = FindHighlighterAtLine( CurrentLineIndex );
		}

		/// <summary>
		/// Loads the deposition's children before its line is created and inserted.
		/// </summary>
		public async Task SetDeposition( Deposition deposition )
		{
			ShowInstructions = false;
			using( var repo = await CaseContext.Repository.OpenRead() )
				await deposition.LoadChildren( repo );

			InsertLine( CreateLine( deposition ) );
		}

		/// <summary>
		/// Expands the script's stored scenes into lines and inserts them all at the caret.
		/// </summary>
		public async Task SetScript( DesignationScript script )
		{
			ShowInstructions = false;
			IReadOnlyArray<IDesignationsWizardLineViewModel> lines;
			using( var repo = await CaseContext.Repository.OpenRead() )
				lines = await CreateLines( script, repo );

			InsertLines( lines );
		}

		/// <summary>
		/// Reads every chosen text file, trims each one, and appends it with a line break, then
		/// splits on \r\n. When AppendLine writes \r\n, one file holding "a\r\nb" yields "a", "b"
		/// and a final empty line.
		/// </summary>
		public async Task AddImportedScript()
		{
			ShowInstructions = false;
			var filter = new FileFilterList();
			var textFilter = new FileFilter( "Text Files", ".txt" );
			filter.Add( textFilter );
			var result = await NavigationService.ShowOpenFileDialog( filter, null, "Import Designations" );
			// Nothing is inserted unless the dialog reports a result.
			if( !result.Result )
				return;

			var sb = new StringBuilder();
			foreach( var path in result.Paths )
				sb.AppendLine( File.ReadAllText( path ).Trim() );

			var lines = sb.ToString().Split( new[] { "\r\n" }, StringSplitOptions.None ).AsReadOnlyArray();
			InsertLines( lines );
		}

		/// <summary>
		/// Opens the record editor on a blank script with a name required. The ids of scripts
		/// already in the lines are disallowed; the disallowed name list stays empty. After Yes,
		/// the new script's lines are inserted at the caret.
		/// </summary>
		public async Task AddNewScript()
		{
			_ = CaseContext.Repository;
			var model = _editRecordModelFactory( CaseContext );
			var script = CaseContext.Repository.CreateRecord<DesignationScript>();
			script.Id = "";
			script.Name = "";
			model.Record = script;

			model.IsNameConflictAllowed = true;
			model.IsNameRequired = true;
			
			if( Lines.Any() )
			{
				var disallowedNames = new List<string>();
				var disallowedIds = new List<string>();
				foreach( var line in Lines.ReadOnly )
				{
					var id = line.ScriptRecord?.Id;
					if( id != null )
						disallowedIds.Add( id );
				}
				model.DisallowedIds = disallowedIds.AsReadOnlyArray();
				model.DisallowedNames = disallowedNames.AsReadOnlyArray();
			}

			var result = await model.ShowDialog();
			if( result != DialogResult.Yes )
				return;

			ShowInstructions = false;
			await SetScript( script );
		}

		/// <summary>
		/// Copies the problem lines from the last validation pass, one per line.
		/// </summary>
		public async Task CopyWarningsErrorsToClipboard()
		{
			var clipText = ProblemLines.ToReadOnly().Join( Str.Nl );
			await ViewModelContext.Clipboard.Set( clipText );
			ViewModelContext.AppMessenger.Notify( "Copied messages to clipboard." );
		}

		/// <summary>
		/// Adds the scripts one after another; LoadCount stays raised for the whole batch, so
		/// CanSave stays false until all are added.
		/// </summary>
		public async Task AddScripts( IReadOnlyArray<DesignationScript> scripts )
		{
			ShowInstructions = false;
			SuppressInstructions = true;
			try
			{
				LoadCount++;
				foreach( var script in scripts )
					await AddScript( script );
			}
			finally
			{
				LoadCount--;
			}
		}

		/// <summary>
		/// Adds a copy of a stored script rather than the record itself. The copy has its own id
		/// and name, cloned scenes and designations, and cloned links, and it is then expanded into
		/// lines at the caret.
		/// </summary>
		public async Task AddScript( DesignationScript script )
		{
			ShowInstructions = false;
			SuppressInstructions = true;
			PerformanceTimer.StartNew( null, 1000 );

			using( var repo = await CaseContext.Repository.OpenRead() )
			{
				var designations = (await script.GetChildren( repo ))
				                   .Select( s => s.Attachment as Designation )
				                   .WhereNotNull()
				                   .ToReadOnly();
				await repo.LoadChildren( designations );
			}

			var id = await TranscriptToolkit.GetAvailableDesignationScriptId( script.Id, true );
			var pendingName = script.Name;
			// A different id from the toolkit means the list is treated as already added, and a
			// copy is made only if the user agrees.
			if( id != script.Id )
			{
				var config = MessageBox.WarningWithCancel( "The list '" + script.Id + "' has already been added for updating." + Str.Nl2 +
				                                           "Would you like to add a duplicate copy of this list using a new ID and name?",
				                                           "ID Conflict", "Yes, Add a Copy", "No, Go Back", MessageBoxButtonOrder.YesNoCancel );
				if( await NavigationService.ShowMessageDialog( config ) != DialogResult.Yes )
					return;

				id = await TranscriptToolkit.GetAvailableDesignationScriptId( script.Id, false );
				// A blank name stays blank; otherwise a free name is derived by checking only
				// against the script's own name.
				if( !string.IsNullOrWhiteSpace( pendingName ) )
					pendingName = BarcodeHelper.GetFirstAvailableId( pendingName, ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull( script.Name ), false );
			}

			var clone = script.Clone( true, true );
			clone.Id = id;
			clone.Name = pendingName;

			IReadOnlyArray<DesignationScene> scenes;
			using( var repo = await CaseContext.Repository.OpenRead() )
				scenes = (await script.GetChildren( repo )).SelectToArray( c => c.Clone( true, true ) ).AsReadOnlyArray();

			foreach( var scene in scenes )
			{
				var designation = scene.Attachment as Designation;
				if( designation == null )
					continue;

				IReadOnlyArray<Link> links = ReadOnlyArray<Link>.Empty;
				if( designation.ChildCount > 0 )
					links = designation.Children.SelectToArray( c => c.Clone( true, true ) ).AsReadOnlyArray();

				var copy = designation.Clone( true, true );
				// Display order and barcode id are zeroed on the copy, so it does not carry the
				// source's values.
				copy.DisplayOrder = 0;
				copy.BarcodeId = 0;
				// The parent is kept, so CreateLines still reaches the deposition through
				// Parent.Parent.
				copy.Parent = designation.Parent;
				copy.Children.SetItems( links );
				scene.Parent = clone;
				scene.Attachment = copy;
			}

			clone.Children.SetItems( scenes );
			await SetScript( clone );
		}

		/// <summary>
		/// ValidateLines runs with auto-update allowed, so when AutoUpdate is on it can also queue
		/// a throttled build before the direct build below.
		/// </summary>
		public async Task BuildTree()
		{
			if( !ValidateLines() )
			{
				var message = "Some lines have errors that must be corrected " +
				              "before previewing." + Str.Nl2 +
				              "Please review the lines highlighted in red for " +
				              "invalid transcript or highlighter IDs, and " +
				              "clarify any highlighted page/line ranges.";

				await NavigationService.ShowWarningDialog( message, "Error", false );
				return;
			}

			await BuildTreeInternal();
		}

		/// <summary>
		/// Runs on the thread pool. It validates without scheduling a build, then looks up stored
		/// scripts whose ids match the scripts built from the lines and asks before replacing them.
		/// IsSaving stays true when this returns true, and OnYesResult clears it; every false path,
		/// including exceptions, clears it here.
		/// </summary>
		protected override async Task<bool> ValidateYesResult()
		{
			try
			{
				IsSaving = true;
				return await TaskHelper.InvokeOnThreadPool( async () =>
				{
					// Validate lines
					if( !ValidateLines( true ) )
					{
						var message = "Some lines have errors that must be corrected " +
						              "before the changes can be saved." + Str.Nl2 +
						              "Please review the lines highlighted in red for " +
						              "invalid transcript or highlighter IDs, and " +
						              "clarify any highlighted page/line ranges.";

						await NavigationService.ShowWarningDialog( message, "Error", false );
						IsSaving = false;
						return false;
					}

					IReadOnlyArray<DesignationScript> collisions;
					using( var repo = await CaseContext.Repository.OpenRead() )
					{
						var ids = (await TreeModel.CreateTreeItems( Lines.ReadOnly, repo )).Select( d => d.Id ).WhereNotNull().ToList();
						var range = new RecordRange( new L1BarcodeInFilter( ids.ToArray() ) );
						collisions = await repo.Select<DesignationScript>( range );
					}
					if( collisions.Count > 0 )
					{
						var message =
							$"These existing designation lists will be replaced:" + Str.Nl2 +
							$"{collisions.Select( s => s.GetLabel() ).Join( Str.Nl, 3 )}" + Str.Nl2 +
							(BackUpBeforeUpdate ? "A backup copy of the existing lists will be created prior to being replaced." + Str.Nl2 : "") +
							$"Do you want to continue?";

						var msgbox = NavigationService.CreateMessageDialog();
						// The confirm button caption is singular for one collision and plural
						// otherwise.
						var yesToken = collisions.Count == 1 ? "Replace List" : "Replace Lists";
						msgbox.Configure( message, "Confirm", yesToken, noCaption: "Cancel" );
						msgbox.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
						msgbox.Icon = MessageBoxIcon.Question;
						if( await msgbox.ShowDialog() != DialogResult.Yes )
						{
							IsSaving = false;
							return false;
						}
					}

					return true;
				} );
			}
			catch( Exception )
			{
				IsSaving = false;
				return false;
			}
		}

		/// <summary>
		/// Inside one read-write repository session, rebuilds the scripts from the lines, inserts
		/// them with the backup option and the ids they replace, then commits. Failures are logged,
		/// and the dialog is re-enabled and saving cleared in every case.
		/// </summary>
		protected override async Task OnYesResult()
		{
			try
			{
				IsEnabled = false;
				await TaskHelper.InvokeOnThreadPool( async () =>
				{
					using( var repo = await CaseContext.Repository.OpenReadWrite() )
					{
						var items = await TreeModel.CreateTreeItems( Lines.ReadOnly, repo );
						// The replaced ids come from the items just built from the lines.
						var impactedIds = items.Select( d => d.Id ).WhereNotNull().ToReadOnly();
						await TranscriptToolkit.InsertScripts( items, BackUpBeforeUpdate, impactedIds, repo );
						await repo.CommitChanges();
					}
				} );
			}
			catch( Exception ex )
			{
				Log.Handle( ex, LogAspect.Designations_Tuning, false );
			}
			finally
			{
				IsEnabled = true;
				IsSaving = false;
			}
		}

		/// <summary>
		/// Settings are loaded first; setting AutoUpdate to true already validates once. The
		/// content refresh starts without being awaited, so the final validation can run before the
		/// options are filled.
		/// </summary>
		protected override void OnViewAppeared()
		{
			AutoUpdate = OblaRoContext.AppSettings.Designations.IsWizardAutoUpdateEnabled;
			BackUpBeforeUpdate = OblaRoContext.AppSettings.Designations.IsWizardBackupExistingEnabled;
			TranscriptToolkit.HighlightersChanged += TranscriptToolkit_HighlightersChanged;
			TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
			base.OnViewAppeared();

			RefreshContent().HandleFaulted( LogAspect.Tasks_BackgroundOperation );
			ValidateLines();
		}

		/// <summary>
		/// Unsubscribes the same handlers that OnViewAppeared attached.
		/// </summary>
		protected override void OnViewDisappeared()
		{
			TranscriptToolkit.HighlightersChanged -= TranscriptToolkit_HighlightersChanged;
			TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
			base.OnViewDisappeared();
		}

		#region Highlighter & Deposition Changes

		/// <summary>
		/// The toolkit events expect a Task, so the synchronous refresh is wrapped as one.
		/// </summary>
		private Task TranscriptToolkit_DepositionsChanged( object? sender, EventArgs e )
		{
			return TaskHelper.InvokeAndReturnAsTask( RefreshDepositions );
		}
		private Task TranscriptToolkit_HighlightersChanged( object? sender, EventArgs e )
		{
			return TaskHelper.InvokeAndReturnAsTask( RefreshHighlighters );
		}

		#endregion // Highlighter & Deposition Changes

		#region Filtering

		/// <summary>
		/// Set from the toolkit in RefreshHighlighters; FindHighlighterAtLine falls back to it.
		/// </summary>
		private Highlighter DefaultHighlighter { get; set; }

		/// <summary>
		/// The filter is trimmed and matched case-insensitively as a prefix of the deposition Id,
		/// so " ab " shows "AB-101" but not "XAB". An empty or whitespace-only filter shows every
		/// option.
		/// </summary>
		private void OnDepositionFilterChanged()
		{
			var filter = DepositionFilter?.Trim();
			if( string.IsNullOrWhiteSpace( filter ) )
			{
				DepositionOptions = AllDepositionOptions;
				return;
			}

			var options = AllDepositionOptions.Where( d => d.Value.Id.StartsWith( filter, StringComparison.OrdinalIgnoreCase ) ).ToReadOnly();
			DepositionOptions = options;
		}

		/// <summary>
		/// Same rule as the deposition filter, applied to script Ids.
		/// </summary>
		private void OnScriptFilterChanged()
		{
			var filter = ScriptFilter?.Trim();
			if( string.IsNullOrWhiteSpace( filter ) )
			{
				ScriptOptions = AllScriptOptions;
				return;
			}

			var options = AllScriptOptions.Where( d => d.Value.Id.StartsWith( filter, StringComparison.OrdinalIgnoreCase ) ).ToReadOnly();
			ScriptOptions = options;
		}

		#endregion // Filtering

		#endregion // Methods
	}
}
