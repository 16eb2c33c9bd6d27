/*
 * Gathers transcript and designation operations: highlighter and deposition lists with async
 * change events, designation range, visibility, split, merge and link edits, transcript loading
 * and saving, line and segment view model creation, name and date parsing, and sync timecode
 * editing, validation and scoring. Most edit methods take a repository or case context from the
 * caller, so the caller chooses which data store each call uses. Methods that return Task<bool>
 * report their outcome only after completion.
 */
using System.ComponentModel;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

public interface ITranscriptToolkit : INotify, INotifyPropertyChanged
{
    event AsyncEventHandler? HighlightersChanged;
    event AsyncEventHandler? DepositionsChanged;

    Highlighter DefaultHighlighter { get; }
    IReadOnlyArray<Highlighter> Highlighters { get; }
    IReadOnlyArray<Deposition> Depositions { get; }
    IFileManager FileManager { get; }
    DesignationSettings Settings { get; }
    CaseScopedOperation CreateDesignationListOp { get; }

    /// <summary>
    /// Builds a confirmation dialog view model from the tuning mode and the previous and current
    /// positions.
    /// </summary>
    IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition);
    IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog();
    Drawing.Color GetRandomHighlighterColor();
    /// <summary>
    /// This overload takes the removed-highlighter behavior directly; the next takes captions
    /// instead, the same input ConfirmHighlighterEdits turns into that behavior.
    /// </summary>
    Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior removedBehavior, ICaseContext caseContext);
    Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
    Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
    /// <summary>
    /// Maps each script record to a list of depositions; keys use the record type's default
    /// equality.
    /// </summary>
    Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts, ICaseContext caseContext);
    /// <summary>
    /// id may be null, which is also its default, and doNotCheckDatabaseIds defaults to false.
    /// </summary>
    Task<string> GetAvailableDesignationScriptId(string? id = null, bool doNotCheckDatabaseIds = false);
    /// <summary>
    /// Synchronous and returns a bool; forceUpdateTimeIfUntuned defaults to false.
    /// </summary>
    bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned = false);
    /// <summary>
    /// This and the next two apply one setting to a whole list of designations through a single
    /// repository context and report a bool asynchronously.
    /// </summary>
    Task<bool> SetScrollingTextVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
    Task<bool> SetDesignationVideoVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
    Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo);
    /// <summary>
    /// Returns the resulting scripts as a read-only array and reports through the given execution
    /// status.
    /// </summary>
    Task<IReadOnlyArray<DesignationScript>> SplitScript(DesignationScript script, ScriptSplitMethod method, string startingId, string nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus status);
    Task<DesignationScript> CreateNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status);
    Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
    Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
    Task<ISceneRecord> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
    Task InsertScripts(IReadOnlyList<DesignationScript> scripts, bool backupExistingBefore, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo);
    Task<List<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script, Deposition deposition, Highlighter highlighter, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadWriteContext repo);
    /// <summary>
    /// Three overloads: by explicit lines with a flag to skip link range confirmation, by a
    /// page-line range, and by a range plus offsets from its first and last line.
    /// </summary>
    Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo);
    Task<bool> UpdateDesignation(Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
    Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst, int offsetFromLast, IRepositoryReadWriteContext repo);
    Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext);
    Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext);
    /// <summary>
    /// The shorter overload below omits the offset and the count of lines removed before the split.
    /// </summary>
    Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset, int removeLineCountBeforeSplit, IRepositoryReadWriteContext repo);
    Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, IRepositoryReadWriteContext repo);
    /// <summary>
    /// Synchronous; returns a list built from the given links, checked against the given lines.
    /// </summary>
    List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines);
    /// <summary>
    /// InsertClearLink needs no media record, while InsertLink takes one together with hide and
    /// split-screen flags; both accept a null position.
    /// </summary>
    Task<Link> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo);
    Task<Link> InsertLink(Designation designation, TranscriptLine line, IMediaRecord record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo);
    /// <summary>
    /// As an out parameter, dto is assigned even when the call returns false, so check the bool
    /// before using it; doNotCopyToRecords defaults to false.
    /// </summary>
    bool TryLoadTranscriptDto(Deposition depo, out TranscriptDto dto, bool doNotCopyToRecords = false);
    /// <summary>
    /// Both overloads default maxBackupCount to zero; this one saves for a Transcript, the next to
    /// an explicit XML path.
    /// </summary>
    void SaveTranscriptDto(TranscriptDto dto, Transcript transcript, int maxBackupCount = 0);
    void SaveTranscriptDto(string xmlPath, TranscriptDto dto, int maxBackupCount = 0);
    IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog();
    /// <summary>
    /// Builds models for many lines at once, while CreateLineModel takes an explicit lineIndex for
    /// a single line.
    /// </summary>
    List<ITranscriptLineViewModel> CreateLineModels(IReadOnlyList<TranscriptLine> lines, Deposition deposition);
    ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex);
    ITranscriptSegmentViewModel CreateSegmentModel(DepositionSegment segment);
    /// <summary>
    /// Reads segments through a repository asynchronously, while the next overload searches a given
    /// segment list synchronously.
    /// </summary>
    Task<DepositionSegment> FindSegment(PageLine pageLine, Deposition deposition, IRepositoryReadContext repo);
    DepositionSegment FindSegment(PageLine pageLine, IReadOnlyList<DepositionSegment> segments);
    Task<DepositionSegment> GetFirstSegment(Deposition deposition, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadContext repo);
    /// <summary>
    /// The task may complete with null; prompt defaults to IfNeeded, and date, isNonDepoTranscript
    /// and linesPerPage may be null.
    /// </summary>
    Task<TranscriptInfo?> GetTranscriptInfo(string firstName, string lastName, DateTime? date, string depoId, bool? isNonDepoTranscript, string transcriptPath, int? linesPerPage, ShowUserPrompt prompt = ShowUserPrompt.IfNeeded);
    /// <summary>
    /// Both out values are assigned on every return, so use them only when the result is true.
    /// </summary>
    bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime);
    bool TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix);
    bool TryParseSeconds(string time, out TimeSpan t);
    Task<string> GetFirstAvailableName(string name, IRepositoryReadContext repo);
    /// <summary>
    /// Each of these four name helpers takes an order flag that defaults to false.
    /// </summary>
    string GetLastFirstInitials(string name, string? afterEach = null, bool isLastNameFirst = false);
    string GetFirstInitialLastName(string name, bool isLastNameFirst = false);
    string[] SplitToFirstLastName(string name, bool isLastNameFirst = false);
    string JoinName(string firstName, string lastName, bool lastBeforeFirst = false);
    bool TryParseTranscriptDate(string str, out DateTime date);
    /// <summary>
    /// Besides the date, reports whether the text held a time and whether it held a date.
    /// </summary>
    bool TryParseTranscriptDate(string str, out DateTime date, out bool hasTime, out bool hasDate);
    /// <summary>
    /// All four results are out parameters, so each is set on return.
    /// </summary>
    void GetDeponentNameAndDate(string transcriptName, DateTime? transcriptDate, out string firstName, out string lastName, out string nonDepoName, out DateTime date);
    /// <summary>
    /// Writes through an IRepository rather than the read-write contexts that the edit methods
    /// take.
    /// </summary>
    Task SaveTranscript(Deposition depo, IReadOnlyList<ITranscriptSegmentViewModel> segmentVms, IReadOnlyList<ITranscriptLineViewModel> lines, IRepository repository);
    /// <summary>
    /// Takes the full line and segment lists as well as the target line and segment.
    /// </summary>
    Task SetTimecode(TimeSpan syncBegin, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments);
    Task ClearTimecode(IReadOnlyList<ITranscriptLineViewModel> lines);
    Task<List<ITranscriptSyncProblemViewModel>> ValidateSync(IReadOnlyList<ITranscriptLineViewModel> lines, IReadOnlyList<ITranscriptSegmentViewModel> segments);
    /// <summary>
    /// Scores the sync of the given range (how many of its audible lines are synced, less a penalty
    /// for long unsynced runs at the transcript's begin and end) from a sync that took the given
    /// run time; false when no line of the range is synced.
    /// </summary>
    bool TryGetTranscriptSyncInfo(PageLineRange pageLineRange, TimeSpan syncRuntime, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, IForcedAlignerSettings settings, out TranscriptSyncInfo? syncInfo);
}
