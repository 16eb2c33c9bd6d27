/*
 * Declares the service for designations, highlighters and depositions. It provides dialog
 * view-model factories, transcript and segment lookups, and edits to scripts, scenes, designations
 * and links. Most members are asynchronous and take their repository or case context as a
 * parameter. IRepositoryReadWriteContext appears on the edit members, while FindSegment and
 * GetFirstSegment take only IRepositoryReadContext. It also exposes the current highlighters,
 * depositions and default highlighter, and raises asynchronous events when those sets change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Transcripts;

namespace OblaRo.Services;

public interface IDesignationHelper : INotify
{
    event AsyncEventHandler HighlightersChanged;
    event AsyncEventHandler DepositionsChanged;
    bool CorrectTimeRangeIfInvalid(Designation designation);

    IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition);
    IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog();
    IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog();
    ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex);

    Color GetRandomHighlighterColor();
    /// <summary>
    /// One overload is given the RemovedHighlighterBehavior directly; the next takes captions
    /// instead, the same input from which ConfirmHighlighterEdits produces that behavior.
    /// </summary>
    Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior removedBehavior, ICaseContext caseContext);
    Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
    Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
    Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts, ICaseContext caseContext);
    /// <summary>
    /// id may be null, and doNotCheckDatabaseIds defaults to false, so database ids take part in
    /// the check unless the caller opts out.
    /// </summary>
    Task<string> GetAvailableDesignationScriptId(string? id = null, bool doNotCheckDatabaseIds = false);
    /// <summary>
    /// The result can be null; date, isNonDepoTranscript and linesPerPage are nullable as well, and
    /// prompt defaults to ShowUserPrompt.IfNeeded.
    /// </summary>
    Task<TranscriptInfo?> GetTranscriptInfo(string firstName, string lastName, DateTime? date, string depoId, bool? isNonDepoTranscript, string transcriptPath, int? linesPerPage, ShowUserPrompt prompt = ShowUserPrompt.IfNeeded);
    /// <summary>
    /// Synchronous, unlike the update overloads; forceUpdateTimeIfUntuned defaults to false.
    /// </summary>
    bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned = false);
    /// <summary>
    /// Each of these three setters applies one value to a whole list of designations and reports
    /// the outcome as Task&lt;bool&gt;.
    /// </summary>
    Task<bool> SetScrollingTextVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
    Task<bool> SetDesignationVideoVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
    Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo);
    /// <summary>
    /// One script goes in and an array of scripts comes back; startingId and nameFormat feed the
    /// new scripts, and progress goes through status.
    /// </summary>
    Task<IReadOnlyArray<DesignationScript>> SplitScript(DesignationScript script, ScriptSplitMethod method, string startingId, string nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus status);
    Task<DesignationScript> CreateNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status);
    /// <summary>
    /// Try pattern: both out values must be assigned even when the method returns false, so callers
    /// should use them only on true.
    /// </summary>
    bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime);
    /// <summary>
    /// This overload searches a deposition through a read-only repository context, while the next
    /// searches an in-memory segment list; both may return null.
    /// </summary>
    Task<DepositionSegment?> FindSegment(PageLine pageLine, Deposition deposition, IRepositoryReadContext repo);
    DepositionSegment? FindSegment(PageLine pageLine, IReadOnlyList<DepositionSegment> segments);
    Task<DepositionSegment?> GetFirstSegment(Deposition deposition, IReadOnlyList<TranscriptLine>? transcriptLines, IRepositoryReadContext repo);
    Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
    Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
    Task<ISceneRecord> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
    Task InsertScripts(IReadOnlyList<DesignationScript> scripts, bool backupExistingBefore, IReadOnlyList<string>? disallowedBackupIds, IRepositoryReadWriteContext repo);
    Task<List<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script, Deposition deposition, Highlighter? highlighter, IReadOnlyList<TranscriptLine>? transcriptLines, IRepositoryReadWriteContext repo);
    /// <summary>
    /// Three overloads share this name: one takes transcript lines and doNotConfirmLinkRange, one
    /// takes a page-line range, and one takes a range plus offsets from its first and last lines.
    /// </summary>
    Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo);
    Task<bool> UpdateDesignation(Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
    Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst, int offsetFromLast, IRepositoryReadWriteContext repo);
    Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext);
    Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext);
    /// <summary>
    /// The shorter overload below omits offset and removeLineCountBeforeSplit; both return a scene
    /// record.
    /// </summary>
    Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset, int removeLineCountBeforeSplit, IRepositoryReadWriteContext repo);
    Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, IRepositoryReadWriteContext repo);
    List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines);
    /// <summary>
    /// A clear link needs only the line and an optional position, while InsertLink also takes the
    /// media record together with hide and split-screen flags.
    /// </summary>
    Task<Link> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo);
    Task<Link> InsertLink(Designation designation, TranscriptLine line, IMediaRecord record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo);
    
    Highlighter DefaultHighlighter { get; }
    IReadOnlyArray<Highlighter> Highlighters { get; }
    IReadOnlyArray<Deposition> Depositions { get; }
    IFileManager FileManager { get; }
    DesignationSettings Settings { get; }
    CaseScopedOperation CreateDesignationListOp { get; }
}
