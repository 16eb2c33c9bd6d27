/*
 * Lets the user trim overlapping page-line ranges between designations in the scripts behind the
 * selected records, then preview or save the result. When the view appears, LoadSettings fills the
 * highlighter lists and starts BuildTree. BuildTree gathers each affected script with all of its
 * scenes through GetScenesByScriptId, then shows either those originals or the trimmed clones from
 * GetUpdatedScriptRecords. Clones are trimmed in one of two modes: higher-priority highlighters
 * keep their lines, or each overlapped span is cut from every scene involved and re-added as a new
 * designation with a chosen highlighter. On Yes the same computation runs again, display-only
 * flags are stripped, and the scripts are written unless DoNotSave is set.
 */
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels.Designations
{
	/// <summary>
	/// Registered per dependency, so each resolution gets its own dialog state: options, selection,
	/// load counter and build flag.
	/// </summary>
	[ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof( IRemoveDesignationOverlapsViewModel ) )]
	public class RemoveDesignationOverlapsViewModel
	: CaseScopedDialogViewModel, IRemoveDesignationOverlapsViewModel
	{
		/// <summary>
		/// Describes one overlapped span found by GetOverlaps. Scene is the designation being
		/// checked, OverlappingScenes are the other scenes hitting it in Range, and Segment is the
		/// parent segment of the matched designation.
		/// </summary>
		private class OverlapInfo
		{
			public readonly ISceneRecord Scene;
			public readonly IReadOnlyArray<ISceneRecord> OverlappingScenes;
			public readonly DepositionSegment Segment;
			public readonly PageLineRange Range;
			/// <summary>
			/// Defaults to -1; GetOverlaps carries it over from the entry it replaces.
			/// </summary>
			public readonly int RemovedAtIndex;
			/// <summary>
			/// The checked scene followed by the overlapping ones; assign mode trims every one of
			/// these.
			/// </summary>
			public IEnumerable<ISceneRecord> Scenes => OverlappingScenes.Prepend( Scene );

			public OverlapInfo( ISceneRecord scene, IReadOnlyArray<ISceneRecord> overlappingScenes, DepositionSegment segment, PageLineRange range, int removedAtIndex = -1 )
			{
				Guard.IsNotNull( scene, nameof( scene ) );
				Guard.IsNotNull( overlappingScenes, nameof( overlappingScenes ) );
				Guard.IsNotNull( segment, nameof( segment ) );

				Scene = scene;
				OverlappingScenes = overlappingScenes;
				Segment = segment;
				Range = range;
				RemovedAtIndex = removedAtIndex;
			}

		}
		/// <summary>
		/// A script paired with the child scenes loaded for it when GetScenesByScriptId ran.
		/// </summary>
		private class ScriptScenes
		{
			public readonly IScriptRecord Script;
			public readonly IReadOnlyArray<ISceneRecord> Scenes;

			public ScriptScenes( IScriptRecord script, IReadOnlyArray<ISceneRecord> scenes )
			{
				Script = script;
				Scenes = scenes;
			}
		}
		public RemoveDesignationOverlapsViewModel( ICaseContext caseContext, IDesignationsTreeViewModel treeModel, ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext )
		: base( caseContext, viewModelContext )
		{
			DisplayName = "Remove Overlapping Lines";
			YesOkCaption = "Save Changes";
			TreeModel = treeModel;
			TranscriptToolkit = transcriptToolkit;

			this.SetViewSynchronizationEnabled( Highlighters, true );
			this.SetViewSynchronizationEnabled( HighlighterPriorities, true );
		}

		public Options<Highlighter> Highlighters { get; } = new Options<Highlighter>();
		public Options<Highlighter> HighlighterPriorities { get; } = new Options<Highlighter>();
		private ITranscriptToolkit TranscriptToolkit { get; }
		public IDesignationsTreeViewModel TreeModel { get; }
		public IReadOnlyList<IScriptRecord> ScriptsWithOverlapsRemoved { get; set; } = Array.Empty<IScriptRecord>();

		private Option<Highlighter> selectedHighlighterPriority = null;
		private Option<Highlighter> selectedHighlighterAssignment = null;
		private bool canMoveSelectedHighlighterUp = false;
		private bool canMoveSelectedHighlighterDown = false;

		/// <summary>
		/// Moves the selected priority one slot up. After a move from index 2 to 1 it can still go
		/// up (2 &gt; 1), but a move to index 0 disables Up. Down always becomes possible again.
		/// </summary>
		public void MoveSelectedHighlighterUp()
		{
			var highlighter = SelectedHighlighterPriority;
			if( highlighter == null ) return;
			var index = HighlighterPriorities.IndexOf( highlighter );
			if( index >= 0 ) {
				HighlighterPriorities.ShiftItems( index.AsReadOnlyArrayOf(), -1 );
				CanMoveSelectedHighlighterUp = index > 1;
				CanMoveSelectedHighlighterDown = true;
				RefreshPreview();
			}
		}
		public void MoveSelectedHighlighterDown()
		{
			var highlighter = SelectedHighlighterPriority;
			if( highlighter == null ) return;
			int index = HighlighterPriorities.IndexOf( highlighter );
			if( index >= 0 ) {
				HighlighterPriorities.ShiftItems( index.AsReadOnlyArrayOf(), 1 );
				CanMoveSelectedHighlighterUp = true;
				// The new index is index + 1, so Down stays possible only while that is below the
				// last slot. Highlighters and HighlighterPriorities are filled from the same list,
				// so their counts match.
				CanMoveSelectedHighlighterDown = index < Highlighters.Count - 2;
				RefreshPreview();
			}
		}
		/// <summary>
		/// Restores the id order that LoadSettings uses as its tie-breaker, then rebuilds the
		/// preview.
		/// </summary>
		public void ResetHighlighterPriority()
		{
			HighlighterPriorities.Sort( ( x, y ) => Comparer<int>.Default.Compare( x.Value.Id, y.Value.Id ) );
			RefreshPreview();
		}

		private string mediaCaption = null;

		public string MediaIds
		{
			get => mediaIds;
			set => Notifier.SetProperty( ref mediaIds, value );
		}
		public string MediaCaption
		{
			get => mediaCaption;
			set => Notifier.SetProperty( ref mediaCaption, value );
		}
		public bool BackupBeforeSaving
		{
			get => backupBeforeSaving;
			set => Notifier.SetProperty( ref backupBeforeSaving, value );
		}

		public IReadOnlyArray<IMediaRecord> Records
		{
			get => records;
			set
			{
				// A changed record set only updates the caption texts; the tree is rebuilt later
				// by BuildTree.
				if( !Notifier.SetProperty( ref records, value ) ) return;
				OnRecordsChanged();
				OnPropertyChanged();
			}
		}

		public bool IsRemoveByHighlighterPriority
		{
			get => RemoveMethod == RemoveDesignationOverlapsMethod.ByHighlighterPriority;
			set => RemoveMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;
		}
		public bool IsRemoveAndAssignOverlapHighlighter
		{
			get => RemoveMethod == RemoveDesignationOverlapsMethod.ToOverlapHighlighter;
			set => RemoveMethod = RemoveDesignationOverlapsMethod.ToOverlapHighlighter;
		}

		/// <summary>
		/// Raises the two mode flags as well, because both are derived from this value. Setting
		/// either flag to false does nothing; only setting one to true switches the mode.
		/// </summary>
		public RemoveDesignationOverlapsMethod RemoveMethod
		{
			get => removeMethod;
			set
			{
				Notifier.SetProperty( ref removeMethod, value );
				// Mode changes affect only the preview tree, so RefreshPreview skips the rebuild
				// while the original is shown.
				RefreshPreview();
				OnPropertyChanged( nameof( IsRemoveByHighlighterPriority ) );
				OnPropertyChanged( nameof( IsRemoveAndAssignOverlapHighlighter ) );
				OnPropertyChanged();
			}
		}
		public Option<Highlighter> SelectedHighlighterPriority
		{
			get => selectedHighlighterPriority;
			set
			{
				if( !Notifier.SetProperty( ref selectedHighlighterPriority, value ) ) return;
				// Up and Down are disabled at the list ends and when nothing is selected.
				CanMoveSelectedHighlighterUp = value != null && value != HighlighterPriorities.FirstOrDefault();
				CanMoveSelectedHighlighterDown = value != null && value != HighlighterPriorities.LastOrDefault();
				OnPropertyChanged();
			}
		}
		public Option<Highlighter> SelectedHighlighterAssignment
		{
			get => selectedHighlighterAssignment;
			set
			{
				if( !Notifier.SetProperty( ref selectedHighlighterAssignment, value ) ) return;
				RefreshPreview();
				OnPropertyChanged();
			}
		}
		public bool CanMoveSelectedHighlighterUp
		{
			get => canMoveSelectedHighlighterUp;
			set => Notifier.SetProperty( ref canMoveSelectedHighlighterUp, value );
		}
		public bool CanMoveSelectedHighlighterDown
		{
			get => canMoveSelectedHighlighterDown;
			set => Notifier.SetProperty( ref canMoveSelectedHighlighterDown, value );
		}
		public bool IsViewingOriginal
		{
			get => !IsViewingPreview;
			set => IsViewingPreview = !value;
		}
		/// <summary>
		/// Switching in either direction forces a rebuild, because the original and preview trees
		/// come from different sources.
		/// </summary>
		public bool IsViewingPreview
		{
			get => isViewingPreview;
			set
			{
				if( !Notifier.SetProperty( ref isViewingPreview, value ) ) return;
				RefreshPreview( true );
				OnPropertyChanged( nameof( IsViewingOriginal ) );
				OnPropertyChanged();
			}
		}
		/// <summary>
		/// A counter rather than a flag, so IsLoading and CanSave stay correct if more than one
		/// load is counted at the same time.
		/// </summary>
		public int LoadCount
		{
			get => loadCount;
			set
			{
				if( !Notifier.SetProperty( ref loadCount, value ) ) return;
				OnPropertyChanged( nameof( IsLoading ) );
				OnPropertyChanged( nameof( CanSave ) );
				OnPropertyChanged();
			}
		}
		public bool IsSaving
		{
			get => isSaving;
			set
			{
				if( !Notifier.SetProperty( ref isSaving, value ) ) return;
				OnPropertyChanged( nameof( CanSave ) );
				OnPropertyChanged();
			}
		}
		public bool CanSave => !IsLoading && !IsSaving;
		public bool IsLoading => LoadCount > 0;
		private bool doNotSave = false;
		/// <summary>
		/// Turning this on only swaps the caption. OnYesResult still computes
		/// ScriptsWithOverlapsRemoved but skips the repository write.
		/// </summary>
		public bool DoNotSave
		{
			get => doNotSave;
			set
			{
				Notifier.SetProperty( ref doNotSave, value );
				if( value ) {
					YesOkCaption = "OK";
				}
			}
		}

		protected override async Task<bool> ValidateYesResult()
		{
			if( !await base.ValidateYesResult() ) return false;



			return true;
		}

		/// <summary>
		/// Recomputes the trimmed scripts from Records instead of reusing the preview tree, so the
		/// result does not depend on whether the preview was shown. Failures are logged, not
		/// rethrown, and the dialog is re-enabled in every case.
		/// </summary>
		protected override async Task OnYesResult()
		{
			try {
				IsEnabled = false;
				await TaskHelper.InvokeOnThreadPool( async () =>
				{
					SaveSettings();
					var scripts = await GetUpdatedScriptRecords();
					// Only designation scripts are kept for the result and the write.
					var designationScripts = scripts.ToReadOnlyWhereOfType<DesignationScript>();
					foreach( var script in designationScripts ) {
						foreach( var scene in script.Children ) {
							if( scene.Attachment is Designation designation ) {
								// These flags are set by RemoveOverlap and the assign mode only to
								// mark changes in the preview; they are removed so they are not
								// saved.
								designation.Metadata.TryRemove( DesignationMetadata.RemoveOverlaps_IsOverlap, out _ );
								designation.Metadata.TryRemove( DesignationMetadata.RemoveOverlaps_IsStopChanged, out _ );
								designation.Metadata.TryRemove( DesignationMetadata.RemoveOverlaps_IsStartChanged, out _ );
								designation.Metadata.TryRemove( DesignationMetadata.RemoveOverlaps_IsSplitByRemoval, out _ );
							}
						}
					}
					// Set before the DoNotSave check, so callers can read the computed scripts
					// even when nothing is written.
					ScriptsWithOverlapsRemoved = designationScripts;
					if( !DoNotSave ) {
						await CaseContext.Repository.Write( w => TranscriptToolkit.InsertScripts( designationScripts, BackupBeforeSaving, null, w ) );
					}
				} );
			}
			catch( Exception ex ) {
				Log.Handle( ex, LogAspect.Designations_Tuning );
			}
			finally {
				IsEnabled = true;
				IsSaving = false;
			}
		}
		protected override void OnViewAppearing()
		{
			base.OnViewAppearing();
			// Runs on the thread pool; faults are logged rather than thrown.
			Task.Run( () => LoadSettings() ).HandleFaulted( LogAspect.Tasks_BackgroundOperation );
		}

		private void LoadSettings()
		{
			var settings = TranscriptToolkit.Settings;

			// Load Highlighter Priorities
			var sortedHighlighters = TranscriptToolkit.Highlighters;
			// With no highlighters, neither list is filled, the saved mode is not applied, and no
			// tree is built.
			if( sortedHighlighters.Count == 0 ) return;
			var options = sortedHighlighters
				.SelectToReadOnly( h => Option.Create( h.DisplayName, h ) );
			Highlighters.SetItems( options );
			var priorityIds = settings.RemoveOverlapsHighlighterPriority;
			// The saved priority list orders the highlighters, and ties are broken by Id.
			var options2 = sortedHighlighters
				.OrderBy( h => priorityIds.IndexOf( h.Id ) )
				.ThenBy( h => h.Id )
				.Select( h => Option.Create( h.DisplayName, h ) );
			HighlighterPriorities.SetItems( options2.ToReadOnly() );

			// Select highlighter for assigning overlapping designations
			var highlighterAssignment =
				Highlighters.FirstOrDefault( h => h.Value.Id == settings.OverlapHighlighterId ) ??
				Highlighters.FirstOrDefault( h => h.Value.Group == HighlighterGroup.Overlap ) ??
				Highlighters.FirstOrDefault();
			// This setter and the RemoveMethod setter each request a rebuild; BuildTree's busy
			// flag drops requests made while a build is running.
			SelectedHighlighterAssignment = highlighterAssignment;

			// Load saved settings
			BackupBeforeSaving = settings.RemoveOverlapsBackupBeforeSaving;
			RemoveMethod = settings.RemoveOverlapsMethod;
			// An unset (Unknown) method is not usable, so it falls back to priority mode.
			if( RemoveMethod == RemoveDesignationOverlapsMethod.Unknown ) {
				RemoveMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;
			}

			// Forced so the tree is built even while the original view is selected.
			RefreshPreview( true );
		}
		private void SaveSettings()
		{
			// Save settings
			var settings = TranscriptToolkit.Settings;
			// The backup choice is kept only for a real save. The other values are stored by mode:
			// the assignment id only in assign mode and only when positive, the priority list only
			// in priority mode.
			if( !DoNotSave ) {
				settings.RemoveOverlapsBackupBeforeSaving = BackupBeforeSaving;
			}
			settings.RemoveOverlapsMethod = RemoveMethod;
			if( IsRemoveAndAssignOverlapHighlighter ) {
				var highlighterId = SelectedHighlighterAssignment?.Value.Id ?? 0;
				if( highlighterId > 0 ) {
					settings.OverlapHighlighterId = highlighterId;
				}
			}
			if( IsRemoveByHighlighterPriority ) {
				var priorityIds = HighlighterPriorities
					.Select( h => h.Value.Id )
					.ToReadOnly();
				settings.RemoveOverlapsHighlighterPriority = priorityIds;
			}
		}

		/// <summary>
		/// Without force, a rebuild happens only while the preview is shown, because the original
		/// tree does not depend on mode or priority.
		/// </summary>
		private void RefreshPreview( bool force = false )
		{
			if( force || IsViewingPreview ) {
				BuildTree().HandleFaulted( LogAspect.Tasks_BackgroundOperation );
			}
		}
		public async Task BuildTree()
		{
			// Only one build runs at a time: a call made while another build is running returns at
			// once instead of waiting. The finally block clears the flag and lowers LoadCount even
			// when a step throws.
			using( TimedLocker.Lock( SyncLock ) ) {
				if( _isBuildingTree ) return;
				_isBuildingTree = true;
			}
			try {
				LoadCount++;
				await Task.Run( async () =>
				{
					TreeModel.TreeItems.ClearAll();
					await Task.Delay( 50 );
					IReadOnlyArray<IScriptRecord> finalScripts = ReadOnlyArray<IScriptRecord>.Empty;
					var scriptsByScenes = await GetScenesByScriptId();
					// The original view shows the loaded scripts as they are; the preview shows
					// the trimmed clones.
					if( IsViewingOriginal ) {
						finalScripts = await BuildOriginalTree( scriptsByScenes );
					}
					else {
						finalScripts = await GetUpdatedScriptRecords( scriptsByScenes );
					}
					TreeModel.TreeItems.TryAddItems( finalScripts );
					await Task.Delay( 50 );
					// Every top-level item is expanded so the scenes are visible right away.
					foreach( ITreeRecordViewModel treeRecord in TreeModel.TreeItems ) {
						treeRecord.IsExpanded = true;
					}
				} );
			}
			finally {
				using( TimedLocker.Lock( SyncLock ) ) {
					_isBuildingTree = false;
				}
				LoadCount--;
			}
		}
		/// <summary>
		/// Takes an already built map to avoid loading the scenes a second time.
		/// </summary>
		private async Task<IReadOnlyArray<IScriptRecord>> BuildOriginalTree( Dictionary<string, ScriptScenes> scenes = null )
		{
			scenes ??= await GetScenesByScriptId();
			return scenes.Values.SelectToReadOnly( v => v.Script );
		}
		/// <summary>
		/// Each script is processed as a clone, and its scene clones are re-parented to that clone.
		/// Scenes without a Designation attachment are left out of the result. sceneBarcodes holds
		/// the order in which the modes visit scenes, and the modes may add to it.
		/// </summary>
		private async Task<IReadOnlyArray<IScriptRecord>> GetUpdatedScriptRecords( Dictionary<string, ScriptScenes> scenes = null )
		{
			scenes ??= await GetScenesByScriptId();
			var finalScripts = new List<IScriptRecord>();
			foreach( var kv in scenes ) {
				var script = (IScriptRecord)kv.Value.Script.Clone( true, true );
				var finalScenes = new List<ISceneRecord>();
				var sceneBarcodes = new List<string>();
				foreach( var scene in kv.Value.Scenes ) {
					var sceneClone = (ISceneRecord)scene.Clone( true, true );
					if( sceneClone is DesignationScene ds ) ds.Parent = (DesignationScript)script;
					if( sceneClone is MediaScene ms ) ms.Parent = (MediaScript)script;
					if( sceneClone is TimelineScene ts ) ts.Parent = (TimelineScript)script;

					var attachment = scene.Attachment;
					if( attachment is Designation designation ) {
						var designationClone = designation.Clone( true, true );
						// If the clone has child records, the source designation's children are
						// loaded from the repository and cloned into it.
						if( designationClone.HasChildren ) {
							await designation.LoadChildren( CaseContext.Repository );
							var link = designation.Children
								.SelectToArray( c => c.Clone( true, true ) )
								.AsReadOnlyArray();
							designationClone.Children.SetItems( link );
						}
						// The clone keeps the original parent segment, which GetOverlaps compares
						// with IsEquivalent.
						designationClone.Parent = designation.Parent;
						sceneClone.Attachment = designationClone;
						finalScenes.Add( sceneClone );
						sceneBarcodes.Add( scene.Barcode );
					}
				}
				// The highest id before any trimming, 0 for an empty script. Every id above it
				// belongs to a scene added by the modes.
				var maxBarcodeBeforeChanges = finalScenes.Select( s => s.BarcodeId ).DefaultIfEmpty().Max();

				if( IsRemoveAndAssignOverlapHighlighter ) {
					GetScenesWithReplaceByAssignHighlighter( script, sceneBarcodes, finalScenes );
				}
				else if( IsRemoveByHighlighterPriority ) {
					GetScenesWithReplaceByHighlighterPriority( script, sceneBarcodes, finalScenes );
				}

				// Reassign barcodes after changes
				var barcode = maxBarcodeBeforeChanges + 1;
				foreach( var scene in finalScenes ) {
					if( scene.BarcodeId > maxBarcodeBeforeChanges ) {
						scene.BarcodeId = barcode;
						barcode++;
					}
				}

				script.Children.SetItems( finalScenes.AsReadOnlyArray() );
				script.Children.ReassignDisplayOrder();
				finalScripts.Add( script );
			}
			return finalScripts.AsReadOnlyArray();
		}
		/// <summary>
		/// Goes through the highlighters from highest to lowest priority. Each designation with the
		/// current highlighter trims overlapping designations whose highlighter is the same or
		/// lower, so higher priority keeps its lines. Among equal highlighters, the scene visited
		/// first keeps them. Split clones are added to sceneBarcodes, and the loop rereads Count,
		/// so they are visited too.
		/// </summary>
		private void GetScenesWithReplaceByHighlighterPriority( IScriptRecord script, List<string> sceneBarcodes, List<ISceneRecord> finalScenes )
		{
			var sortedHighlighters = HighlighterPriorities.ReadOnly;
			for( int i = 0; i < sortedHighlighters.Count; i++ ) {
				var highlighter = sortedHighlighters[i].Value;
				// Ids at position i and after: the current highlighter plus all lower-priority
				// ones.
				var overlappingHighlighterIds = sortedHighlighters
					.Skip( i )
					.Select( h => h.Value.Id )
					.ToReadOnly();
				for( int j = 0; j < sceneBarcodes.Count; j++ ) {
					var barcode = sceneBarcodes[j];
					// Lookup by barcode because earlier trimming can remove scenes or shift their
					// positions; a removed scene yields null and is skipped.
					var scene = finalScenes.FirstOrDefault( f => f.Barcode == barcode );
					if( scene != null ) {
						if( scene.Attachment is Designation designation ) {
							if( designation.Limit?.HighlighterId == highlighter.Id ) {
								var overlaps = GetOverlaps( scene, finalScenes, overlappingHighlighterIds );
								foreach( var overlap in overlaps ) {
									foreach( var removeFrom in overlap.OverlappingScenes ) {
										RemoveOverlap( script, removeFrom, overlap.Range, sceneBarcodes, finalScenes );
									}
								}
							}
						}
					}
				}
			}

		}
		/// <summary>
		/// Every overlapped span is cut from all the designations involved, including the checked
		/// one, and is re-added as one new designation using the selected highlighter. Does nothing
		/// when no highlighter is selected.
		/// </summary>
		private void GetScenesWithReplaceByAssignHighlighter( IScriptRecord script, List<string> sceneBarcodes, List<ISceneRecord> finalScenes )
		{
			var highlighter = SelectedHighlighterAssignment?.Value;
			if( highlighter == null ) return;

			for( int i = 0; i < sceneBarcodes.Count; i++ ) {
				var barcode = sceneBarcodes[i];
				var scene = finalScenes.FirstOrDefault( f => f.Barcode == barcode );
				if( scene != null ) {
					var overlaps = GetOverlaps( scene, finalScenes );
					// Remembers the checked scene's position in case trimming removes it
					// completely.
					var firstSceneIndex = finalScenes.IndexOf( scene );
					foreach( var overlap in overlaps ) {
						foreach( var removeFrom in overlap.Scenes ) {
							RemoveOverlap( script, removeFrom, overlap.Range, sceneBarcodes, finalScenes );
						}

						// If the scene is gone, the new designation goes where it used to be;
						// otherwise that position is updated for the next overlap.
						var index = finalScenes.IndexOf( scene );
						if( index < 0 ) {
							index = firstSceneIndex;
						}
						else {
							firstSceneIndex = index;
						}

						if( index < finalScenes.Count ) {
							var sceneLimit = ( finalScenes[ index ].Attachment as Designation )?.Limit;
							if( sceneLimit != null ) {
								// A scene that still ends before the span has kept its leading
								// lines, so the span goes after it. Example: 10:1–12:5 trimmed by
								// 11:1–12:5 to 10:1–10:25 puts the new scene right after it. A
								// scene trimmed from the start keeps the span before it.
								if( sceneLimit.PageLineRange.End < overlap.Range.Begin ) {
									index++;
									firstSceneIndex++;
								}
							}
						}

						var newDesignation = CaseContext.Repository.CreateRecord<Designation>();
						newDesignation.Parent = overlap.Segment;
						newDesignation.Limit = newDesignation.CreateLimit();
						newDesignation.Limit.PageLineRange = overlap.Range;
						newDesignation.Limit.HighlighterId = highlighter.Id;
						newDesignation.Limit.SegmentBarcodeId = overlap.Segment.Limit.SegmentBarcodeId;
						newDesignation.SetDefaultName();
						// For display purposes
						newDesignation.Metadata.AddOrUpdate( DesignationMetadata.RemoveOverlaps_IsOverlap, true.ToString(), ( k, v ) => true.ToString() );

						var newDesignationScene = (ISceneRecord)script.CreateChild();
						newDesignationScene.Attachment = newDesignation;
						// Ids and display order go one past the current maximum.
						// GetUpdatedScriptRecords renumbers the ids later and reassigns the
						// display order.
						newDesignationScene.BarcodeId = finalScenes.Select( f => f.BarcodeId ).DefaultIfEmpty().Max() + 1;
						newDesignationScene.DisplayOrder = finalScenes.Select( f => f.DisplayOrder ).DefaultIfEmpty().Max() + 1;
						if( newDesignationScene is DesignationScene ds ) ds.Parent = (DesignationScript)script;
						if( newDesignationScene is MediaScene ms ) ms.Parent = (MediaScript)script;
						if( newDesignationScene is TimelineScene ts ) ts.Parent = (TimelineScript)script;

						TranscriptToolkit.SetRange( newDesignation, newDesignation.Limit.PageLineRange, true );
						// Clamps the insert position so List.Insert gets a valid index.
						if( index < 0 || index > finalScenes.Count ) {
							index = finalScenes.Count;
						}
						finalScenes.Insert( index, newDesignationScene );
					}
				}
			}
		}

		/// <summary>
		/// Cuts removeRange out of one designation's lines. If nothing is left, the scene is
		/// removed. If only the leading or trailing part is left, the range shrinks to it. If both
		/// parts are left, the original keeps the leading part and a clone scene right after it
		/// takes the trailing part. Designations without a limit, or whose transcript has zero
		/// lines per page, are left as they are.
		/// </summary>
		private void RemoveOverlap( IScriptRecord script, ISceneRecord removeFrom, PageLineRange removeRange, List<string> sceneBarcodes, List<ISceneRecord> finalScenes )
		{
			if( removeFrom.Attachment is not Designation designation ) return;
			if( designation.Limit == null ) return;
			if( ( designation.Parent?.Parent?.Transcript?.LinesPerPage ?? 0 ) == 0 ) return;
			designation.GetDesignationLines( false ).WithoutRange( removeRange, out var before, out var after );
			if( before.Count == 0 && after.Count == 0 ) {
				finalScenes.Remove( removeFrom );
				return;
			}

			bool isStopTuned = designation.Limit.IsStopTuned;
			// A part counts only if it forms one contiguous range. If the lines before do not, the
			// lines after decide the new range.
			bool hasBefore = before.TryGetSingleRange( out var rangeA );
			bool hasAfter = after.TryGetSingleRange( out var rangeB );
			if( hasBefore ) {
				designation.Limit.PageLineRange = rangeA;
				designation.Metadata.AddOrUpdate( DesignationMetadata.RemoveOverlaps_IsStopChanged, true.ToString(), ( k, v ) => true.ToString() );
			}
			else if( hasAfter ) {
				designation.Limit.PageLineRange = rangeB;
				designation.Metadata.AddOrUpdate( DesignationMetadata.RemoveOverlaps_IsStartChanged, true.ToString(), ( k, v ) => true.ToString() );
			}
			designation.SetDefaultName();

			if( hasBefore && hasAfter ) {
				// Create clone of the designation with the higher page/line number to maintain the original designation metadata/start times
				var clone = designation.Clone( true, true );
				clone.Limit.PageLineRange = rangeB;
				clone.Parent = designation.Parent;
				var cloneScene = (ISceneRecord)removeFrom.Clone( true, true );
				if( cloneScene is DesignationScene ds ) ds.Parent = (DesignationScript)script;
				if( cloneScene is MediaScene ms ) ms.Parent = (MediaScript)script;
				if( cloneScene is TimelineScene ts ) ts.Parent = (TimelineScript)script;
				cloneScene.BarcodeId = finalScenes.Select( f => f.BarcodeId ).DefaultIfEmpty().Max() + 1;
				cloneScene.Attachment = clone;

				clone.SetDefaultName();
				clone.Metadata.AddOrUpdate( DesignationMetadata.RemoveOverlaps_IsStartChanged, true.ToString(), ( k, v ) => true.ToString() );
				clone.Metadata.AddOrUpdate( DesignationMetadata.RemoveOverlaps_IsSplitByRemoval, true.ToString(), ( k, v ) => true.ToString() );
				TranscriptToolkit.SetRange( clone, clone.Limit.PageLineRange, true );
				if( isStopTuned ) {
					// The original's end time is read before SetRange is applied to it at the end
					// of the method. If the original was stop tuned, that end time moves to the
					// clone, which now holds the tail, but only if it comes after the clone's
					// start.
					var startTime = clone.TimeRange.Begin;
					var designationTime = designation.TimeRange.End;
					if( designationTime > startTime ) {
						clone.Limit.SetEndTime( designationTime, true );
					}
				}
				var i = finalScenes.IndexOf( removeFrom );
				finalScenes.Insert( i + 1, cloneScene );

				// The clone's barcode goes right after its source in the visit order, so priority
				// mode visits it as well.
				var b = sceneBarcodes.IndexOf( removeFrom.Barcode );
				sceneBarcodes.Insert( b + 1, cloneScene.Barcode );
			}
			TranscriptToolkit.SetRange( designation, designation.Limit.PageLineRange, true );
		}
		/// <summary>
		/// Builds a map from script id to the script and all of its scenes. A selected designation
		/// scene pulls in its whole parent script, so it is compared with all of its siblings.
		/// Barcodes already seen stop a second sibling from adding the same script again.
		/// </summary>
		private async Task<Dictionary<string, ScriptScenes>> GetScenesByScriptId()
		{
			var results = new Dictionary<string, ScriptScenes>();
			var barcodes = new HashSet<string>();
			foreach( var record in Records ) {
				if( record is ISceneRecord scene ) {
					if( scene.Attachment is Designation attachmentDesignation ) {
						if( barcodes.Contains( scene.Barcode ) ) continue;
						var parentScript = scene.Parent;
						await parentScript.LoadChildren( CaseContext.Repository );
						var allScenes = ReadOnlyArray.ToReadOnly<ISceneRecord>( parentScript.Children.ReadOnly );
						results.Add( parentScript.Id, new ScriptScenes( parentScript, allScenes ) );
						foreach( var overlappingScene in allScenes ) {
							barcodes.Add( overlappingScene.Barcode );
						}
						continue;
					}
				}
				if( record is IScriptRecord script ) {
					// A selected script replaces any entry added earlier through one of its
					// scenes, so Add does not hit a duplicate key.
					results.Remove( script.Id );
					await script.LoadChildren( CaseContext.Repository );
					var allScenes = ReadOnlyArray.ToReadOnly<ISceneRecord>( script.Children.ReadOnly );
					results.Add( script.Id, new ScriptScenes( script, allScenes ) );
					foreach( var scriptScene in allScenes ) {
						barcodes.Add( scriptScene.Barcode );
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Groups the designations that overlap the current one within an equivalent segment,
		/// optionally only those with the listed highlighters. A match whose range overlaps an
		/// existing group's range joins that group, and the group's range becomes the union.
		/// Example: current 5:1–5:20, A 5:3–5:8 and B 5:6–5:12 make one group 5:3–5:12 {A, B},
		/// while C 5:15–5:18 makes a group of its own.
		/// </summary>
		private static List<OverlapInfo> GetOverlaps( ISceneRecord currentScene, IEnumerable<ISceneRecord> allScenes, IEnumerable<int> overlappingHighlighterIds = null )
		{
			var currentDesignation = currentScene.Attachment as Designation;
			var pageLineRange1 = currentDesignation?.Limit.PageLineRange ?? PageLineRange.Empty;
			var segment1 = currentDesignation?.Parent;
			var limit1 = currentDesignation?.Limit;
			// A designation without a range, segment or limit has no overlaps.
			if( pageLineRange1.IsEmpty || segment1 == null || limit1 == null ) return new List<OverlapInfo>();

			var overlaps = new List<OverlapInfo>();
			foreach( var scene in allScenes ) {
				if( scene == currentScene ) continue;
				if( scene.Attachment is not Designation designation ) continue;
				if( !segment1.IsEquivalent( designation.Parent ) ) continue;
				if( !designation.Limit.PageLineRange.Overlaps( pageLineRange1 ) ) continue;
				if( overlappingHighlighterIds != null && !overlappingHighlighterIds.Contains( designation.Limit.HighlighterId ) ) continue;
				var existingOverlap = overlaps.FirstOrDefault( o => o.Range.Overlaps( designation.Limit.PageLineRange ) );
				var scenes = existingOverlap?.OverlappingScenes.Append( scene ).ToReadOnly() ?? ( ReadOnlyArray.AsReadOnlyArrayOf( scene ) as IReadOnlyArray<ISceneRecord> );
				var overlappingRange = pageLineRange1.Intersect( designation.Limit.PageLineRange );
				var range = existingOverlap == null ? overlappingRange : existingOverlap.Range.Union( overlappingRange );
				// Entries cannot be changed in place, so the group is replaced by a rebuilt entry.
				if( existingOverlap != null ) overlaps.Remove( existingOverlap );
				existingOverlap = new OverlapInfo( currentScene, scenes, designation.Parent, range, existingOverlap?.RemovedAtIndex ?? -1 );
				overlaps.Add( existingOverlap );
			}
			return overlaps;
		}

		/// <summary>
		/// Builds the caption and the id list for the selection. When every child of a script is
		/// selected, those scenes are shown as the script itself. Example: all 3 scenes of script S
		/// selected gives just S, with a singular label.
		/// </summary>
		private void OnRecordsChanged()
		{
			var records = Records;
			// An empty selection shows fixed placeholder texts.
			if( records.Count == 0 ) {
				MediaCaption = "Designation Lists";
				MediaIds = "none";
				return;
			}

			var records2 = records.ToList();
			foreach( var kv in records.OfType<ISceneRecord>()
				.GroupBy( s => s.Parent )
				.ToDictionary( s => s.Key, s => s.ToList() ) ) {
				if( kv.Key.ChildCount == kv.Value.Count ) {
					var index = records2.IndexOf( kv.Value[ 0 ] );
					records2.Insert( index, kv.Key );
					records2.RemoveAll( r => ( r as ISceneRecord )?.Parent == kv.Key );
				}
			}
			// The label comes from the first entry and is made plural when there is more than one
			// entry.
			var caption = records2[ 0 ].MediaType.GetLabel();
			if( records2.Count > 1 ) {
				caption = caption.Pluralize( true );
			}
			MediaCaption = caption;
			MediaIds = records2.Select( r => r.Barcode ).Join( ", ", 3 );
		}

		private bool _isBuildingTree;
		private string mediaIds;
		private bool backupBeforeSaving = false;
		private bool isSaving = false;
		private int loadCount = 0;
		private IReadOnlyArray<IMediaRecord> records = ReadOnlyArray<IMediaRecord>.Empty;
		private RemoveDesignationOverlapsMethod removeMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;
		private bool isViewingPreview = true;

	}
}
