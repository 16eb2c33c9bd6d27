using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Dto;
using OblaRo.Factories;
using OblaRo.Models;
using OblaRo.Notifications;
using OblaRo.Services.Designations;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.AddRemove;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Serialization;
namespace OblaRo.Services;
/// <summary>
/// Interface for storing derived data for the current case and its scenes and designations, and useful methods for their population and modification.
/// </summary>
public interface ITranscriptToolkit : INotify {
  /// <summary>
  /// Raised after the highlighter set changes; handlers are awaited as async, so subscribers can
  /// finish reloading before the change is treated as done.
  /// </summary>
  event AsyncEventHandler HighlightersChanged;
  event AsyncEventHandler DepositionsChanged;

  Highlighter DefaultHighlighter { get; }
  /// <summary>
  /// Read-only view of the current highlighters; replace the set through SaveHighlighters rather
  /// than mutating items, so HighlightersChanged stays in step with the stored data.
  /// </summary>
  IReadOnlyArray<Highlighter> Highlighters { get; }
  /// <summary>
  /// Depositions for the current case, read-only to callers; DepositionsChanged signals when this
  /// set is replaced.
  /// </summary>
  IReadOnlyArray<Deposition> Depositions { get; }
  IFileManager FileManager { get; }
  DesignationSettings Settings { get; }
  /// <summary>
  /// Operation scoped to the case, so any designation list it builds belongs to the case that was
  /// open when it ran.
  /// </summary>
  CaseScopedOperation CreateDesignationListOp { get; }
  /// <summary>
  /// Both positions are handed to the dialog so the user can compare the previous tuned time with
  /// the new one before accepting.
  /// </summary>
  IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition);
  IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog();
  /// <summary>
  /// Color for a newly created highlighter; callers should not rely on it differing from colors
  /// already in use.
  /// </summary>
  Color GetRandomHighlighterColor();
  /// <summary>
  /// Saves the given ITranscriptToolkit.Highlighters in repo and saves the new IReadOnlyList<Highlighter> in DesignationController.Highlighters.
  /// </summary>
  /// <param name="editedHighlighters">The new list of highlighters. DesignationController.Highlighters is replaced by this list after saving it in repo.</param>
  /// <param name="removedBehavior">What to do with highlighters stored in the repo that aren't in editedHighlighters.</param>
  Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior removedBehavior, ICaseContext caseContext);
  /// <summary>
  /// Saves the given ITranscriptToolkit.Highlights in repo and saves the new IReadOnlyList<Highlight> in DesignationController.Highlighters.
  /// </summary>
  /// <param name="editedHighlighters">The new list of highlighters. DesignationController.Highlighters is replaced by this list after saving it in repo.</param>
  Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
  /// <summary>
  /// Asks the user how to treat stored highlighters left out of editedHighlighters, and returns the
  /// choice that the RemovedHighlighterBehavior overload of SaveHighlighters takes.
  /// </summary>
  Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
  /// <summary>
  /// Maps each script to its depositions in order; a script with no designations may get an empty
  /// list or no entry, so check with TryGetValue.
  /// </summary>
  Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts, ICaseContext caseContext);
  /// <summary>
  /// Given an id, it may be used or adjusted until unused; doNotCheckDatabaseIds skips the stored
  /// records, so duplicates among saved scripts go undetected.
  /// </summary>
  Task<string> GetAvailableDesignationScriptId(string id = null, bool doNotCheckDatabaseIds = false);
  /// <summary>
  /// Sets the begin/end of the designation and updates IDesignation.Desig or IDesignation.Counter as well as the metadata lists that track what order the designations are in.
  /// </summary>
  /// <param name="designation">The designation being updated.</param>
  /// <param name="pageLineRange">The new page/line range for the designation. Position is optional.</param>
  /// <param name="forceUpdateTimeIfUntuned">Updates the time of the designation even if it isn't tuned yet.</param>
  bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned = false);
  /// <summary>
  /// Sets IRecord.IsVisible to the given value on the records passed in the designations, using the data access context provided in the repository to save those changes if there are any.
  /// </summary>
  /// <param name="repo">If you change this, be sure to also call repo.SaveChangesAsync</param>
  Task<bool> SetScrollingTextVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
  /// <summary>
  /// Same contract as SetScrollingTextVisible: changes go into repo, and the caller must call
  /// repo.SaveChangesAsync to keep them.
  /// </summary>
  Task<bool> SetDesignationVideoVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
  /// <summary>
  /// highlighterId should match a highlighter in Highlighters; changes are saved only when the
  /// caller calls repo.SaveChangesAsync.
  /// </summary>
  Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo);
  /// <summary>
  /// startingId and nameFormat name the resulting scripts; work runs through repo and reports
  /// progress and cancellation through status.
  /// </summary>
  Task<IReadOnlyArray<DesignationScript>> SplitScript(DesignationScript script, ScriptSplitMethod method, string startingId, string nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus status);
  Task<DesignationScript> CreateNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status);
  Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
  Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
  /// <summary>
  /// Returns a scene record because removing lines from the middle of a range can split the scene.
  /// </summary>
  Task<ISceneRecord> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
  /// <summary>
  /// Adds the given DesignationScript and its children to repo, allowing calling code to decide whether or not to save changes immediately.
  /// </summary>
  Task InsertScripts(IReadOnlyList<DesignationScript> scripts, bool backupExistingBefore, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo);
  /// <summary>
  /// index is the display position in script where the new scenes go; later scenes shift down, so
  /// pass an index valid for the current scene count.
  /// </summary>
  Task<List<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script, Deposition deposition, Highlighter highlighter, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadWriteContext repo);
  /// <summary>
  /// In-place updates the given designation to have 1 range (the first line available preventing designations from spanning multiple depositions).
  /// </summary>
  /// <param name="designation">The designation to update.</param>
  /// <param name="doNotConfirmLinkRange">
  /// If false and there are links that were out of range, links will be moved to be in range.
  /// If true and there are links that were out of range, the change is rejected.
  /// </param>
  /// <returns>False if doNotConfirmLinkRange is true and there are out of range links that we didn't automatically change.</returns>
  Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo);
  /// <summary>
  /// In-place updates the given designation to have 1 range (the first line available preventing designations from spanning multiple depositions).
  /// </summary>
  /// <param name="designation">The designation to update.</param>
  Task<bool> UpdateDesignation(Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
  /// <summary>
  /// In-place updates the given designation to have 1 range (the first line available preventing designations from spanning multiple depositions).
  /// </summary>
  /// <param name="designation">The designation to update.</param>
  /// <param name="offsetFromFirst">The new first line of the designation is at FindLine(designation.Range.First) + offsetFromFirst.</param>
  /// <param name="offsetFromLast">The new last line of the designation is at FindLine(designation.Range.First) + offsetFromFirst.</param>
  Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst, int offsetFromLast, IRepositoryReadWriteContext repo);
  /// <summary>
  /// Merges page to page overlaps in the given scenes by removing text lines outside the designation range
  /// and removing designations that aren't complete pages.
  /// </summary>
  /// <param name="scenes">Scenes to fix page overlaps in. If there are no overlaps, nothing happens.</param>
  /// <param name="saveChanges">If true, changes are saved in the given context immediately. Otherwise, you'll need to call repo.SaveChangesAsync after the results have been reviewed.</param>
  Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext);
  /// <summary>
  /// Trims designation ranges to avoid overlaps using a
  /// preference for directional designations and a fallback
  /// of merging non-directional overlaps using MergePageToPage.
  /// </summary>
  Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext);
  /// <summary>
  /// Splits designation, updates scene display order, and alerts listeners with three "OnAdded" calls for: old scene, new scene, and remaining transcript lines. 
  /// </summary>
  /// <param name="scene">Only needed if the only designation on the scene is the one getting split.</param>
  /// <param name="designation">Make sure this designation is a child of scene before trying to split it.</param>
  /// <param name="firstPageLineAtSplit">The first page:line to appear in the second designation after the split is made. This must be > the first range on designation and <= the last.</param>
  Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset, int removeLineCountBeforeSplit, IRepositoryReadWriteContext repo);
  /// <summary>
  /// Splits designation, updates scene display order, and alerts listeners with three "OnAdded" calls for: old scene, new scene, and remaining transcript lines. 
  /// </summary>
  /// <param name="scene">Only needed if the only designation on the scene is the one getting split.</param>
  /// <param name="designation">Make sure this designation is a child of scene before trying to split it.</param>
  Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, IRepositoryReadWriteContext repo);
  /// <summary>
  /// Returns links whose lines fall outside lines; an empty result means the range change needs no
  /// link adjustment.
  /// </summary>
  List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines);
  /// <summary>
  /// A clear link carries no media record; position is null when the line has not been synced to a
  /// time yet.
  /// </summary>
  Task<Link> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo);
  /// <summary>
  /// The hide and splitScreen flags are stored on the new link, and with a null position the link
  /// stays unsynced.
  /// </summary>
  Task<Link> InsertLink(Designation designation, TranscriptLine line, IMediaRecord record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo);
  /// <summary>
  /// Returns false when no transcript data can be loaded, and dto should then not be used;
  /// doNotCopyToRecords loads it without pushing values onto the records.
  /// </summary>
  bool TryLoadTranscriptDto(Deposition depo, out TranscriptDto dto, bool doNotCopyToRecords = false);
  /// <summary>
  /// maxBackupCount of 0 is the default and is passed through unchanged to decide whether backup
  /// copies are kept.
  /// </summary>
  void SaveTranscriptDto(TranscriptDto dto, Transcript transcript, int maxBackupCount = 0);
  void SaveTranscriptDto(string xmlPath, TranscriptDto dto, int maxBackupCount = 0);
  /// <summary>
  /// Starts automatic syncing of the deposition's transcript text to its video using repository.
  /// </summary>
  Task ActivateAutoSync(Deposition depo, IRepository repository);
  /// <summary>
  /// Returns false when no sync can be worked out for pageLineRange, and syncInfo should then be
  /// ignored.
  /// </summary>
  bool TryGetTranscriptSyncInfo(PageLineRange pageLineRange, TimeSpan syncRuntime, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, ForcedAlignerSettings settings, out TranscriptSyncInfo syncInfo);
  IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog();
  /// <summary>
  /// Builds one view model per line in input order; lineIndex in CreateLineModel is its position in
  /// that list.
  /// </summary>
  List<ITranscriptLineViewModel> CreateLineModels(IReadOnlyList<TranscriptLine> lines, Deposition deposition);
  ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex);
  ITranscriptSegmentViewModel CreateSegmentModel(DepositionSegment segment);
  Task<DepositionSegment?> FindSegment(PageLine pageLine, Deposition deposition, IRepositoryReadContext repo);
  /// <summary>
  /// Returns null when pageLine falls in none of the given segments; the async overload reads
  /// segments from repo.
  /// </summary>
  DepositionSegment? FindSegment(PageLine pageLine, IReadOnlyList<DepositionSegment> segments);
  Task<DepositionSegment?> GetFirstSegment(Deposition deposition, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadContext repo);
  /// <summary>
  /// All fields are optional; with ShowUserPrompt.IfNeeded the user is asked only for missing
  /// values, and null means no info was obtained.
  /// </summary>
  Task<TranscriptInfo?> GetTranscriptInfo(string? firstName, string? lastName, DateTime? date, string? depoId, bool? isNonDepoTranscript, string? transcriptPath, int? linesPerPage, ShowUserPrompt prompt = ShowUserPrompt.IfNeeded);
  /// <summary>
  /// maxLineTime is returned with the range so callers can limit how long one line may take.
  /// </summary>
  bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime);
  /// <summary>
  /// Splits a raw transcript line into its leading prefix and the rest; returns false when no
  /// prefix is found.
  /// </summary>
  bool TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix);
  bool TryParseSeconds(string time, out TimeSpan t);
  Task<string> GetFirstAvailableName(string name, IRepositoryReadContext repo);
  /// <summary>
  /// afterEach is placed after each initial; isLastNameFirst says which part of name comes first.
  /// </summary>
  string GetLastFirstInitials(string name, string afterEach = null, bool isLastNameFirst = false);
  string GetFirstInitialLastName(string name, bool isLastNameFirst = false);
  string[] SplitToFirstLastName(string name, bool isLastNameFirst = false);
  string JoinName(string firstName, string lastName, bool lastBeforeFirst = false);
  bool TryParseTranscriptDate(string str, out DateTime date);
  /// <summary>
  /// hasTime and hasDate report which parts appeared in str, so a missing part is not taken for
  /// midnight or a default date.
  /// </summary>
  bool TryParseTranscriptDate(string str, out DateTime date, out bool hasTime, out bool hasDate);
  /// <summary>
  /// Splits deponent's name on a delimiting comma to create last and first name for designation fields.
  /// </summary>
  void GetDeponentNameAndDate(string transcriptName, out string firstName, out string lastName, out string nonDepoName, out DateTime date);
  /// <summary>
  /// Writes segment and line edits back through repository; pass segmentVms and lines from the same
  /// deposition.
  /// </summary>
  Task SaveTranscript(Deposition depo, IReadOnlyList<ITranscriptSegmentViewModel> segmentVms, IReadOnlyList<ITranscriptLineViewModel> lines, IRepository repository);
  /// <summary>
  /// allLines and allSegments are passed in so neighboring times can be taken into account, not
  /// just this line's.
  /// </summary>
  Task SetTimecode(TimeSpan syncBegin, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments);
  Task ClearTimecode(IReadOnlyList<ITranscriptLineViewModel> lines);
  /// <summary>
  /// An empty result means no sync problems were found.
  /// </summary>
  Task<List<ITranscriptSyncProblemViewModel>> ValidateSync(IReadOnlyList<ITranscriptLineViewModel> lines, IReadOnlyList<ITranscriptSegmentViewModel> segments);
}
