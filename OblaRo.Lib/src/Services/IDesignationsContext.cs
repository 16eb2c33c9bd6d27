using System;
using System.ComponentModel;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.IO;
using OblaRo.Transcripts;

namespace OblaRo.Services {
	/// <summary>Defines properties used by the user interface for designating transcripts.</summary>
	public interface IDesignationsContext : INotify, INotifyPropertyChanged {

		/// <summary>
		/// Raised after the collection of Highlighters changes.
		/// </summary>
		/// <remarks>
		/// The Highlighters collection is routinely updated so that all users see the same color coding when designating.
		/// Listen for this event to refresh any notebooks for records that include these colors.
		/// </remarks>
		event EventHandler HighlightersChanged;

		/// <summary>
		/// Raised after the collection of Depositions changes.
		/// </summary>
		event EventHandler DepositionsChanged;

		/// <summary>
		/// Generates a new LineModel from the specified parameters.
		/// </summary>
		/// <param name="line">The transcript source line to create a model for.</param>
		/// <param name="deposition">The deposition for the transcript line.</param>
		/// <returns>A new LineModel that represents the model of the specified source line.</returns>
		ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex);

		/// <summary>Generates a unique identifier for a Depo Run.</summary>
		/// <param name="id">
		/// Optional id of existing Depo Run. If specified, the specified id is returned.
		/// </param>
		/// <param name="doNotCheckDatabaseIds">
		/// Optional value indicating whether ids already stored in the database are not checked.
		/// </param>
		Task<string> GetAvailableDepoRunId(string id = null, bool doNotCheckDatabaseIds = false);

		/// <summary>
		/// Gets the transcript info from the current depo or from a file.
		/// </summary>
		/// <param name="firstName">The first name of the deponent.</param>
		/// <param name="lastName">The last name of the deponent.</param>
		/// <param name="date">The date of the transcript.</param>
		/// <param name="depoId">The deposition ID.</param>
		/// <param name="isTrialTranscript">Whether the transcript is a trial transcript.</param>
		/// <param name="transcriptPath">The path of the transcript.</param>
		/// <returns>a valued TranscriptInfo if the info is available, oherwise null</returns>
		Task<TranscriptInfo?> GetTranscriptInfo(string firstName, string lastName, DateTime? date,
				string depoId, bool? isTrialTranscript, string transcriptPath, ShowUserPrompt prompt = ShowUserPrompt.IfNeeded);

		/// <summary>
		/// This is synchronous and reports through its bool result instead of a Task.
		/// </summary>
		bool CorrectTimeRangeIfInvalid(Designation designation);

		/// <summary>
		/// forceUpdateTimeIfUntuned defaults to false. Callers set it to true to request a time
		/// update for an untuned designation.
		/// </summary>
		bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned = false);

		/// <summary>
		/// Both members act on a batch of designations and return Task&lt;bool&gt;. The
		/// highlighterId refers to a Highlighter from GetHighlighters.
		/// </summary>
		Task<bool> SetScrollingTextVisible(IReadOnlyArray<Designation> designations, bool isVisible);
		Task<bool> SetHighlighter(IReadOnlyArray<Designation> designations, int highlighterId);

		/// <summary>
		/// method is SplitAll or SplitOnAutoAdvance. startingId and nameFormat are used for the
		/// runs produced, and status receives progress.
		/// </summary>
		Task<IReadOnlyArray<DepoRun>> SplitDepoRun(DepoRun depoRun, DepoRunSplitMethod method, string startingId,
			string nameFormat, IExecutionStatus status);

		/// <summary>
		/// The new run is built from the given scenes to clone, and status receives progress.
		/// </summary>
		Task<DepoRun> CreateNewDepoRun(IReadOnlyArray<ISceneRecord> scenesToClone, IExecutionStatus status);

		/// <summary>
		/// This uses the Try pattern. Check the bool before using timeRange or maxLineTime.
		/// </summary>
		bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime);

		/// <summary>
		/// The async overload looks up the segment from the deposition. The synchronous overload at
		/// the next member searches a segment list the caller already has.
		/// </summary>
		Task<DepositionSegment> FindSegment(PageLine pageLine, Deposition deposition);

		DepositionSegment FindSegment(PageLine pageLine, IReadOnlyArray<DepositionSegment> segments);

		/// <summary>
		/// The given transcript lines are used to locate the first segment of the deposition.
		/// </summary>
		Task<DepositionSegment> GetFirstSegment(Deposition deposition, IReadOnlyArray<TranscriptLine> transcriptLines);

		/// <summary>
		/// Handles a user request to preview a new or existing Designation
		/// </summary>
		/// <param name="depo">The deposition containing the source lines to designate.</param>
		/// <param name="lines">The source lines (ViewModels) to designate.</param>
		Task PreviewDesignation(Deposition depo, IReadOnlyArray<ITranscriptLineViewModel> lines);

		/// <summary>
		/// Takes source lines created by the designation UI and publishes them to the peer.
		/// </summary>
		/// <param name="depo">The deposition containing the source lines.</param>
		/// <param name="lines">The source lines (ViewModels) to cast.</param>
		Task PublishImpeachment(Deposition depo, IReadOnlyArray<ITranscriptLineViewModel> lines);

		/// <summary>
		/// Takes source lines created by the designation UI and publishes them to the peer.
		/// </summary>
		/// <param name="lines">The source lines (ViewModels) to cast.</param>
		Task PublishTranscriptText(IReadOnlyArray<ITranscriptLineViewModel> lines);

		/// <summary>
		/// Takes the lines of the specified scene and publishes them to the peer.
		/// </summary>
		/// <param name="scene">The scene containing the lines to cast.</param>
		Task PublishTranscriptText(ISceneRecord scene, bool includeSubsequentScenesUntilManualAdvance = false);

		/// <summary>
		/// Removes the lines in the specified range from the designation, and updates the scrolling text accordingly.
		/// </summary>
		/// <param name="scene">The scene containing the designation and scrolling text to update.</param>
		/// <param name="designation">The designation to update.</param>
		/// <param name="range">The range of lines to remove.</param>
		Task<ISceneRecord> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range);

		/// <summary>
		/// backupExistingBefore defaults to false. doNotAllowBackupIds defaults to null, not an
		/// empty array, so implementations receive null when it is omitted.
		/// </summary>
		Task InsertDepoRuns(IReadOnlyArray<DepoRun> depoRuns, bool backupExistingBefore = false,
			IReadOnlyArray<string> doNotAllowBackupIds = default);

		/// <summary>
		/// index is the insertion position in the script. The returned array holds the scenes that
		/// were inserted.
		/// </summary>
		Task<IReadOnlyArray<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script,
				Deposition deposition, Highlighter highlighter, IReadOnlyArray<TranscriptLine> transcriptLines);

		/// <summary>
		/// txn defaults to null. Pass a transaction to make this update part of the caller's
		/// transaction.
		/// </summary>
		Task<bool> UpdateDesignation(Designation designation, IReadOnlyArray<TranscriptLine> lines,
			bool doNotConfirmLinkRange = false, ITransaction txn = null);

		/// <summary>
		/// Updates the specified designation using the specified line range.
		/// </summary>
		/// <param name="designation">The designation to update.</param>
		/// <param name="range">The line range.</param>
		/// <param name="offsetFromFirst">An offset to add to the first index.</param>
		/// <param name="offsetFromLast">An offset to add to the last index.</param>
		Task<bool> UpdateDesignation(Designation designation, PageLineRange range,
			int offsetFromFirst = 0, int offsetFromLast = 0, ITransaction txn = null);

		/// <summary>
		/// The overloads cover a whole script or a set of scenes. doNotUpdateRepository defaults to
		/// false.
		/// </summary>
		Task MergePageToPage(IScriptRecord script, bool doNotUpdateRepository = false);

		Task MergePageToPage(IReadOnlyArray<ISceneRecord> scenes, bool doNotUpdateRepository = false);

		/// <summary>
		/// Removes any overlapping designations from the repository for each record specified,
		/// or from the current record if null is passed for the given parameter.
		/// </summary>
		/// <param name="records">The collection of records to remove any overlapping designations.</param>
		Task<IReadOnlyArray<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyArray<ICaseRecord> records, bool doNotUpdateRepository = false);

		/// <summary>
		/// Splits the designation of the scene at the specified line.
		/// </summary>
		/// <param name="scene">The scene to split.</param>
		/// <param name="removeLineCountBeforeSplit">
		/// The number of lines to remove from the designation before the first line of the new scene.
		/// Specify zero (or omit) for no removal.
		/// </param>
		/// <returns>The updated scene from the repository.</returns>
		Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit,
				int offset = 0, int removeLineCountBeforeSplit = 0);

		/// <summary>
		/// Gets the all of the links in the specified collection that do not intersect any lines in the specified lines collection.
		/// </summary>
		/// <param name="links">The links to check.</param>
		/// <param name="lines">The line ranges to check against.</param>
		/// <returns>Values which represent ranges in the links parameter which do not intersect any ranges in the lines parameter.</returns>
		IReadOnlyArray<Link> GetLinksOutOfRange(IReadOnlyArray<Link> links, IReadOnlyArray<TranscriptLine> lines);

		/// <summary>
		/// Inserts a "clear screen" event into the specified designation.
		/// </summary>
		/// <param name="designation">The designation receiving a new link.</param>
		/// <param name="line">The line referenced by the new link.</param>
		/// <param name="position">
		/// Optional position. Specify null to compute a position at the beginning of the specified record or line.
		/// </param>
		/// <returns>The new link.</returns>
		Task<Link> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position = null);

		Task<Link> InsertLink(Designation designation, TranscriptLine line, IMediaRecord record,
				bool hideLink = false, bool hideText = false, bool hideVideo = false, bool splitScreen = false, TimeSpan? position = null);

		/// <summary>
		/// These are factories for dialog view models. The confirm dialog receives the tuning mode
		/// plus the previous and current positions to compare.
		/// </summary>
		IEditTranscriptNameDateViewModel CreateEditNameDateDialog();
		IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition);

		/// <summary>
		/// Results from GetHighlighters and GetDepositions can go stale. HighlightersChanged and
		/// DepositionsChanged are raised after those collections change.
		/// </summary>
		Task<Highlighter> GetDefaultHighlighter();
		Task<IReadOnlyArray<Highlighter>> GetHighlighters();
		Task<IReadOnlyArray<Deposition>> GetDepositions();
		/// <summary>
		/// Repository, FileManager and Settings are read-only here and cannot be replaced through
		/// this interface.
		/// </summary>
		IRepository Repository { get; }
		IFileManager FileManager { get; }
		DesignationSettings Settings { get; }
		/// <summary>
		/// This is a background operation for building the designation list.
		/// CreateToken(cancelPrior: true) lets a newer request cancel earlier tokens.
		/// </summary>
		IBackgroundOperation CreateDesignationListOp { get; }
	}
}
