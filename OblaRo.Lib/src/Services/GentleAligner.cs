using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using IDispatcher = OblaRo.Threading.IDispatcher;
using ISerializable = OblaRo.ISerializable;

namespace OblaRo.Services;

/// <summary>
/// Provides a service for running the Gentle aligner to synchronize transcripts to media audio.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IGentleAligner), typeof(IForcedAligner) })]
public partial class GentleAligner : ServiceBase, IGentleAligner, IForcedAligner
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GentleAligner"/> class.
    /// </summary>
    /// <param name="workList">
    /// The work list.
    /// </param>
    /// <param name="mediaContext">
    /// Allows access to app media features.
    /// </param>
    /// <param name="oblaRoContext">
    /// Provides access to OblaRo app globals.
    /// </param>
    public GentleAligner(IWorkList workList, IMediaContext mediaContext, System.Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        MediaContext = mediaContext;
        AlignerOp = new CaseScopedOperation("Sync Transcript", TaskDispatcher.LongRunning, workList);
    }

    /// <summary>
    /// Gets the job queue.
    /// </summary>
    protected ObservableList<AlignmentJob> Jobs { get; } = [];

    /// <inheritdoc />
    public async Task<AlignmentJob> Align(Deposition deposition, ForcedAlignerSettings settings)
    {
        // A case must be held before anything is loaded. Without it there is no repository to load
        // segments from, so the method fails at once instead of doing partial work.
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            throw new CaseNotAvailableException();
        }

        using (caseContext)
        {
            if (!deposition.TryGetTranscriptLines(out var allLineRecords))
            {
                throw new Exception("Failed to load lines for transcript.");
            }

            // load internal segments.
            await deposition.LoadChildren(caseContext.Repository);
            // Each child of the deposition becomes a segment model. Every segment is prepared
            // before its media or duration is read further down.
            var allSegments = deposition.Children.ReadOnly.SelectToReadOnly(TranscriptToolkit.CreateSegmentModel);
            foreach (var seg in allSegments)
            {
                await seg.PrepareSegment(CancellationToken.None);
            }

            // load lines.
            var allLines = TranscriptToolkit.CreateLineModels(allLineRecords, deposition);
            // This overload always aligns the whole transcript, so the aligned lines and all lines
            // are the same list. The inner methods compare the two counts to tell a full sync from
            // a partial one.
            var alignLines = allLines;

            // verify deposition.
            var transcript = deposition.Transcript;
            // An empty line list, an empty segment list or a missing transcript would break
            // indexing such as allSegments[0] and allLines[^1] later on, so they are rejected
            // here.
            if (allLines.Count == 0 || allSegments.Count == 0 || transcript == null)
            {
                throw new Exception("Failed to set up lines and segments for alignment.");
            }

            // verify all segments have media available.
            foreach (var seg in allSegments)
            {
                if (!seg.Item.TryFindExistingMediaPath(out _))
                {
                    throw new Exception("Media not found.");
                }
            }

            // The held case context is disposed when this returns. The background work holds its
            // own context in the inner Align.
            return Align(deposition, alignLines, allLines, allSegments, settings);
        }
    }

    /// <inheritdoc />
    public AlignmentJob Align(Deposition deposition,
                              IReadOnlyList<ITranscriptLineViewModel> alignLines,
                              IReadOnlyList<ITranscriptLineViewModel> allLines,
                              IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
                              ForcedAlignerSettings settings)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            throw new CaseNotAvailableException();
        }
        
        using (caseContext)
        {
            // The token is tied to this case. The work created from it is what AlignerOp schedules
            // as a long running task.
            var token = AlignerOp.CreateToken(caseContext);
            var work = token.CreateWork(async s =>
                                        {
                                            s.Message = $"Synching '{deposition.Id}'...";
                                            await Align(deposition, alignLines, allLines, allSegments, settings, s);
                                            // Validation runs only after the whole alignment
                                            // finishes without throwing. A cancelled or failed run
                                            // skips it.
                                            await TranscriptToolkit.ValidateSync(allLines, allSegments);
                                        });

            var job = new AlignmentJob(deposition, alignLines, allLines, allSegments, settings, work);
#pragma warning disable CA2008 // Do not create tasks without passing a TaskScheduler
            // The task is not awaited, so this method returns the job while alignment continues in
            // the background. Faults are only logged through HandleFaulted and never reach the
            // caller.
            Align(job, work, token).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
#pragma warning restore CA2008 // Do not create tasks without passing a TaskScheduler

            return job;
        }
    }

    /// <summary>
    /// Aligns the deposition using the current case context, updating the job status and ensuring cleanup upon
    /// completion.
    /// </summary>
    /// <remarks>The job is added to the job queue at the start of alignment work and removed when the work
    /// completes. The method ensures that resources and UI state are released even if alignment is cancelled or fails.
    /// </remarks>
    /// <param name="job">The alignment job containing the deposition to process. Cannot be null.</param>
    /// <param name="work">The work item responsible for executing the alignment operation. Cannot be null.</param>
    /// <param name="token">The case-scoped execution token used to control and monitor the alignment process. Cannot be null.</param>
    private async Task Align(AlignmentJob job, IWork work, CaseScopedExecutionToken token)
    {
        try
        {
            // The job appears in Jobs only while its work runs. Observers of IForcedAligner.Jobs
            // see it disappear when the work ends, whatever the outcome.
            Jobs.Add(job);
            await work.Run();
        }
        finally
        {
            // Removal and token disposal sit in finally, so a cancelled or faulted run still
            // leaves the queue and releases the operation.
            Jobs.Remove(job);
            token.Dispose();
        }
    }

    /// <summary>
    /// Asynchronously clears any existing transcript synchronization for the specified deposition.
    /// </summary>
    /// <param name="deposition">The deposition whose transcript synchronization should be cleared. Cannot be null.</param>
    /// <param name="alignLines">A read-only list of transcript lines to be cleared for synchronization.</param>
    /// <param name="allLines">A read-only list of all transcript lines in the deposition, providing context for synchronization.</param>
    /// <param name="allSegments">A read-only list of all transcript segments in the deposition.</param>
    /// <param name="settings">The forced aligner settings that control synchronization behavior.</param>
    /// <param name="status">The execution status object for reporting progress and handling cancellation.</param>
    /// <returns>A task that represents the asynchronous clear operation.</returns>
    private async Task ClearSync(Deposition deposition,
                                 IReadOnlyList<ITranscriptLineViewModel> alignLines,
                                 IReadOnlyList<ITranscriptLineViewModel> allLines,
                                 IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
                                 ForcedAlignerSettings settings,
                                 IExecutionStatus status)
    {
        // clear any existing transcript sync.
        if (alignLines.Count == 0)
        {
            return;
        }
        
        // Callers pass the same segment list they checked earlier. allSegments[0] below relies on
        // at least one segment.
        Guard.IsTrue(allSegments.Count > 0, "hasSegments");
        var firstLineInRange = alignLines[0];
        var lastLineInRange = alignLines[^1];
        var firstPageLineInRange = firstLineInRange.Item.PageLine;
        var lastPageLineInRange = lastLineInRange.Item.PageLine;
        // A full clear is detected by count alone. It assumes alignLines is a subset of allLines.
        var isClearingAll = alignLines.Count == allLines.Count;
        ITranscriptSegmentViewModel? beginSegment = null;

        if (!isClearingAll)
        {
            // This finds the segment of the nearest synched line before the range. If there is
            // none, the id becomes -1, no segment matches, and the first segment is used below.
            var beginSegmentBarcodeId = allLines.Take(firstLineInRange.LineIndex).Reverse().FirstOrDefault(l => l.IsSynched)?.SyncInfo.SegmentBarcodeId ?? -1;
            beginSegment = allSegments.FirstOrDefault(s => s.Item?.Limit.SegmentBarcodeId == beginSegmentBarcodeId);
        }

        beginSegment ??= allSegments[0];

        // clear any sync from all lines in range.
        await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            foreach (var l in alignLines)
            {
                var range = l.SyncInfo.VideoTimeRange;
                // Each cleared line keeps its old video time range but is reassigned to
                // beginSegment. Lines in the range therefore stop pointing at segments that will
                // be emptied below.
                l.SyncInfo = TranscriptLineSyncInfo.Unsynched(range, beginSegment.Item.Limit.SegmentBarcodeId, true, false);
            }
        });

        // For a full clear, the first segment takes the whole transcript range and every other
        // segment is emptied. Alignment then grows ranges again from scratch through
        // AddToSegmentRange.
        if (isClearingAll)
        {
            // not partial; easy to clear everything and return.
            beginSegment.PageLineRange = firstPageLineInRange.To(lastPageLineInRange);
            foreach (var s in allSegments.Skip(1))
            {
                s.PageLineRange = PageLineRange.Empty;
            }

            return;
        }

        // determine if there are lines synched after this set.
        if (beginSegment.PageLineRange.Begin <= firstPageLineInRange &&
            beginSegment.PageLineRange.End >= lastPageLineInRange)
        {
            // the clear sync range is all within a sync that covers other lines as well. 
            return;
        }

        // An empty beginSegment range starts from the first transcript line, so the segment still
        // gets a usable begin.
        var currentPageLine = !beginSegment.PageLineRange.IsEmpty
            ? beginSegment.PageLineRange.Begin
            : allLines[0].Item.PageLine;

        // The preceding segment is extended through every line up to the next synched line after
        // the range. If no synched line follows, it extends to the last transcript line. For
        // example, a range of lines 100-120 with the next synched line at 150 gives beginSegment
        // lines up to 149.
        var nextSynchedLine = allLines.Skip(lastLineInRange.LineIndex + 1).FirstOrDefault(l => l.IsSynched);
        var lastLineInBeginRange = nextSynchedLine == null ? allLines[^1] : allLines[nextSynchedLine.LineIndex - 1];
        var lastLineInBeginPageLine = lastLineInBeginRange.Item.PageLine;

        // update range for preceding segment.
        beginSegment.PageLineRange = currentPageLine.To(lastLineInBeginPageLine);

        // update new range for subsequent segment,
        // or clear the segment if lines in range are no longer synched to it.
        var nextSegmentBarcodeId = -1;
        if (nextSynchedLine != null)
        {
            var segment = allSegments.FirstOrDefault(s => s.Item?.Limit.SegmentBarcodeId == nextSynchedLine.SyncInfo.SegmentBarcodeId);
            if (segment != null)
            {
                // The segment that owns the next synched line now starts exactly at that line and
                // keeps its old end.
                segment.PageLineRange = nextSynchedLine.Item.PageLine.To(segment.PageLineRange.End);
                nextSegmentBarcodeId = segment.Item.Limit.SegmentBarcodeId;
            }
        }

        // clear the following segment ranges unless it is the one which an updated range.
        foreach (var s in allSegments
                          .SkipWhile(s => s.Item.Limit.SegmentBarcodeId <= beginSegment.Item.Limit.SegmentBarcodeId)
                          .TakeWhile(s => s.Item.Limit.SegmentBarcodeId != nextSegmentBarcodeId))
        {
            s.PageLineRange = PageLineRange.Empty;
        }
    }

    /// <summary>
    /// Aligns the specified transcript lines with the given settings and status, returning the resulting
    /// synchronization range.
    /// </summary>
    /// <remarks>This method performs media checks and alignment in batches, handling retries and logging
    /// progress as needed. If the alignment cannot be completed due to missing media or other issues, an exception may
    /// be thrown. Cancellation is supported via the status token.</remarks>
    /// <param name="deposition">The deposition containing the transcript lines and segments to be aligned.</param>
    /// <param name="alignLines">A read-only list of transcript lines to be aligned with the audio segments.</param>
    /// <param name="allLines">A read-only list of all transcript lines in the deposition, used for context during alignment.</param>
    /// <param name="allSegments">A read-only list of all transcript segments in the deposition, used for synchronization.</param>
    /// <param name="settings">The forced aligner settings that control alignment behavior, such as batching and quality thresholds.</param>
    /// <param name="status">The execution status used to monitor progress and enable cancellation of the alignment operation.</param>
    /// <returns>A <see cref="PageLineRange"/> representing the range of lines that were successfully synchronized, or an empty
    /// range if no alignment was performed.</returns>
    /// <exception cref="CaseNotAvailableException">Thrown if the current case context is unavailable.</exception>
    /// <exception cref="Exception">Thrown if required media is missing or alignment fails due to invalid transcript or segment state.</exception>
    private async Task<PageLineRange> Align(Deposition deposition,
                                            IReadOnlyList<ITranscriptLineViewModel> alignLines,
                                            IReadOnlyList<ITranscriptLineViewModel> allLines,
                                            IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
                                            ForcedAlignerSettings settings,
                                            IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            throw new CaseNotAvailableException();
        }
        
        using (caseContext)
        {
            // An empty selection returns an empty range before any log file, backup or sleep
            // suppression is created.
            if (alignLines.Count == 0)
            {
                return PageLineRange.Empty;
            }

            var sw = Stopwatch.StartNew();
            var isFullSync = alignLines.Count == allLines.Count;

            // System sleep stays suppressed for the whole run, because one sync can take far
            // longer than the idle timeout. The using declaration restores it when the method
            // exits by any path.
            using var sleepOff = OblaRoContext.SuppressSystemSleep();

            // initialize log.
            var log = new StringBuilder();
            var firstLogRange = isFullSync ? "full" : $"{alignLines[0].Item.PageLine.PgLn}-{alignLines[^1].Item.PageLine.PgLn}";
            // The log name includes the page/line range, for example ".full-log.txt" or
            // ".12:3-40:25-log.txt" depending on how PgLn formats. Runs over different ranges
            // therefore keep separate logs.
            var logPath = Path.ChangeExtension(deposition.Transcript.GetAbsoluteFilePath(), $".{firstLogRange}-log.txt");
            // Deleting first matters because WriteLog appends. Without it, a rerun over the same
            // range would add to the previous run's log.
            File.Delete(logPath);
            Log($"AUTOSYNC BEGIN ({firstLogRange.ToUpper()}).", log);

            var jsonSerializer = new JsonSerializer();
            Log($"SETTINGS:{Str.Nl}{jsonSerializer.Serialize(settings)}", log);

            try
            {
                var depo = allSegments[0].Item.Parent;
                
                // back up original transcript sync file.
                if (TranscriptToolkit.TryLoadTranscriptDto(deposition, out var transcriptDto, true))
                {
                    // The backup is overwritten on every run, so it holds the transcript sync as
                    // it was just before the latest autosync, not the first one.
                    var backupPath = Path.ChangeExtension(deposition.Transcript.GetAbsoluteFilePath(), ".before-autosync.xml");
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }
                
                    TranscriptToolkit.SaveTranscriptDto(backupPath, transcriptDto, 0);
                    Log("Saved backup.", log);
                    // The log is flushed right after the backup so the file exists on disk even if
                    // clearing fails.
                    WriteLog(log, logPath);
                }
                
                // clear any existing sync and save immediately. This clears any labels associated with
                // each line and can safely help prevent some downstream sync issue.
                await ClearSync(deposition, alignLines, allLines, allSegments, settings, status);

                Log("ALL SEGMENTS:", log);
                foreach (var s in allSegments)
                {
                    Log($"[#{s.Item.Limit.SegmentBarcodeId}]: {s.PageLineRange} ({s.Item.TimeRange})", log);
                }

                // This yields the segments to walk, the start time within the first segment, the
                // end time within the last, the page/line span, and the total seconds used for
                // progress.
                if (!TryGetSegmentRange(alignLines, allLines, allSegments, 
                                        out var syncSegments, out var firstSegmentRangeBegin,
                                        out var lastSegmentRangeEnd, out var pageLineRange, out var totalSegmentTime))
                {
                    throw new Exception("Failed to find segment range.");
                }

                var wordsByPageLine = GetWordsByPageLine(allLines, settings);

                // various ranges we'll be calculating.
                var currentPageLine = pageLineRange.Begin;
                // Both indices must resolve. The batch loop clamps line counts against
                // endLineIndex and looks lines up by index.
                var beginLineIndex = allLines.FindLineIndex(pageLineRange.Begin);
                var endLineIndex = allLines.FindLineIndex(pageLineRange.End);
                Guard.IsTrue(beginLineIndex >= 0 && endLineIndex >= beginLineIndex, "foundBeginEndLines");

                // sync batch loop.
                var isSynchedBeforeRange = firstSegmentRangeBegin > TimeSpan.Zero || !ReferenceEquals(syncSegments[0], allSegments[0]);
                var batchOffsetDuration = firstSegmentRangeBegin;
                var totalSeconds = totalSegmentTime.TotalSeconds;
                var totalSecondsCompleted = 0.0;
                var isAtTranscriptEnd = false;
                foreach (var segment in syncSegments)
                {
                    // Once the last transcript line has been synched, the remaining segments have
                    // nothing left to align.
                    if (isAtTranscriptEnd)
                    {
                        Log("Reached end of transcript.", log);
                        break;
                    }

                    // require linked media for every segment.
                    if (!segment.Item.TryFindExistingMediaPath(out var mediaPath))
                    {
                        throw new Exception("Media not found.");
                    }

                    // if this isn't a seamless (part 2+) sync, then the first batch time is 0.
                    if (!ReferenceEquals(segment, syncSegments[0]))
                    {
                        batchOffsetDuration = TimeSpan.Zero;
                    }

                    var segmentBeginPageLine = PageLine.Empty;
                    var segmentEndPageLine = PageLine.Empty;
                    var batchAttempt = 1;
                    // Only the last segment stops early, at the time of the following sync. All
                    // others run to their full duration.
                    var segmentEnd = ReferenceEquals(segment, syncSegments[^1]) ? lastSegmentRangeEnd : segment.Duration;
                    var segmentEndSeconds = segmentEnd.TotalSeconds;
                    // Each pass moves either batchOffsetDuration forward or currentPageLine
                    // forward. A batch that fails and is retried keeps both unchanged, so the same
                    // audio and lines are tried again.
                    while (batchOffsetDuration < segmentEnd)
                    {
                        status.ThrowIfCancellationRequested();

                        // find the begin index of the line.
                        var batchStartLineIndex = allLines.FindLineIndex(currentPageLine);
                        Guard.IsTrue(batchStartLineIndex >= 0, "foundLine");
                        
                        var batchDuration = settings.BatchClipDuration;
                        var batchLineCount = settings.BatchLineCount;

                        // if the deposition has never been sync'd, use the long clip settings for beginning transcript.
                        if (!isSynchedBeforeRange)
                        {
                            if (ReferenceEquals(segment, allSegments[0]) && batchOffsetDuration == TimeSpan.Zero)
                            {
                                // The opening of a never-synched transcript uses its own clip
                                // length and line count, since the first batch usually holds
                                // preamble before the testimony.
                                batchDuration = settings.FirstBatchClipDuration;
                                batchLineCount = settings.FirstBatchLineCount;
                            }
                        }

                        // adjust batch clip duration to not exceed this segment's clip range.
                        if (batchOffsetDuration + batchDuration > segmentEnd)
                        {
                            batchDuration = segmentEnd - batchOffsetDuration;
                        }

                        // Lines are clamped to the sync range. For example, starting at index 90
                        // with the range ending at index 100 and a batch of 20 lines, the count
                        // becomes 11.
                        if (batchStartLineIndex + batchLineCount > endLineIndex)
                        {
                            batchLineCount = (endLineIndex - batchStartLineIndex) + 1;
                        }

                        if (batchLineCount == 0)
                        {
                            Log("Reached end of sync range", log);
                            break;
                        }

                        var batchLines = allLines.Skip(batchStartLineIndex).Take(batchLineCount).ToReadOnly();
                        var batchLineRange = batchLines[0].Item.PageLine.To(batchLines[^1].Item.PageLine);

                        // how much of the total sync process does this batch represent?
                        // reserve ten percent for updating all associated line-segment and
                        // relative segment information.
                        var batchCompletion = batchDuration.TotalSeconds / segmentEndSeconds * 0.9f;

                        // track batch progress seperately
                        var batchStatus = status.ToRange((float)batchCompletion / 2);

                        var batchRange = batchOffsetDuration.To(batchOffsetDuration + batchDuration);
                        // An exact equality works here because the clip was clamped to segmentEnd
                        // above whenever it would have passed it.
                        var isAtSegmentEnd = batchRange.End == segmentEnd;

                        Log($"BATCH BEGIN {batchLineRange}; {batchRange}", log);

                        try
                        {
                            var alignedBatchRange = await Align(
                                batchLines, wordsByPageLine, segment, batchRange,
                                isInfill: false,
                                settings, log, batchStatus);

                            // An empty result means no line in the batch passed the word
                            // thresholds and pruning in GetLineSync.
                            if (alignedBatchRange.IsEmpty)
                            {
                                // infill is really the only time this would ever result in no synchable lines.
                                if (isAtSegmentEnd)
                                {
                                    // At the segment end with the clip starting at zero, the audio
                                    // cannot move forward, so the lines are skipped instead. This
                                    // happens only when lines remain after the batch.
                                    if (batchOffsetDuration == TimeSpan.Zero && batchLines[^1].LineIndex < allLines.Count - 1)
                                    {
                                        // could be topmatter, or the heavily mutilated compare transcript.
                                        Log($"BATCH END {alignedBatchRange}; (no sync; advancing page/lines only)", log);
                                        currentPageLine = allLines[batchLines[^1].LineIndex + 1].Item.PageLine;
                                        continue;
                                    }
                                    // else: stop trying this segment.

                                    Log($"BATCH END {alignedBatchRange}; (end of segment in transcript)", log);
                                    // At the segment end with a non-zero offset, the rest of the
                                    // transcript is left for the next segment.
                                    break;
                                }

                                // the gapidiest of gaps between two syncs; advance audio clip only
                                // and try again.
                                Log($"BATCH END {alignedBatchRange}; (no sync; advancing audio only)", log);
                                // Not at the segment end, the lines are kept and the next clip
                                // starts where this one ended. The clip then moves on until the
                                // lines are heard.
                                batchOffsetDuration = batchRange.End;
                                continue;
                            }

                            // capture the alignment results for the accurate page lines,
                            // in case infill adjusts the range.
                            var synchedLines = allLines.FindRange(alignedBatchRange);
                            var synchedRange = synchedLines[0].SyncInfo.VideoTimeRange.Begin.To(synchedLines[^1].SyncInfo.VideoTimeRange.End);
                            Log($"BATCH END {alignedBatchRange}; {synchedRange}", log);

                            // cache the start of the segment as the sync may be the begin of a new segment.
                            if (segmentBeginPageLine.IsEmpty)
                            {
                                // The segment's first synched line is recorded only once per
                                // segment. Later batches only move the end.
                                segmentBeginPageLine = alignedBatchRange.Begin;
                            }

                            // always cache the batch end in case the synch'd range was empty.
                            segmentEndPageLine = alignedBatchRange.End;
                            if (segmentEndPageLine.PgLn == 78109)
                            {
                                OblaRo.Log.DebugOut("ok");
                            }

                            // update current segment range.
                            AddToSegmentRange(segment, segmentBeginPageLine, allLines, allSegments);
                            AddToSegmentRange(segment, segmentEndPageLine, allLines, allSegments);

                            // after span synching, there are often lines which were not synched as
                            // part of a clip with much better than average sync. these gaps may fall at the
                            // beginning and/or end of the audio clip range; or begin somewhere within it.
                            // job one is to identify the gap(s).
                            // once found, we can either infill the sync by making our best assumption
                            // or realign only the lines in that batch to see if it improves.
                            // realignment will be done as long as the gap meets the configured minimums.
                            // 
                            // if the gap falls mid-clip, two batch ranges may need to be aligned; one for before
                            // the good-clip and one for after.
                            if (TryGetInfillRanges(alignedBatchRange, allLines, syncSegments, out var infillRanges))
                            {
                                foreach (var infill in infillRanges)
                                {
                                    // The 10% reserved above is split evenly across the infill
                                    // ranges of this batch.
                                    var infillCompletion = batchDuration.TotalSeconds / segmentEndSeconds * 0.1f / infillRanges.Count;
                                    var infillStatus = status.ToRange((float)infillCompletion);

                                    await AlignInfill(infill.Lines, allLines, wordsByPageLine,
                                                      infill.Segment, infill.SegmentTimeRange,
                                                      settings, log, infillStatus);

                                    // infilling could change the begin ... end range sync of the current deposition.
                                    if (TryGetSegmentRange(infill.Lines, allLines, allSegments,
                                                           out _, out _, out _,
                                                           out var  infillPageLineRange, out _))
                                    {
                                        AddToSegmentRange(infill.Segment, infillPageLineRange.Begin, allLines, allSegments);
                                        AddToSegmentRange(infill.Segment, infillPageLineRange.End, allLines, allSegments);
                                    }
                                }
                            }

                            // determine the next available line.
                            var synchedLineIndex = allLines.FindLineIndex(segmentEndPageLine);
                            Guard.IsTrue(synchedLineIndex >= 0, "foundLine");
                            // Reaching the last transcript line ends the whole sync. The offset
                            // jumps to the segment end so the while loop stops.
                            isAtTranscriptEnd = synchedLineIndex == allLines.Count - 1;
                            // The next clip starts where the last synched line ends in the audio,
                            // so the following batch hears the speech just after it.
                            batchOffsetDuration = isAtTranscriptEnd ? segmentEnd : synchedRange.End;
                            if (!isAtTranscriptEnd)
                            {
                                currentPageLine = allLines[synchedLineIndex + 1].Item.PageLine;
                            }
                            
                            // save after each successful batch. This is much safer in case OblaRo crashes or
                            // is terminated without warning. It also allows us to see the alignment data
                            // without closing the app.
                            await TranscriptToolkit.SaveTranscript(depo, allSegments, allLines, caseContext.Repository);
                            // The attempt counter counts consecutive failures of one batch, so it
                            // restarts after each success.
                            batchAttempt = 1;
                        }
                        catch (GentleException)
                        {
                            // With a threshold of 2, the batch runs at most three times. The first
                            // two failures log retries 2 and 3, and the third failure rethrows.
                            if (batchAttempt > settings.BatchRetryThreshold)
                            {
                                Log("BATCH END (FAILED; NO RETRIES REMAIN).", log);
                                throw;
                            }

                            Log($"BATCH END (FAILED; WILL RETRY {++batchAttempt} OF {settings.BatchRetryThreshold}).", log);
                        }
                        finally
                        {
                            // at the end of each attempt, notify work.
                            status.PercentComplete =
                                (float)((totalSecondsCompleted + batchOffsetDuration.TotalSeconds) / totalSeconds);
                            Log($"Saved.", log);
                            // The log is flushed after every attempt, including failed ones, so
                            // the file follows the run as it goes.
                            WriteLog(log, logPath);
                        }
                    }

                    Log($"SEGMENT #{segment.Item.Limit.SegmentBarcodeId} COMPLETE.", log);
                    Log("ALL SEGMENTS:", log);
                    foreach (var s in allSegments)
                    {
                        Log($"[#{s.Item.Limit.SegmentBarcodeId}]: {s.PageLineRange} ({s.Item.TimeRange})", log);
                    }
                    // The full duration is added even when this segment was started partway in.
                    // Progress can therefore overshoot slightly for a partial first segment.
                    totalSecondsCompleted += segment.Duration.TotalSeconds;
                }

                sw.Stop();

                // Transcript-level sync info and history are written only for a full sync. A
                // partial sync leaves them as they were.
                if (isFullSync && TranscriptToolkit.TryGetTranscriptSyncInfo(
                        pageLineRange, sw.Elapsed,
                        allLines, allSegments, settings,
                        out var syncInfo))
                {
                    var transcript = depo.Transcript;
                    depo.GetAttributes().SyncInfo = syncInfo;

                    if (transcript.SyncInfo != null)
                    {
                        // The previous sync info is appended to the history before it is replaced,
                        // so earlier runs are kept.
                        transcript.SyncHistory = [.. (transcript.SyncHistory ?? []), transcript.SyncInfo];
                    }

                    transcript.SyncInfo = syncInfo;
                    await TranscriptToolkit.SaveTranscript(depo, allSegments, allLines, caseContext.Repository);
                    Log($"SYNCINFO:{Str.Nl}{jsonSerializer.Serialize(syncInfo)}", log);
                }

                // The returned range spans from the first synced segment's begin to the last
                // synced segment's end. It can be wider than the lines requested.
                var firstSegmentInRange = syncSegments.First(s => !s.PageLineRange.IsEmpty);
                var lastSegmentInRange = syncSegments.Last(s => !s.PageLineRange.IsEmpty);
                var logFirst = firstSegmentInRange.PageLineRange.Begin;
                var logLast = lastSegmentInRange.PageLineRange.End;
                Log("Saved.", log);
                Log($"AUTOSYNC END ({logFirst}-{logLast}).", log);
                WriteLog(log, logPath);
                return new PageLineRange(logFirst, logLast);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged separately from failure and rethrown unchanged. The outer
                // work sees it as a cancellation.
                Log("AUTOSYNC END (CANCELLED).", log);
                WriteLog(log, logPath);
                throw;
            }
            catch (Exception ex)
            {
                // Unwrap is used so the stack trace comes from the inner exception and not from a
                // wrapping one.
                Log($"ERROR: {ex.Message}{Str.Nl}{ex.Unwrap().StackTrace}(", log);
                Log("AUTOSYNC END (FAILED).", log);
                WriteLog(log, logPath);
                throw;
            }
        }
    }

    /// <summary>
    /// Aligns a segment of text lines with corresponding audio when possible, storing the results in the provided collections.
    /// </summary>
    /// <remarks>This method prepares the audio and text, aligns them using an external aligner, and updates the provided synchronization and time range collections with the results. The extra padding helps reduce the risk of alignment gaps at the beginning or end of the batch range.</remarks>
    /// <param name="alignLines">A list of text line view models representing the lines to align with the audio segment.</param>
    /// <param name="allWordsByPageLine">
    /// A dictionary mapping each page line to all synchable words from all text lines
    /// </param>
    /// <param name="segment">The audio segment view model corresponding to the text lines.</param>
    /// <param name="avRange">
    /// The time range in the clip for which to align a transcript span. This is the time range
    /// without any extra padding.
    /// </param>
    /// <param name="isInfill">
    /// Indicates whether the current batch is being aligned as part of an infill or as part of the main sync process.
    /// </param>
    /// <param name="settings">The forced aligner settings to use for alignment and processing.</param>
    /// <param name="log">A StringBuilder used to accumulate log messages related to the alignment process.</param>
    /// <param name="status">The execution status object used to track and report alignment progress.</param>
    /// <returns>A <see cref="PageLineRange"/> representing the range of lines that were successfully aligned.</returns>
    private async Task<PageLineRange> Align(IReadOnlyList<ITranscriptLineViewModel> alignLines,
                                            Dictionary<PageLine, IReadOnlyList<string>> allWordsByPageLine,
                                            ITranscriptSegmentViewModel segment,
                                            TimeRange? avRange,
                                            bool isInfill,
                                            ForcedAlignerSettings settings,
                                            StringBuilder log,
                                            IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
        {
            throw new CaseNotAvailableException();
        }
        
        using (caseContext)
        {
            // An empty clip range or no lines gives an empty result without running the aligner.
            // This also guarantees lines.Count > 0 for the per-line progress in GetLineSync.
            if (alignLines.Count == 0 || avRange is { IsEmpty: true })
            {
                return PageLineRange.Empty;
            }

            // Missing media here returns an empty range instead of throwing, unlike the checks in
            // the callers.
            if (!segment.Item.TryFindExistingMediaPath(out var mediaPath))
            {
                return PageLineRange.Empty;
            }

            // The four stage weights add up to 1. Each stage reports through a sub-range of the
            // batch status.
            const float prepareAudioPercent = 0.09f;
            const float prepareTextPercent = 0.01f;
            const float alignerPercent = 0.88f;
            const float parsePercent = 0.02f;
            // All three working files live in a temp folder that is removed when the method exits,
            // so each batch starts clean.
            using var temp = new TempFolder(MediaContext.FileManager);

            // A null range means the whole segment.
            avRange ??= new TimeRange(TimeSpan.Zero, segment.Duration);

            // make the clip padding, within range.
            var paddedAvRange = GetPaddedAvRange(avRange.Value, segment, settings);

            // prepare audio.
            status.ThrowIfCancellationRequested();
            var audioPath = temp.GetFirstAvailableFilePath("audio.wav");
            // The extracted audio covers the padded range, not only the requested range.
            await PrepareAudio(mediaPath, audioPath, paddedAvRange, settings, status.ToRange(prepareAudioPercent));

            // prepare text.
            status.ThrowIfCancellationRequested();
            var transcriptTextPath = temp.GetFirstAvailableFilePath("align.txt");
            var wordsByPageLine =
                PrepareText(transcriptTextPath, alignLines, allWordsByPageLine, log, status.ToRange(prepareTextPercent));

            // run aligner.
            status.ThrowIfCancellationRequested();
            var outCsvPath = temp.GetFirstAvailableFilePath("aligned.csv");
            RunAlignerProcess(transcriptTextPath, audioPath, outCsvPath, settings, log,
                              status.ToRange(alignerPercent));

            // parse aligner json.
            status.ThrowIfCancellationRequested();
            // The padding ranges are in segment time. GetLineSync uses them to shift clip-relative
            // word times and to clamp words that fall in the padding.
            var avRangeBeginPadding = paddedAvRange.Begin.To(avRange.Value.Begin);
            var avRangeEndPadding = avRange.Value.End.To(paddedAvRange.End);
            var lineSync = GetLineSync(outCsvPath, wordsByPageLine, avRangeBeginPadding, avRangeEndPadding,
                                       alignLines, segment, isInfill, settings, log, status.ToRange(parsePercent));
            // Sync info is written to the lines before the range is returned, so callers can read
            // VideoTimeRange from the lines at once.
            var pageLineRange = await AssignSyncInfo(lineSync);

            status.PercentComplete = 1;
            return pageLineRange;
        }
    }

    /// <summary>
    /// Attempts to identify and return gaps in the transcript that are eligible for infilling within a given audio time
    /// range.
    /// </summary>
    /// <remarks>When the preceding synchronized line and the last line of the range belong to the same segment,
    /// a single gap is returned. Otherwise the gap is split into the part belonging to the preceding segment and the
    /// part belonging to the segment of the last line in range.</remarks>
    /// <param name="syncRange">
    /// The range in the transcript lines to analyze for candidate infilling gaps.
    /// </param>
    /// <param name="allLines">
    /// A read-only list of all transcript lines in the current deposition.
    /// </param>
    /// <param name="allSegments">
    /// A list of all sync segments in the current deposition.
    /// </param>
    /// <param name="infillRanges">
    /// When this method returns, contains an aggregated set of transcript line ranges that represent eligible infilling
    /// gaps within the specified audio time range, grouped by change in segment. If no eligible gaps are found, this
    /// parameter is set to an empty list.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the range could be analyzed for infilling; otherwise, 
    /// <see langword="false"/>.
    /// </returns>
    private static bool TryGetInfillRanges(PageLineRange syncRange,
                                           IReadOnlyList<ITranscriptLineViewModel> allLines,
                                           IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
                                           out IReadOnlyList<InfillRange> infillRanges)
    {
        // The output is always assigned, so callers can read it even when false is returned.
        infillRanges = [];
        
        // grab line indices for range.
        var startLineIndex = allLines.FindLineIndex(syncRange.Begin);
        var endLineIndex = allLines.FindLineIndex(syncRange.End);
        // A range whose ends are missing from allLines cannot be analysed, so no infill is
        // attempted.
        if (startLineIndex < 0 || endLineIndex < startLineIndex)
        {
            return false;
        }
        
        // find preceding synched line and the last line in range.
        var precedingLine = allLines.Take(startLineIndex).Reverse().FirstOrDefault(l => l.IsSynched);
        var lastLineInRange = allLines[endLineIndex];
        
        // grab associated segment barcode ids.
        var sameSegmentBarcodeId = lastLineInRange.SyncInfo.SegmentBarcodeId;
        // With no synched line before the range, the preceding segment id falls back to the
        // range's own segment, which forces the single-segment branch.
        var preInfillSegmentBarcodeId = precedingLine?.SyncInfo.SegmentBarcodeId ?? sameSegmentBarcodeId;

        if (sameSegmentBarcodeId == preInfillSegmentBarcodeId)
        {
            // The gap runs from the preceding synched line up to the line before the last line in
            // range. For example, a preceding synched line at index 10 and a last line at index 20
            // give lines 10-19, a count of 10.
            var precedingLineIndex = precedingLine?.LineIndex ?? startLineIndex;
            var lastGapLineIndex = lastLineInRange.LineIndex - 1;
            // A preceding line directly before, or only one line from, the last line leaves no gap
            // worth realigning.
            if (precedingLineIndex >= lastGapLineIndex)
            {
                return false;
            }

            // The time window runs from the start of the preceding synched line to the start of
            // the last line in range. It starts at zero when nothing before is synched.
            var beginInfill = precedingLine?.SyncInfo.VideoTimeRange.Begin ?? TimeSpan.Zero;
            var lastInfillBegin = lastLineInRange.SyncInfo.VideoTimeRange.Begin;
            var lineCountInGap = (lastGapLineIndex - precedingLineIndex) + 1;
            var infillRange = beginInfill.To(lastInfillBegin);
            var linesToSync = allLines.Skip(precedingLineIndex).Take(lineCountInGap).ToList();
            var segmentForLines = allSegments.First(s => s.Item.Limit.SegmentBarcodeId == sameSegmentBarcodeId);
            infillRanges = [new InfillRange(linesToSync, infillRange, segmentForLines)];
            return true;
        }

        var infillRangesReturn = new List<InfillRange>();

        // next get the portion of the gap that falls in the preceding segment.
        var firstInPriorIndex = precedingLine!.LineIndex;
        var lastLineOfPriorIndex = startLineIndex - 1;
        if (firstInPriorIndex < lastLineOfPriorIndex)
        {
            var firstInPriorIndexTime = precedingLine.SyncInfo.VideoTimeRange.Begin;
            // The part in the preceding segment runs from the preceding line's start to that
            // segment's end. It falls back to zero if the segment is not found, and the time check
            // below then skips it.
            var priorSegmentEnd = allSegments.FirstOrDefault(s => s.Item.Limit.SegmentBarcodeId == preInfillSegmentBarcodeId)?.Duration ?? TimeSpan.Zero;
            var priorCount = (lastLineOfPriorIndex - firstInPriorIndex) + 1;
            if (priorCount > 0 && firstInPriorIndexTime < priorSegmentEnd)
            {
                var priorInfillRange = firstInPriorIndexTime.To(priorSegmentEnd);
                IReadOnlyList<ITranscriptLineViewModel> priorLines = allLines.Skip(firstInPriorIndex).Take(priorCount).ToList();
                var syncPriorSegment = allSegments.First(s => s.Item.Limit.SegmentBarcodeId == preInfillSegmentBarcodeId);
                infillRangesReturn.Add(new InfillRange(priorLines, priorInfillRange, syncPriorSegment));
            }
        }

        // then infill up until the last line in range begins.
        var firstInNextIndex = startLineIndex;
        var lastLineOfNextIndex = endLineIndex - 1;
        if (firstInNextIndex < lastLineOfNextIndex)
        {
            var nextInfillBegin = allLines[firstInNextIndex].SyncInfo.VideoTimeRange.Begin;
            var nextInfillEnd = lastLineInRange.SyncInfo.VideoTimeRange.Begin;
            var nextCount = (lastLineOfNextIndex - firstInNextIndex) + 1;
            // A window that is empty or reversed in time is skipped and not sent to the aligner.
            if (nextCount > 0 && nextInfillBegin < nextInfillEnd)
            {
                var infillRange = nextInfillBegin.To(nextInfillEnd);
                var nextLines = allLines.Skip(firstInNextIndex).Take(nextCount).ToList();
                var syncNextSegment = allSegments.First(s => s.Item.Limit.SegmentBarcodeId == sameSegmentBarcodeId);
                infillRangesReturn.Add(new InfillRange(nextLines, infillRange, syncNextSegment));
            }
        }
        
        infillRanges = infillRangesReturn;
        return true;
    }

    /// <summary>
    /// Attempts to align the specified transcript lines by realigning low or medium-quality synchronizations, updating
    /// alignment results as higher-quality synchronizations are found.
    /// </summary>
    /// <remarks>This method iteratively refines alignments by comparing transcript lines to allowed
    /// synchronization ranges and correcting low-quality syncs when a high-quality match is found. It is intended for
    /// improving alignment accuracy in transcripts where precise audio-to-text synchronization is required. The
    /// operation may leave some lines unmodified if no suitable ranges are available or if confidence thresholds are not
    /// met.</remarks>
    /// <param name="alignLines">A read-only list of transcript lines to be aligned or realigned. These lines may have existing synchronization
    /// information that can be improved during the process.</param>
    /// <param name="allLines">A read-only list of all transcript lines in the current recording, used to identify valid synchronization ranges
    /// and maintain consistency across the transcript.</param>
    /// <param name="allWordsByPageLine">A dictionary mapping page lines to their corresponding words, used to determine which words are
    /// synchronizable for alignment.</param>
    /// <param name="segment">The transcript segment being aligned, providing context such as boundaries and identifiers for the current
    /// infill operation.</param>
    /// <param name="avRange">The time range of the audio to analyze for alignment, typically representing the segment's boundaries in the
    /// media file.</param>
    /// <param name="settings">Settings that control alignment thresholds, timing constraints, and other parameters for forced alignment
    /// behavior.</param>
    /// <param name="log">A StringBuilder used to accumulate log messages describing alignment progress, decisions, and warnings.</param>
    /// <param name="status">An object used to report progress and check for cancellation during the alignment process.</param>
    /// <returns>A task that represents the asynchronous alignment operation. The task completes when all possible infill gaps,
    /// as defined by the input settings, have been processed and aligned.</returns>
    private async Task AlignInfill(IReadOnlyList<ITranscriptLineViewModel> alignLines,
                                   IReadOnlyList<ITranscriptLineViewModel> allLines,
                                   Dictionary<PageLine, IReadOnlyList<string>> allWordsByPageLine,
                                   ITranscriptSegmentViewModel segment,
                                   TimeRange avRange,
                                   ForcedAlignerSettings settings,
                                   StringBuilder log,
                                   IExecutionStatus status)
    {
        if (alignLines.Count == 0)
        {
            return;
        }
        
        var pageLineRange = alignLines[0].Item.PageLine.To(alignLines[^1].Item.PageLine);
        Log($"Aligning infill: {pageLineRange} @ {avRange}", log);
        
        // Each gap found is recorded in priorGaps and excluded from later searches. The loop
        // therefore cannot return the same range twice, and it ends once every eligible range has
        // been tried.
        var alignedGapCount = 0;
        var priorGaps = new List<PageLineRange>();
        // A separate status is used so that infill runs do not move the batch progress. Only
        // cancellation is shared.
        var gapStatus = new ExecutionStatus(status.CancellationToken);
        while (TryFindNextInfillGap(alignLines, allLines, segment, avRange, priorGaps, 
                                    out var gapLines, out var gapTimeRange, 
                                    settings, log, status))
        {
            status.ThrowIfCancellationRequested();
            var gapPageLineRange = gapLines[0].Item.PageLine.To(gapLines[^1].Item.PageLine);
            priorGaps.Add(gapPageLineRange);

            Log($"Found infill gap: {gapPageLineRange} @ {gapTimeRange}", log);

            // clear the sync data before we attempt another sync.
            foreach (var l in gapLines)
            {
                // The gap lines are unsynched first so the rerun's results are the only sync they
                // carry. It also stops stale times from being used as gap boundaries.
                l.SyncInfo = TranscriptLineSyncInfo.Unsynched(false);
            }

            // Grab as much of the infill sync as the same audio gap as we can.
            var gapSyncPageLineRange = await Align(
                gapLines, allWordsByPageLine, segment, gapTimeRange,
                isInfill: true,
                settings, log, gapStatus);

            // if we do achieve some sync in the gap, find the remaining
            // gap, which starts after the new sync.
            if (!gapSyncPageLineRange.IsEmpty)
            {
                alignedGapCount++;
                Log($"Aligned infill gap to: {gapSyncPageLineRange}", log);
                // Lines before the last newly synched line are dropped. The search continues from
                // that line, which is included and marks the start of the remaining gap.
                var gapSyncLineIndex = alignLines.FindLineIndex(gapSyncPageLineRange.End);

                alignLines = alignLines.Skip(gapSyncLineIndex).ToList();
                if (alignLines.Count == 0)
                {
                    break;
                }

                var infillBegin = alignLines[0].SyncInfo.VideoTimeRange.Begin;
                // The audio window now starts where the last newly synched line begins and keeps
                // its old end.
                avRange = infillBegin.To(avRange.End);
            }
            else
            {
                // if the gap cannot be aligned at all, try and chip off as many lines as we can
                // and try some more gaps.
                Log("Failed to aligned infill gap.", log);

                var endLineIndex = alignLines.FindLineIndex(gapSyncPageLineRange.End) + 1;
                alignLines = alignLines.Skip(endLineIndex).ToList();
            }
        }

        Log($"Align infill complete. {alignedGapCount} of {priorGaps.Count} gaps aligned.", log);
    }

    /// <summary>
    /// Attempts to identify the next sequence of unsynchronized transcript lines eligible for infilling within a
    /// segment that are eligible for infilling.
    /// </summary>
    /// <remarks>An infill gap is defined as a contiguous sequence of unsynchronized lines that are adjacent to
    /// synchronized lines and may be eligible for infilling based on transcript alignment rules. This method does not
    /// modify the input collections. The method is typically used in incremental infilling workflows where previously
    /// identified gaps are excluded from subsequent searches.</remarks>
    /// <param name="alignLines">A list of transcript line view models representing lines that have undergone alignment. These lines may have
    /// existing synchronization information.</param>
    /// <param name="allLines">A complete list of transcript line view models for the current recording, including both synchronized and
    /// unsynchronized lines.</param>
    /// <param name="segment">The transcript segment view model corresponding to the current batch of infill operations. Used to exclude lines
    /// that do not belong to this segment.</param>
    /// <param name="avRange">
    /// The time range defining audio boundaries for the clip.
    /// </param>
    /// <param name="disallowedGaps">
    /// A list of transcript line page line ranges representing previously identified gaps that should be skipped during
    /// the search.
    /// </param>
    /// <param name="gapLines">When this method returns, contains the lines corresponding to the identified infill gap if found and eligible;
    /// otherwise, an empty collection.</param>
    /// <param name="gapTimeRange">The time range covered by the identified gap lines.</param>
    /// <param name="settings">The forced aligner settings containing thresholds and criteria for infilling gaps eligibility.</param>
    /// <param name="log">A StringBuilder instance used for logging diagnostic or progress information during the search.</param>
    /// <param name="status">An execution status object used to monitor progress and support cooperative cancellation of the search operation.</param>
    /// <returns>true if an eligible infill gap is found within the specified segment that is not included in the list of 
    /// disallowed gaps; otherwise, false.</returns>
    private static bool TryFindNextInfillGap(IReadOnlyList<ITranscriptLineViewModel> alignLines,
                                             IReadOnlyList<ITranscriptLineViewModel> allLines,
                                             ITranscriptSegmentViewModel segment,
                                             TimeRange avRange, 
                                             IReadOnlyList<PageLineRange> disallowedGaps,
                                             out IReadOnlyList<ITranscriptLineViewModel> gapLines,
                                             out TimeRange gapTimeRange,
                                             ForcedAlignerSettings settings,
                                             StringBuilder log,
                                             IExecutionStatus status)
    {
        gapLines = [];
        gapTimeRange = default;
        
        var pageLineRanges = new List<PageLineRange>();
        var firstLinePageLine = (PageLine?)null;
        ITranscriptLineViewModel? previousLine = null;
        foreach (var line in alignLines)
        {
            status.ThrowIfCancellationRequested();

            // Once a gap has started, each line either ends it or extends it.
            if (firstLinePageLine != null)
            {
                // end the gap when we encounter a synched line, which may be just one or two lines.
                // we could be more picky and include the sync quality, but we'll allow poor syncs
                // in the hopes that it's odd enough to cause a reanalysis of the failed syncs.
                // false positives are preferable to having an unaligned transcript.
                if (line.SyncInfo.IsSynched)
                {
                    // The gap ends on the line just before the first synched line after it.
                    var precedingLine = allLines[line.LineIndex - 1];
                    pageLineRanges.Add(firstLinePageLine.Value.To(precedingLine.Item.PageLine));
                    firstLinePageLine = null;
                }
                else if (line == alignLines[^1])
                {
                    // if we get a gap but there's no synched line after it (indicated by the fact that the end
                    // of the gap and end of the align range equal to the end of the segment), then call it a
                    // gap anyway.
                    if (line.Item.PageLine == segment.PageLineRange.End)
                    {
                        var precedingLine = allLines[line.LineIndex - 1];
                        pageLineRanges.Add(firstLinePageLine.Value.To(precedingLine.Item.PageLine));
                        firstLinePageLine = null;
                    }
                }
            }

            // beging the gap when we follow a synched line; but only if the line is synchable and
            // doesn't already have sync info from the prior sync pass.
            // false positives are not a problem here, since we momentarily clear the sync info
            // before passing the infill lines into an aligner run.
            else if (previousLine?.SyncInfo.IsSynched == true &&
                     !line.SyncInfo.IsSynched &&
                     !line.SyncInfo.IsInaudible)
            {
                firstLinePageLine = line.Item.PageLine;
            }
            
            previousLine = line;
        }
        
        // stop iteration if no gaps were found; this should rarely happen since the
        // caller calls this method when it has found what it feels is a suspicious transcript
        // sync gap.
        if (pageLineRanges.Count == 0)
        {
            return false;
        }

        // widen each gap to include nearby synched lines that look suspicious,
        // in case the problem came from some of those lines being synched to the wrong audio.
        for (var rangeIndex = 0; rangeIndex < pageLineRanges.Count; rangeIndex++)
        {
            status.ThrowIfCancellationRequested();
            
            var pageLineRange = pageLineRanges[rangeIndex];
            var gapLinesTemp = allLines.FindRange(pageLineRange);
            if (gapLinesTemp.Count == 0)
            {
                continue;
            }

            var smartIndexRangeGapBegin = gapLinesTemp[0].LineIndex;
            {
                // The backward search looks up to GapMaxPruneLineCount lines before the gap and
                // never goes below index 1, so allLines[p1 - 1] below stays in bounds.
                var newPotentialInRangeBegin = Math.Max(1, smartIndexRangeGapBegin - 1);
                for (var p1 = Math.Max(1, smartIndexRangeGapBegin - settings.GapMaxPruneLineCount);
                     p1 <= newPotentialInRangeBegin;
                     p1++)
                {
                    var line = allLines[p1];
                    if (!line.SyncInfo.IsSynched)
                    {
                        continue;
                    }
                    
                    var previousLineInVideo = allLines
                                             .Skip(p1 - 1)
                                             .FirstOrDefault(a => a.IsSynched &&
                                                                  a.SyncInfo.SegmentBarcodeId == segment.Item.Limit.SegmentBarcodeId);
                    if (previousLineInVideo == null)
                    {
                        break;
                    }

                    var sizeOfPriorLine = line.SyncInfo.VideoTimeRange.Begin - previousLineInVideo.SyncInfo.VideoTimeRange.Begin;
                    // A synched line whose start is no more than GapRealignmentLineDuration after
                    // the synched line found before it looks consistent, so the search keeps
                    // going.
                    if (sizeOfPriorLine <= settings.GapRealignmentLineDuration)
                    {
                        continue;
                    }
                    
                    smartIndexRangeGapBegin = p1;
                    Log($"Found suspicious line duration at {line.Item.PageLine}: {sizeOfPriorLine.ToDurationString(2, true)}", log);
                    break;
                }
            }
            
            // The gap always starts at least GapBeginMinPruneLineCount lines early. For example, a
            // gap starting at index 50 with a minimum of 3 starts at index 47 or earlier, but
            // never below index 0.
            if (gapLinesTemp[0].LineIndex - smartIndexRangeGapBegin < settings.GapBeginMinPruneLineCount)
            {
                // set a floor at least X lines above the begining of the gap.
                smartIndexRangeGapBegin = Math.Max(0, gapLinesTemp[0].LineIndex - settings.GapBeginMinPruneLineCount);
            }

            var smartIndexRangeGapEnd = gapLinesTemp[^1].LineIndex;
            {
                var newPotentialInRangeEnd = Math.Min(allLines.Count - 1, smartIndexRangeGapEnd + 1);
                // The forward search looks up to GapMaxPruneLineCount lines after the gap, capped
                // at the last line.
                for (var p1 = Math.Min(allLines.Count - 1, smartIndexRangeGapEnd + settings.GapMaxPruneLineCount);
                     p1 >= newPotentialInRangeEnd;
                     p1--)
                {
                    var line = allLines[p1];
                    if (!line.SyncInfo.IsSynched)
                    {
                        continue;
                    }

                    var nextLineInVideo = allLines
                                         .Skip(p1 - 1)
                                         .LastOrDefault(a => a.IsSynched &&
                                                             a.SyncInfo.SegmentBarcodeId == segment.Item.Limit.SegmentBarcodeId);
                    if (nextLineInVideo == null)
                    {
                        break;
                    }

                    if (line.SyncInfo.VideoTimeRange.Begin - nextLineInVideo.SyncInfo.VideoTimeRange.Begin > settings.GapRealignmentLineDuration)
                    {
                        smartIndexRangeGapEnd = p1;
                        break;
                    }
                }
            }

            // A widened range is kept only when its begin is not after its end. Otherwise the
            // unwidened range is kept.
            if (smartIndexRangeGapBegin <= smartIndexRangeGapEnd)
            {
                pageLineRanges[rangeIndex] = 
                    new PageLineRange(allLines[smartIndexRangeGapBegin].Item.PageLine,
                                      allLines[smartIndexRangeGapEnd].Item.PageLine);
            }
        }
        
        // collapse overlapping or adjacent ranges.
        for (var rangeIndex = 0; rangeIndex < pageLineRanges.Count - 1; rangeIndex++)
        {
            var range1 = pageLineRanges[rangeIndex];
            var range2 = pageLineRanges[rangeIndex + 1];
            // Ranges that overlap, or that sit on consecutive lines of the same page, are merged.
            // Lines that continue across a page break are not treated as adjacent.
            if (range1.Overlaps(range2) || 
                (range1.EndPage == range2.BeginPage && range1.EndLine + 1 == range2.BeginLine))
            {
                pageLineRanges[rangeIndex] = new PageLineRange(range1.Begin, range2.End);
                pageLineRanges.RemoveAt(rangeIndex + 1);
            }
        }

        // return the first range not yet tried whose time range and line count
        // meet the minimums for rerunning the aligner.
        foreach (var pageLineRange in pageLineRanges)
        {
            status.ThrowIfCancellationRequested();
            
            // Ranges already tried in this infill pass are skipped, which keeps AlignInfill from
            // looping forever.
            if (disallowedGaps.Contains(pageLineRange))
            {
                continue;
            }
            
            // grab the actual range of lines in the gap
            gapLines = allLines.FindRange(pageLineRange);

            // resolve the time range in the gap.
            // grab the video time of that line.
            var gapTimeRangeBegin = avRange.Begin;
            if (TryFindSyncRangeBegin(gapLines, allLines, [segment], out var syncBegin, out _))
            {
                gapTimeRangeBegin = syncBegin;
            }

            var gapTimeRangeEnd = avRange.End;
            if (TryFindSyncRangeEnd(gapLines, allLines, [segment], out var syncEnd, out _))
            {
                gapTimeRangeEnd = syncEnd;
            }
            
            gapTimeRange = gapTimeRangeBegin.To(gapTimeRangeEnd);
            // Only gaps long enough in both time and line count are realigned. The first
            // qualifying range is returned, so the rest wait for the next call.
            if (gapTimeRange.Duration >= settings.RerunGapsWithMinDuration && gapLines.Count >= settings.RerunGapsWithMinLineCount)
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Calculates an expanded time range around a specified audio segment, applying padding that does not exceed the
    /// segment's boundaries.
    /// </summary>
    /// <remarks>The method ensures that the resulting padded range does not start before the beginning of the
    /// segment or end after the segment's end. This is useful for extracting context around an audio segment while
    /// preventing out-of-bounds errors.</remarks>
    /// <param name="avRange">The time range of the audio segment to expand. Must represent a valid audio segment within the bounds of the
    /// overall media timeline.</param>
    /// <param name="segment">The transcript segment whose duration constrains the padding application. Padding will not extend beyond the
    /// start or end of this segment.</param>
    /// <param name="settings">Forced aligner settings that specify the amount of padding to apply around the segment. The padding duration is
    /// determined by these settings.</param>
    /// <returns>A <see cref="TimeRange"/> representing the audio segment with padding applied on both sides, constrained to the
    /// bounds of the specified transcript segment.</returns>
    private static TimeRange GetPaddedAvRange(TimeRange avRange,
                                              ITranscriptSegmentViewModel segment,
                                              ForcedAlignerSettings settings)
    {
        // pad the av range ...
        // beginning of clip range must not go before the beginning of the segment.
        // end of clip range must not go past the end of the segment.
        var avBeginPad = TimeSpan.FromSeconds(Math.Min(avRange.Begin.TotalSeconds, settings.BatchPaddingDuration.TotalSeconds));
        // The end padding is capped at the time left in the segment. For example, a 600 s segment,
        // a range ending at 590 s and 15 s of padding give 10 s.
        var avEndPad = TimeSpan.FromSeconds(Math.Min(segment.Duration.TotalSeconds - avRange.End.TotalSeconds, settings.BatchPaddingDuration.TotalSeconds));
        var paddedAvRange = (avRange.Begin - avBeginPad).To(avRange.End + avEndPad);
        return paddedAvRange;
    }

    /// <summary>
    /// Extracts a specified audio segment from an input file and encodes it as a WAV file at the given output path.
    /// </summary>
    /// <remarks>This method is typically used to preprocess audio for alignment tasks that require mono PCM
    /// WAV input. The operation is performed asynchronously, and status updates are provided via the status
    /// parameter.</remarks>
    /// <param name="inputPath">The path to the source audio or video file to process. Must refer to a valid media file.</param>
    /// <param name="outputPath">The destination file path for the encoded WAV audio. If the file already exists, it will be overwritten.</param>
    /// <param name="range">
    /// The time range within the input file to extract, as a <see cref="TimeRange"/> defining the start
    /// and end.</param>
    /// <param name="settings">Forced aligner settings specifying the audio sample rate and related encoding parameters to use.</param>
    /// <param name="status">An <see cref="IExecutionStatus"/> instance used to report progress and status updates during audio extraction and
    /// encoding.</param>
    /// <returns>A task that represents the asynchronous operation of extracting and encoding the audio segment.</returns>
    private async Task PrepareAudio(string inputPath,
                                    string outputPath,
                                    TimeRange range,
                                    ForcedAlignerSettings settings,
                                    IExecutionStatus status)
    {
        status.PercentComplete = 0;

        // encode the audio clip and transcode it; the underlying gentle aligner scripts do not support
        // multichannel wav audio.
        var inputFile = new AudiovisualLayer(inputPath, range, AudiovisualLayerType.AudioOnly);
        var audioEncodingParams = new AudiovisualEncodingParameters();
        // The default audio quality is set before the explicit fields, so those fields take
        // precedence over the defaults.
        audioEncodingParams.SetDefaultAudioQuality(AudioCodec.Pcm_s16le);
        audioEncodingParams.AudioEncoding = AudioCodec.Pcm_s16le;
        // The output is mono, because the aligner scripts do not accept multichannel wav.
        audioEncodingParams.AudioChannels = 1;
        audioEncodingParams.AudioSamplesPerSecond = settings.AudioSampleRate;
        // The bit rate for 16-bit mono PCM is 16 times the sample rate. For example, 16000 Hz
        // gives 256000 bits per second.
        audioEncodingParams.AudioBitsPerSecond = 16 * settings.AudioSampleRate;
        audioEncodingParams.Format = AudiovisualFileFormat.Wav;
        await MediaContext.MediaProvider.GetAudiovisualEncoder()
                          .EncodeAudio(inputFile, outputPath, audioEncodingParams, status);
        status.PercentComplete = 1;
    }

    /// <summary>
    /// Prepares a text file containing synchable words for use in transcript alignment.
    /// </summary>
    /// <remarks>This method writes the transcript text to the specified file and generates logging information
    /// for synchable words. The operation is performed with progress reporting through the specified execution
    /// status.</remarks>
    /// <param name="textPath">The file path where the prepared transcript text will be saved.</param>
    /// <param name="alignLines">A list of transcript line view models representing the items to synchronize and write to the file.</param>
    /// <param name="allWordsByPageLine">A mapping of page lines to synchable words</param>
    /// <param name="log">A StringBuilder used to accumulate log information about the synchable words.</param>
    /// <param name="status">An execution status object used to monitor and report progress of the preparation process.</param>
    /// <returns>A mapping of the batch's page lines to their synchable words.</returns>
    private static Dictionary<PageLine, IReadOnlyList<string>> PrepareText(string textPath,
                                                                           IReadOnlyList<ITranscriptLineViewModel> alignLines,
                                                                           Dictionary<PageLine, IReadOnlyList<string>> allWordsByPageLine,
                                                                           StringBuilder log,
                                                                           IExecutionStatus status)
    {
        var logText = new StringBuilder();

        status.PercentComplete = 0;
        var wordsByPageLine = GetBatchWordsByPageLine(alignLines, allWordsByPageLine);
        var page = alignLines[0].Item.Page;
        var fileText = new StringBuilder();
        foreach (var l in alignLines)
        {
            // A blank line is written at each page change, so pages form separate blocks in the
            // aligner text.
            if (l.Item.Page != page)
            {
                fileText.AppendLine();
                page = l.Item.Page;
            }

            // Every batch line must have an entry. GetBatchWordsByPageLine skips lines missing
            // from the full word map, and this throws for them.
            if (!wordsByPageLine.TryGetValue(l.Item.PageLine, out var words))
            {
                throw new Exception("Failed to find words for line.");
            }

            // Lines with no synchable words are left out of the file but stay in the returned map.
            // GetLineSync then skips them too, so the CSV word order still matches the file.
            if (words.Count <= 0)
            {
                continue;
            }
            
            var text = string.Join(' ', words);
            fileText.AppendLine(text);
            logText.AppendLine($"  {text}");
        }
        
        var fileTextStr = fileText.ToString();
        File.WriteAllText(textPath, fileTextStr);

        Log($"TRANSCRIPT:{Str.Nl}{logText}", log);
        status.PercentComplete = 1;
        return wordsByPageLine;
    }

    /// <summary>
    /// Runs the external transcription/alignment process on the provided audio and transcript files, generating an
    /// aligned output file.
    /// </summary>
    /// <remarks>This method launches the external aligner executable and monitors its output for progress and
    /// errors. If the process fails, details are logged and an exception is thrown. The method is designed for use in
    /// automated audio-to-text alignment scenarios.</remarks>
    /// <param name="transcriptTextPath">The file path to the transcript text to be used as input for alignment. Must be a valid file path.</param>
    /// <param name="audioPath">The file path to the audio file to be aligned with the transcript. Must be a valid file path.</param>
    /// <param name="outputCsvPath">The file path where the aligned output CSV will be saved. If the file already exists, it may be
    /// overwritten.</param>
    /// <param name="settings">Forced aligner settings specifying alignment parameters and options to use during processing.</param>
    /// <param name="log">A StringBuilder instance used to collect log messages generated during the alignment process.</param>
    /// <param name="status">An execution status object used to monitor progress and check for cancellation. Must not be null.</param>
    /// <exception cref="GentleException">Thrown if the external alignment process fails or exits with a non-zero status code.</exception>
    private void RunAlignerProcess(string transcriptTextPath,
                                   string audioPath,
                                   string outputCsvPath,
                                   ForcedAlignerSettings settings,
                                   StringBuilder log,
                                   IExecutionStatus status)
    {
        var output = new StringBuilder();
        var alignStatus = (IExecutionStatus?)null;
        var alignRange = 0.1f;

        // link status to aligner process output.
        const float itemPercentCompleteAssumption = (float)0.9;
        var transcribeStatus = status.ToRange(itemPercentCompleteAssumption);
        transcribeStatus.PercentComplete = 0;

        // use fixed aligner path so it doesn't have to be configured.
        var alignerPath = OblaRoContext.Paths.GetLibraryPath("aligner-x64\\OblaRo Transcript Aligner.exe");

        var processorCount = Environment.ProcessorCount;
        // On machines with more than 8 logical processors, half are used but never fewer than 8.
        // For example, 12 gives 8 and 32 gives 16.
        if (processorCount > 8)
        {
            processorCount = Math.Max(8, processorCount / 2);
        }
        
        var runParams = new ProcessStartInfo
        {
            FileName = alignerPath,
            Arguments = $" -o \"{outputCsvPath}\" " +
                        $" --notranscode " +
                        $" --nthreads {processorCount} " +
                        (settings.IncludeDisfluencies ? " --disfluency " : string.Empty) + 
                        (settings.Conservative ? " --conservative " : string.Empty) + 
                        $" \"{audioPath}\"  \"{transcriptTextPath}\" ",
            WorkingDirectory = Path.GetDirectoryName(alignerPath),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        OblaRo.Log.DebugOut($"[aligner] aligner args: {runParams.Arguments}");
        // A lower priority keeps the UI responsive while the aligner uses many threads.
        var process = Process.Start(runParams)!;
        process.PriorityClass = ProcessPriorityClass.BelowNormal;

        var progressRegex = GentleStdOutProgressRegex();
        var ignoreRegex = GentleStdOutIgnoreRegex();

        // This is called on the process's reader threads for both stdout and stderr, so it must
        // not touch anything that needs the main thread.
        void OnData(string? data, string source)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return;
            }
            
            output.AppendLine($"  {data}");
            
            if (Guard.IsDebuggerAttached && !ignoreRegex.IsMatch(data))
            {
                OblaRo.Log.DebugOut($"[aligner] {source}: {data}");
            }
            
            var m = progressRegex.Match(data);
            if (m.Success && 
                int.TryParse(m.Groups["current"].Value, out var current) && 
                int.TryParse(m.Groups["total"].Value, out var total))
            {
                // A progress line with current equal to total marks the move from transcription to
                // alignment. The last 10% of status is then used for the alignment phase.
                if (current == total)
                {
                    alignStatus = status.ToRange(alignRange);
                    alignStatus.PercentComplete = 0;
                }
                else
                {
                    var percentOfTranscription = (float)current / total;
                    transcribeStatus.PercentComplete = percentOfTranscription;
                }
            }
        }

        void OnOutputData(object sender, DataReceivedEventArgs args) => OnData(args.Data, "stdout");
        void OnErrorData(object sender, DataReceivedEventArgs args) => OnData(args.Data, "stderr");

        process.OutputDataReceived += OnOutputData;
        process.ErrorDataReceived += OnErrorData;

        // Both streams are read asynchronously before waiting. A full, unread stderr or stdout
        // pipe could otherwise block the process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // This waits for the process synchronously, which blocks the calling thread. The operation
        // is scheduled as long running.
        process.WaitForExit();

        process.OutputDataReceived -= OnOutputData;
        process.ErrorDataReceived -= OnErrorData;

        Log($"Aligner exited with code {process.ExitCode}.", log);
        // Cancellation is checked only after the aligner has exited. A cancel request does not
        // stop a running aligner process.
        status.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            Log($"Aligner output:{Str.Nl}{output}", log);
            // A non-zero exit raises GentleException, which the batch loop catches and retries up
            // to BatchRetryThreshold times.
            throw new GentleException();
        }

        status.PercentComplete = 1;
    }

    /// <summary>
    /// Gets the synchronization information for all text lines in the transcript.
    /// </summary>
    /// <param name="csvPath">
    /// The file path to the aligned CSV output.
    /// </param>
    /// <param name="wordsByPageLine">
    /// A map of lines to their synchable words.
    /// </param>
    /// <param name="avRangeBeginPadding">
    /// The amount of padded in the clip from the beginning of the range to search for
    /// a potential synch.
    /// </param>
    /// <param name="avRangeEndPadding">
    /// The amount of padded in the clip from the end of the range to search for
    /// a potential synch.
    /// </param>
    /// <param name="lines">
    /// The lines for which alignment will be attempted.
    /// </param>
    /// <param name="segment">
    /// The sync segment for the line.
    /// </param>
    /// <param name="isInfill">
    /// Indicates whether the current sync set is an infill set.
    /// </param>
    /// <param name="settings">
    /// Overall aligner settings.
    /// </param>
    /// <param name="log">
    /// For logging.
    /// </param>
    /// <param name="status">
    /// For reporting status and cancellation/.
    /// </param>
    /// <returns>The sync info for each aligned line.</returns>
    private static Dictionary<ITranscriptLineViewModel, TranscriptLineSyncInfo> GetLineSync(
        string csvPath,
        Dictionary<PageLine, IReadOnlyList<string>> wordsByPageLine,
        TimeRange avRangeBeginPadding,
        TimeRange avRangeEndPadding,
        IReadOnlyList<ITranscriptLineViewModel> lines,
        ITranscriptSegmentViewModel segment,
        bool isInfill,
        ForcedAlignerSettings settings,
        StringBuilder log,
        IExecutionStatus status)
    {
        var csvText = File.ReadAllLines(csvPath);

        // Always clear blank lines, which even Gentle adds sometimes.
        csvText = csvText.Where(w => !string.IsNullOrWhiteSpace(w)).ToArray();

        var alignmentResultText = new StringBuilder();
        foreach (var t in csvText)
        {
            alignmentResultText.AppendLine($"  {t}");
        }

        Log($"ALIGNMENT:{Str.Nl}{alignmentResultText}", log);

        var alignmentIndex = 0;
        var lineAlignment = new Dictionary<ITranscriptLineViewModel, TranscriptLineSyncInfo>();
        // The caller has already returned early for an empty line list, so this never divides by
        // zero.
        var progressPerLine = 1.0f / lines.Count;
        var skippedLineCount = 0;
        var totalWordCount = 0;
        var unsynchedGapLineCount = 0;

        // Infill runs and main batches use separate minimum aligned-word thresholds.
        var minSynchedWordThresholdForValidBatch = isInfill ? settings.GapLimitSynchedWordThreshold : settings.BatchLimitSynchedWordThreshold;
        foreach (var lineSync in lines)
        {
            status.ThrowIfCancellationRequested();
            // Once enough sync has been found, the batch stops after more than
            // MaxBatchContiguousSkipLineCount unaligned lines in a row. Later lines are left for
            // the next batch.
            if (skippedLineCount > settings.MaxBatchContiguousSkipLineCount)
            {
                break;
            }

            status.PercentComplete += progressPerLine;
            if (!wordsByPageLine.TryGetValue(lineSync.Item.PageLine, out var lineWords))
            {
                throw new Exception("Failed to find words for line.");
            }

            // Lines with no synchable words have no rows in the CSV, so they are skipped without
            // moving the CSV cursor.
            if (lineWords.Count == 0)
            {
                continue;
            }

            totalWordCount += lineWords.Count;
            // The CSV cursor is shared across lines, so words must be matched in the same order
            // they were written to the text file.
            var wordAlignment = GetWordAlignment(lineWords, ref alignmentIndex, csvText);

            var didLineAlign = wordAlignment.Aligned.Count > 0;
            if (didLineAlign)
            {
                // Find the actual time in the entire clip, keeping words that land in the padding
                // within the requested range.
                var wordInClipRange = wordAlignment.Range.Offset(avRangeBeginPadding.Begin);
                var hitRangeBeginPad = avRangeBeginPadding.Overlaps(wordInClipRange);
                var hitRangeEndPad = avRangeEndPadding.Overlaps(wordInClipRange);
                // Words that fall in the padding are clamped to the requested range. For example,
                // 98 s becomes 100 s for a range starting at 100 s.
                if (hitRangeBeginPad || hitRangeEndPad)
                {
                    var beginConstrained = wordInClipRange.Begin.Constrain(avRangeBeginPadding.End, avRangeEndPadding.Begin);
                    var endConstrained = wordInClipRange.End.Constrain(avRangeBeginPadding.End, avRangeEndPadding.Begin);
                    wordInClipRange = beginConstrained.To(endConstrained);
                }
                
                var syncInfo = TranscriptLineSyncInfo.Synched(wordAlignment,
                    wordInClipRange,
                    segment.Item.Limit.SegmentBarcodeId,
                    true);

                lineAlignment.Add(lineSync, syncInfo);
                skippedLineCount = 0;
                // This counter adds up aligned words since the last reset, not lines.
                unsynchedGapLineCount += syncInfo.Alignment.Aligned.Count;
            }

            if (unsynchedGapLineCount > 0)
            {
                if (!didLineAlign || ReferenceEquals(lineSync, lines[^1]))
                {
                    // When the words aligned so far fall short of the threshold, every line
                    // collected so far is dropped and counting starts again. The threshold drops
                    // to the total word count when the batch has fewer words, so a batch of 12
                    // words against a threshold of 20 needs all 12.
                    if (unsynchedGapLineCount < Math.Min(minSynchedWordThresholdForValidBatch, totalWordCount))
                    {
                        // the gap was not sufficiently filled with sync; dismiss it and move on, clearing the
                        // running tally of total words aligned in the sync.
                        lineAlignment.Clear();
                        unsynchedGapLineCount = 0;
                        skippedLineCount = 0;
                    }
                    else
                    {
                        // the sync so far was sufficient; count the skipped contiguous line.
                        skippedLineCount++;
                    }
                }
            }
        }

        // prune bad syncs, which usually manifest as a wide gap of skipped lines starting somewhere in sync.
        // the prune proceeds from the end until some contiguous, high quality sync has been achieved.
        var pruneThreshold = Math.Min(minSynchedWordThresholdForValidBatch, totalWordCount);
        var sortedKeys = lineAlignment.Keys.OrderBy(k => k.LineIndex).ToList();
        for (var pruneIndex = sortedKeys.Count - 1; pruneIndex >= 0; pruneIndex--)
        {
            var pruneWord = sortedKeys[pruneIndex];
            var sum = 0;
            var previousIndex = pruneIndex;
            while (previousIndex >= 0 && sum < pruneThreshold)
            {
                var previousLine = sortedKeys[previousIndex];
                var previousInfo = lineAlignment[previousLine];
                // Inaudible entries are skipped. They neither break the run nor add words.
                if (previousInfo.IsInaudible)
                {
                    // these don't matter.
                }
                else if (previousInfo.Quality != TranscriptSyncQuality.High ||
                         previousLine.LineIndex + (pruneIndex - previousIndex) != pruneWord.LineIndex)
                {
                    break;
                }
                else
                {
                    sum += previousInfo.Alignment.Aligned.Count;
                }

                // continue left.
                previousIndex--;
            }

            if (sum >= pruneThreshold)
            {
                // enough contiguous sync was found; keep the rest.
                break;
            }

            // Because the loop stops at the first line that passes, only lines at the end of the
            // batch are pruned.
            lineAlignment.Remove(pruneWord);
            Log("Pruned bad sync: " + pruneWord.PageLine + " " + pruneWord.Item.PrefixedText, log);
        }
        
        sortedKeys.Clear();
        sortedKeys.AddRange(lineAlignment.Keys.OrderBy(k => k.LineIndex));
        // Only the last BatchEndMaxPruneLineCount + 1 kept lines are checked. Starting at index 2
        // or later keeps sortedKeys[i - 1] in range and never checks the first two lines.
        for (var i = System.Math.Max(2, sortedKeys.Count - (settings.BatchEndMaxPruneLineCount + 1)); i < sortedKeys.Count; i++)
        {
            var pruneLine = sortedKeys[i];
            var previousLine = sortedKeys[i - 1];
            
            // if the line is super long, it's probably a bad sync.
            var doesLineHaveBadSyncTiming = lineAlignment[pruneLine].VideoTimeRange.Begin - lineAlignment[previousLine].VideoTimeRange.Begin > settings.BatchEndRealignmentLineDuration;
            var doesLineDurationLookBadForALine = lineAlignment[pruneLine].VideoTimeRange.Duration > settings.BatchEndRealignmentLineDuration;
            if (!doesLineHaveBadSyncTiming && !doesLineDurationLookBadForALine)
            {
                continue;
            }
            
            var message = doesLineHaveBadSyncTiming && doesLineDurationLookBadForALine
                              ? "line is too long and sync is too far from previous sync"
                              : doesLineHaveBadSyncTiming
                                  ? "line sync is too far from previous sync"
                                  : "line is too long";
            
            Log($"Pruning suspicious end of batch sync at {pruneLine.PageLine} ({message})", log);

            // Once one line is flagged, it and every later line are removed together, since later
            // lines were timed after it.
            for (var removeIndex = i; removeIndex < sortedKeys.Count; removeIndex++)
            {
                lineAlignment.Remove(sortedKeys[removeIndex]);
            }
            
            break;
        }

        // True "infill" isn't something we do in this function.
        // we only estimate a single audible line skipped between two
        // high quality syncs, and leave wider gaps to the infill pass.
        sortedKeys.Clear();
        sortedKeys.AddRange(lineAlignment.Keys.OrderBy(k => k.LineIndex));
        for (var i = 0; i < sortedKeys.Count - 1; i++)
        {
            var currentLine = sortedKeys[i];
            var nextLine = sortedKeys[i + 1];
            var isCurrentLineHighQuality = lineAlignment[currentLine].Quality == TranscriptSyncQuality.High;
            var isNextLineHighQuality = lineAlignment[nextLine].Quality == TranscriptSyncQuality.High;
            // Neighbouring lines leave nothing to estimate.
            if (currentLine.LineIndex + 1 == nextLine.LineIndex)
            {
                continue;
            }

            if (!isCurrentLineHighQuality)
            {
                continue;
            }

            if (!isNextLineHighQuality)
            {
                continue;
            }
            
            // both lines are high quality; line up on them.
            var currentLineIndex = lines.FindLineIndex(currentLine.Item.PageLine);
            var nextLineIndex = lines.FindLineIndex(nextLine.Item.PageLine);
            // Inaudible lines between the two do not count, so a gap that holds one audible line
            // plus inaudible ones is still filled.
            var skipRange = lines.Skip(currentLineIndex + 1)
                               .Take(nextLineIndex - currentLineIndex - 1)
                               .Where(l => !l.SyncInfo.IsInaudible)
                               .ToList();

            if (skipRange.Count == 1)
            {
                var initialOffset = lineAlignment[currentLine].VideoTimeRange.End;
                var finalOffset = lineAlignment[nextLine].VideoTimeRange.Begin;
                // If the two syncs overlap, the estimate shrinks to an empty range at the next
                // line's start, so it can never run backwards.
                if (initialOffset > finalOffset)
                {
                    initialOffset = finalOffset;
                }
                
                var estimatedRange = initialOffset.To(finalOffset);
                var segmentBarcodeId = lineAlignment[currentLine].SegmentBarcodeId;

                var one = skipRange[0];
                // The estimate takes the segment of the line before it.
                lineAlignment.Add(one, TranscriptLineSyncInfo.Synched(estimatedRange, segmentBarcodeId, 1f, true));
            }
        }

        return lineAlignment;
    }

    /// <summary>
    /// Assigns synchronization information to transcript lines and updates their UI representation on the main thread.
    /// </summary>
    /// <remarks>This method updates the synchronization metadata for each transcript line and ensures that the
    /// UI reflects these changes. The range is derived from the first and last lines in the provided segment, or empty if no
    /// lines are available. Exceptions may be thrown if the operation cannot be completed.</remarks>
    /// <param name="syncInfoByLine">A dictionary mapping transcript line view models to their corresponding synchronization information. This collection
    /// must not be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the range of page lines associated
    /// with the synchronization information.</returns>
    private async Task<PageLineRange> AssignSyncInfo(Dictionary<ITranscriptLineViewModel, TranscriptLineSyncInfo> syncInfoByLine)
    {
        // The sync info is set on the main thread because the line view models are bound to the
        // UI.
        await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            foreach (var info in syncInfoByLine)
            {
                info.Key.SyncInfo = info.Value;
            }
        });

        // record what segment range does this sync represent
        var lines = syncInfoByLine.Keys.OrderBy(k => k.LineIndex).ToList();
        var start = lines.FirstOrDefault()?.Item?.PageLine ?? PageLine.Empty;
        var end = lines.LastOrDefault()?.Item?.PageLine ?? PageLine.Empty;
        // An empty dictionary gives an empty range. The batch loop reads this as "no sync".
        return start.IsEmpty || end.IsEmpty ? PageLineRange.Empty : new PageLineRange(start, end);
    }

    /// <summary>
    /// Aligns a list of words to their corresponding positions in a CSV alignment file and returns a word alignment
    /// result.
    /// </summary>
    /// <remarks>This method performs a sequential alignment between the provided words and the CSV data. It
    /// uses a forward search window to match each word with its corresponding CSV entry, parsing timing information when
    /// available. The alignment index is updated as words are processed, allowing for efficient sequential
    /// alignment.</remarks>
    /// <param name="lineWords">A read-only list of words to be aligned. The words should appear in the same order as they appear in the CSV file
    /// for accurate alignment.</param>
    /// <param name="alignmentIndex">A reference to an integer that tracks the current position in the alignment CSV. The method starts at this index
    /// and updates it as words are processed.</param>
    /// <param name="alignmentCsv">An array of strings representing the comma-separated alignment data to match against the provided words.</param>
    /// <returns>A WordAlignment object containing the aligned words with their corresponding time ranges and the original
    /// list of words.</returns>
    private static WordAlignment GetWordAlignment(IReadOnlyList<string> lineWords, ref int alignmentIndex, string[] alignmentCsv)
    {
        var aligned = new List<AlignedWord>();

        // For each word of the line, search a few entries ahead of the current alignment index
        // for a matching word. A match moves the cursor to it, so a little noise in the alignment
        // CSV doesn't throw off the words that follow.
        var wordIndex = -1;
        // Each word is looked for in the current CSV row and the next three, stopping at the last
        // row.
        var searchForward = 3;
        while (alignmentIndex < alignmentCsv.Length)
        {
            wordIndex++;
            if (wordIndex >= lineWords.Count)
            {
                break;
            }

            var word = lineWords[wordIndex];
            var wordOut = string.Empty;
            var parts = Array.Empty<string>();
            var end = Math.Min(alignmentIndex + searchForward, alignmentCsv.Length - 1);
            var didFindWord = false;
            for (var i = alignmentIndex; i <= end; i++)
            {
                parts = alignmentCsv[i].Split(',');
                // Rows with fewer than three fields are skipped. A matching word still needs four
                // fields to get a time below.
                if (parts.Length < 3)
                {
                    continue;
                }
                
                wordOut = parts[0];
                // Matching is exact and case sensitive against the text written by PrepareText.
                if (word != wordOut)
                {
                    continue;
                }

                didFindWord = true;
                alignmentIndex = i; // resynch our cursor for the next word in the transcript.
                break;
            }

            // A word found without valid begin and end times is not counted as aligned. The cursor
            // still moves past it.
            if (didFindWord && parts.Length >= 4 &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) &&
                double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var e))
            {
                var range = new TimeRange(TimeSpan.FromSeconds(b), TimeSpan.FromSeconds(e));
                aligned.Add(new AlignedWord(wordOut, range, alignmentIndex));
            }

            // The cursor always moves one row per word, even when no match was found. A missed
            // word therefore does not hold back the words after it.
            alignmentIndex++;   // index for next word.
        }

        return new WordAlignment(aligned, lineWords);
    }

    /// <summary>
    /// Marks lines unsynchable
    /// </summary>
    /// <param name="beginIndex">The index of the first line to mark.</param>
    /// <param name="endIndex">The index of the last line to mark.</param>
    /// <param name="wordsByPageLine">The table of words to which we can add unsynchable lines.</param>
    /// <param name="allLines">All lines in the transcript.</param>
    private static void MarkUnsynchable(int beginIndex, int endIndex, Dictionary<PageLine, IReadOnlyList<string>> wordsByPageLine,
        IReadOnlyList<ITranscriptLineViewModel> allLines)
    {
        var unsynchable = allLines.Skip(beginIndex).Take((endIndex - beginIndex) + 1);
        foreach (var badLine in unsynchable)
        {
            // Add throws if a page line is already present. Callers jump the index past each
            // marked block so a line is never marked twice.
            wordsByPageLine.Add(badLine.Item.PageLine, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Retrieves a mapping of page lines to synchable word lists for the specified transcript lines.
    /// </summary>
    /// <remarks>Multi-line parentheticals, the swearing in and the stipulations are mapped to empty word lists.
    /// Frequent all-caps header words and repeated first lines are stripped.</remarks>
    /// <param name="allLines">The collection of transcript lines to process. Each line provides its associated page line and text.</param>
    /// <param name="settings">Settings that control the criteria for determining whether a transcript line is synchable, including logic for
    /// excluding lines such as inaudible or parenthetical content.</param>
    /// <returns>A dictionary that maps each page line to its corresponding ordered list of words. Unsynchable lines map to
    /// empty lists.</returns>
    private static Dictionary<PageLine, IReadOnlyList<string>> GetWordsByPageLine(
        IReadOnlyList<ITranscriptLineViewModel> allLines,
        ForcedAlignerSettings settings)
    {
        var wordsByPageLine = new Dictionary<PageLine, IReadOnlyList<string>>();
        
        var swearingInWasRemoved = false;
        var stipulationsWereRemoved = false;

        // to record all root uppercase words so we can find headers we should ignore, like
        // case conditions or WORKING COPY of DEPOSITION.
        var headerWords = new Dictionary<string, int>();
        
        for (var index = 0; index < allLines.Count; index++)
        {
            var line = allLines[index];

            // multi-line parentheticals, such as "(AT 10:56, THE WITNESS RECORD IS MIC OUT.)"
            // end with a paren before the end.
            if (TryFindMultiLineParenthetical(index, allLines, out var smartIndexMultilineParenethetical, settings))
            {
                MarkUnsynchable(index, smartIndexMultilineParenethetical, wordsByPageLine, allLines);
                // The loop jumps to the block's last line, so the next pass starts right after the
                // parenthetical.
                index = smartIndexMultilineParenethetical;
                continue;
            }

            // "swearing ins" are often very messy AI determinations and we
            // can skip them, often quite far until the line is really
            // synchable again.
            if (swearingInWasRemoved == false)
            {
                if (TryFindSwearingIn(index, allLines, out var smartIndexSwearingIn, settings))
                {
                    MarkUnsynchable(index, smartIndexSwearingIn, wordsByPageLine, allLines);
                    index = smartIndexSwearingIn;
                    swearingInWasRemoved = true;
                    continue;
                }
            }

            // stipulations are sometimes garbage, so skip the block until the
            // stipulation end is found, then come back to that index.
            if (stipulationsWereRemoved == false)
            {
                if (TryFindStipulations(index, allLines, out var smartIndexLineStipBottom, settings))
                {
                    MarkUnsynchable(index, smartIndexLineStipBottom, wordsByPageLine, allLines);
                    index = smartIndexLineStipBottom;
                    stipulationsWereRemoved = true;
                    continue;
                }
            }

            // figure out our line, and try to detect line headers, which occur
            // often in deposition block ends, such as ORIGINAL/TRANSCRIPT/PARTICIPATING copies.
            var synchableWordsNewAttempt = GetSynchableWords(line);
            // The first word of each line is counted when it is all caps, to find running headers
            // below.
            if (synchableWordsNewAttempt.Count > 0 && synchableWordsNewAttempt[0].IsUppercase())
            {
                var headerWord = synchableWordsNewAttempt[0];
                if (headerWords.TryGetValue(headerWord, out var count))
                {
                    headerWords[headerWord] = count + 1;
                }
                else
                {
                    headerWords.Add(headerWord, 1);
                }
            }

            wordsByPageLine.Add(line.Item.PageLine, synchableWordsNewAttempt);
        }

        // all-caps words that begin more lines than the threshold allows are treated as headers.
        var headerWordThreshold = allLines.Count * settings.IgnoreAllCapsPrefixOccuringOnLinePercent;
        var headerWordsToClear = headerWords.Where(kv => kv.Value > headerWordThreshold).Select(k => k.Key).ToList();

        // eliminate the header text from every line.
        var keysNew = wordsByPageLine.Keys.ToList();
        foreach (var kv in keysNew)
        {
            if (!wordsByPageLine.TryGetValue(kv, out var words))
            {
                continue;
            }
            
            if (words.Count <= 0)
            {
                continue;
            }

            var word = words[0];
            if (!headerWordsToClear.Contains(word))
            {
                continue;
            }

            // Only the leading header word is removed. The rest of the line stays synchable.
            words = words.Skip(1).ToList();
            wordsByPageLine[kv] = words;
        }
        
        // as a final QA, look for first lines of pages that repeat too often; these are
        // running headers rather than testimony.
        var uniquePagesWithFirstLine = keysNew.Select(k => k.Page).Order().Distinct().ToList();
        // The repeated-first-line check needs at least IgnoreFirstLineMinPageCount pages. With
        // fewer pages, repeats are not meaningful.
        if (uniquePagesWithFirstLine.Count >= settings.IgnoreFirstLineMinPageCount)
        {
            // the sums of each key's entire set of words.
            var sums = wordsByPageLine
                        .Where(kv => kv.Key.Line == 1)
                        .GroupBy(
                            g => g.Value.Join(" ", int.MaxValue), 
                            g => g.Key)
                        .ToDictionary(g => g.ToList(), g => g.Count());

            // if the same first line text occurs on too many pages, it's probably a header,
            // so clear those lines.
            var firstLineCount = keysNew.Count(pl => pl.Line == 1);
            // For example, 200 first lines with a setting of 0.5 give 100. Any first-line text
            // found on 100 or more pages is cleared.
            var firstLineThreshold = firstLineCount * settings.IgnoreFirstLineOccurringOnPagePercent;
            
            // go through that dictionary and find those key = something value = a lot keys;
            // they are the false first lines we should clear.
            foreach (var badKey in sums
                                  .Where(kv => kv.Value >= firstLineThreshold)
                                  .SelectMany(kv => kv.Key)
                                  .ToList())
            {
                // Cleared lines keep their entry with no words, so PrepareText and GetLineSync
                // treat them as unsynchable and do not throw.
                wordsByPageLine[badKey] = [];
            }
        }

        return wordsByPageLine;
    }

    /// <summary>
    /// Determines whether the specified transcript line is part of a multi-line parenthetical statement.
    /// </summary>
    /// <param name="index">The index of the transcript line to examine for a potential multi-line parenthetical.</param>
    /// <param name="allLines">A read-only list of all transcript lines for the current segment.</param>
    /// <param name="settings">Provides settings, such as indicatinge the maximum number of lines included in multi-line parentheicals.</param>
    /// <param name="lastIndexOfFound">When this method returns, contains the index of the last line in the detected multi-line parenthetical, if
    /// one was found; otherwise, -1.</param>
    /// <returns>true if a multi-line parenthetical is found starting at the specified index; otherwise, false.</returns>
    private static bool TryFindMultiLineParenthetical(int index,
                                                      IReadOnlyList<ITranscriptLineViewModel> allLines,
                                                      out int lastIndexOfFound,
                                                      ForcedAlignerSettings settings)
    {
        var line = allLines[index];
        lastIndexOfFound = -1;

        // look for lines that start with a caption open paren ...
        if (line.Item.Text?.StartsWith('(') != true)
        {
            return false;
        }

        // make sure we didn't land on a caption opener with no caption ender.
        var leftParens = line.Item.Text?.Count(t => t == '(') ?? 0;
        var rightParens = line.Item.Text?.Count(t => t == ')') ?? 0;
        // Only a line that opens more parentheses than it closes can begin a multi-line
        // parenthetical. A balanced single-line one is handled in TryGetAudibleText.
        if (leftParens <= rightParens)
        {
            return false;
        }

        // look ahead to find the caption end.
        var endIndex = Math.Min(index + settings.MaxParentheticalLineCount, allLines.Count - 1);
        for (var i = (index + 1); i <= endIndex; i++)
        {
            // strip trailing periods from captions.
            var nextLine = allLines[i].Item.Text?.Trim('.', ':', ';', ' ') ?? string.Empty;
            var nextLineLeftParenCount = nextLine.Count(t => t == '(');
            var nextLineRightParenCount = nextLine.Count(t => t == ')');
            leftParens += nextLineLeftParenCount;
            rightParens += nextLineRightParenCount;
            if (leftParens != rightParens)
            {
                continue;
            }

            // finished finding the matching caption end.
            // now make sure this is a "pure" caption line ...
            // no other crazy element.
            if (!nextLine.EndsWith(')'))
            {
                return false;
            }

            lastIndexOfFound = i;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines whether the specified transcript line is part of a swearing-in statement, and identifies the end of
    /// the swearing-in sequence if present.
    /// </summary>
    /// <param name="index">The index of the transcript line to examine for a swearing-in statement.</param>
    /// <param name="allLines">A read-only list of all transcript lines for the current segment.</param>
    /// <param name="settings">Provides settings controlling the number of lines to consider when identifying swearing-in statements.</param>
    /// <param name="lastIndexOfFound">When this method returns, contains the index of the last line in the detected swearing-in statement, if found; otherwise,
    /// -1.</param>
    /// <returns><see langword="true"/> if a swearing-in statement is found starting at the specified index; otherwise,
    /// <see langword="false"/>.</returns>
    private static bool TryFindSwearingIn(int index, IReadOnlyList<ITranscriptLineViewModel> allLines,
        out int lastIndexOfFound,
        ForcedAlignerSettings settings)
    {
        var statement = allLines[index].Item.Text?.Trim();
        lastIndexOfFound = -1;

        if (string.IsNullOrWhiteSpace(statement))
        {
            return false;
        }

        // try using accumulative statements, e.g.:
        //  And  whereupon , at THE ___ as follows:
        //  THE ____ : (Whereupon , The following proceedings were held at the instance and/or request  
        //  of the parties : )
        //  (Oath administered. )
        //  THE    : Please raise your right hand .
        //  ____ ____ ,   : 
        //  having been first duly sworn according to  
        //  law, deposeth and saith as follows:
        var regex = SwearingInRegex();
        // A single line that matches on its own is a one-line swearing-in.
        if (regex.Match(statement).Success)
        {
            lastIndexOfFound = index;
            return true;
        }
        
        // Non-blank lines are joined one at a time until the pattern matches, for at most
        // MaxSwearingInLineCount lines.
        var lookIndex = Math.Min(index + settings.MaxSwearingInLineCount, allLines.Count - 1);
        for (var i = index + 1; i <= lookIndex; i++)
        {
            var nextLine = allLines[i].Item.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(nextLine))
            {
                statement += " " + nextLine;
                if (regex.Match(statement).Success)
                {
                    lastIndexOfFound = i;
                    break;
                }
            }
        }

        if (lastIndexOfFound < 0)
        {
            return false;
        }

        var backwards = string.Empty;
        // If the joined text from some later line on already matches, the swearing-in starts after
        // index. This start is rejected so a later index can claim the exact block.
        for (var i = lastIndexOfFound; i > index; i--)
        {
            var line = allLines[i].Item.Text?.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            backwards = (line + " " + backwards).Trim();
            if (regex.Match(backwards).Success)
            {
                // this was only a partial match.
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Attempts to locate a stipulations section starting from the specified transcript line index, and identifies the range of lines
    /// comprising the stipulations block.
    /// </summary>
    /// <param name="index">The index of the transcript line to inspect for the start of a stipulations block.</param>
    /// <param name="allLines">The complete collection of transcript lines to search.</param>
    /// <param name="settings">Settings that specify the maximum number of lines to search for a stipulations block.</param>
    /// <param name="lastIndexOfFound">When this method returns, contains the index of the last line in the detected stipulations block, if found; otherwise,
    /// -1.</param>
    /// <returns><see langword="true"/> if a stipulations block begins at the specified index and the end is identified;
    /// otherwise, <see langword="false"/>.</returns>
    private static bool TryFindStipulations(int index, IReadOnlyList<ITranscriptLineViewModel> allLines,
                                            out int lastIndexOfFound,
                                            ForcedAlignerSettings settings)
    {
        var statement = allLines[index].Item.Text?.Trim();
        lastIndexOfFound = -1;

        if (string.IsNullOrWhiteSpace(statement))
        {
            return false;
        }

        // stipulation candidates usually start with a bunch of hypens,
        // equals signs, plusses, and/or asterisks.
        if (!PunctuationRegex().Match(statement).Success)
        {
            return false;
        }

        // read ahead up to the configured number of lines to see 
        // if this is the beginning of a stipulation.
        // stipulations are often wrong, so we'll mark them
        // as unsynchable and come into them after that
        // point.
        var lastLineIndex = Math.Min(index + settings.MaxStipulationsLineCount, allLines.Count - 1);
        var foundTheWordStipulations = false;
        for (var i = index + 1; i <= lastLineIndex; i++)
        {
            var lookText = allLines[i].Item.Text?.Trim();
            if (string.IsNullOrWhiteSpace(lookText))
            {
                continue;
            }
            
            if (foundTheWordStipulations == false)
            {
                foundTheWordStipulations = lookText.Contains("stipulations", StringComparison.OrdinalIgnoreCase) ||
                                           lookText.Contains("s t i p u l a t i o n s", StringComparison.OrdinalIgnoreCase);
                // The first non-blank line after the opener must mention stipulations, spaced out
                // or not. Otherwise this is not a stipulations block.
                if (foundTheWordStipulations == false)
                {
                    return false;
                }
            }

            // The block ends at the next line that repeats the opening separator line exactly.
            if (lookText == statement)
            {
                lastIndexOfFound = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Retrieves a mapping of page lines to synchable words for the lines of a batch.
    /// </summary>
    /// <remarks>Lines without synchable words are marked inaudible. This method is
    /// typically used to prepare transcript data for aligner runs.</remarks>
    /// <param name="alignLines">The collection of transcript lines to process.</param>
    /// <param name="allWordsByPageLine">A dictionary of words to synchronizable words which may be synched as part of the sync run.</param>
    /// <returns>A dictionary that maps each page line of the batch to its corresponding ordered list of synchable words.</returns>
    private static Dictionary<PageLine, IReadOnlyList<string>> GetBatchWordsByPageLine(
        IReadOnlyList<ITranscriptLineViewModel> alignLines,
        Dictionary<PageLine, IReadOnlyList<string>> allWordsByPageLine)
    {
        var wordsByPageLine = new Dictionary<PageLine, IReadOnlyList<string>>();
        foreach (var viewModel in alignLines)
        {
            if (!allWordsByPageLine.TryGetValue(viewModel.Item.PageLine, out var words))
            {
                // Lines missing from the full map are left out. PrepareText throws for them.
                continue;
            }
            
            if (words.Count == 0)
            {
                // Lines with no words are marked inaudible as a side effect. The gap search and
                // pruning then ignore them.
                viewModel.SyncInfo = TranscriptLineSyncInfo.Inaudible(false);
            }
            
            wordsByPageLine.Add(viewModel.Item.PageLine, words);
        }
        
        return wordsByPageLine;
    }

    /// <summary>
    /// Attempts to extract the audible portion of a transcript line represented by the specified view model.
    /// </summary>
    /// <param name="line">The transcript line view model from which to extract the audible text. Cannot be null.</param>
    /// <param name="audibleText">When this method returns, contains the audible portion of the transcript line if extraction succeeds; otherwise,
    /// an empty string.</param>
    /// <returns>true if audible text is successfully extracted from the transcript line; otherwise, false.</returns>
    private static bool TryGetAudibleText(ITranscriptLineViewModel line, out string audibleText)
    {
        var statement = line.Item.Text?.Trim();
        audibleText = string.Empty;
        if (string.IsNullOrWhiteSpace(statement))
        {
            return false;
        }

        // A line that begins with a closing parenthesis is dropped whole.
        if (statement[0] == ')')
        {
            // have not been able to fid a *PURE* caption-end-only line that isn't prefiwed. don't have a regex for that
            // because the expense of ALL calls to IsMatch() is just not worth the free recovery of some obscure lines.
            return false;
        }

        // strip any prefix.
        if (PrefixedRegex().Match(statement).Success)
        {
            // remove the first three characters, which would be "Q. " or "A. "
            var min = Math.Min(statement.Length, 3);
            statement = statement[min..].Trim();
        }
        
        // strip any single-line parenthetical.
        var leftParens = statement.Count(t => t == '(');
        var rightParens = statement.Count(t => t == ')');
        if (leftParens > 0 && leftParens == rightParens)
        {
            // find the first and last parentheses ...
            // strip between and including.
            var firstParen = statement.IndexOf('(');
            var lastParen = statement.LastIndexOf(')');
            var numOut = (lastParen - firstParen) + 1;
            if (firstParen < lastParen && numOut > 1)
            {
                // Everything from the first '(' to the last ')' is removed. On a line like "a (b)
                // c (d) e", that also removes " c ".
                statement = statement.Remove(firstParen, (lastParen - firstParen) + 1);
            }
        }
        
        // strip any single-line bracket.
        var leftBrackets = statement.Count(t => t == '[');
        var rightBrackets = statement.Count(t => t == ']');
        if (leftBrackets > 0 && leftBrackets == rightBrackets)
        {
            // find the first and last paretheses and strip them.
            var firstParen = statement.IndexOf('[');
            var lastParen = statement.LastIndexOf(']');
            if (firstParen < lastParen)
            {
                statement = statement.Remove(firstParen, (lastParen - firstParen) + 1);
            }
        }
        
        // remove any all-caps phrases.
        // these are usually crazy markers associated with any manner of
        // random metadata, but there are some captions which are just
        // all-caps with no parens.
        if (AllCapsNoPunctuationRegex().Match(statement).Success)
        {
            return false;
        }

        // remove any line with three or more spaces.
        // LibreOffice Writer generates an open paren as the first character
        // of a single caption line, and then a caption at the end, in a single
        // line, with the remaining white space between.
        if (TooManySpacesRegex().Match(statement).Success)
        {
            return false;
        }
        
        // strip the line if it's just somebody saying "THE WITNESS:"
        if (SpeakerOnlyRegex().Match(statement).Success)
        {
            return false;
        }

        // strip "X EXAMINATION"
        // Gentle alignment seems to really hate these sorts of lines.
        if(ExaminationRegex().Match(statement).Success)
        {
            return false;
        }

        // remove character/speaker prefix from statements.
        if(SpeakerPrefixRegex().Match(statement).Success)
        {
            var colon = statement.IndexOf(':');
            const int EndPadding = 1;
            if (colon >= 0)
            {
                // strip the character/speaker prefix. add one to remove the colon itself.
                statement = statement[(colon + EndPadding)..];
            }
        }
        
        // Remove lines that are only punctuation e.g. "-- * --",
        // which we can get via line cleanup or from the "bleepiness"
        // of the text in the original document.
        if (PunctuationRegex().Match(statement).Success)
        {
            return false;
        }
        
        audibleText = statement;
        return true;
    }

    /// <summary>
    /// Extracts the set of 'synchable' words from the specified transcript line.
    /// </summary>
    /// <remarks>The definition of 'synchable' words may depend on the implementation of TryGetAudibleText,
    /// which processes the input line to select words suitable for synchronization. Whitespace and punctuation other than
    /// apostrophes and underscores become word separators; all remaining characters other than letters, digits and hyphens
    /// are removed.</remarks>
    /// <param name="line">The transcript line from which to extract synchable words. Cannot be null.</param>
    /// <returns>A read-only list of synchable words found in the specified line. The list is empty if the line does not contain any synchable words.</returns>
    private static IReadOnlyList<string> GetSynchableWords(ITranscriptLineViewModel line)
    {
        if (!TryGetAudibleText(line, out var sb))
        {
            return [];
        }

        // strip all special characters from the line...
        // need to convert every non-alpha character into a space first.
        // this preserves pairs of punctuation, so -- becomes '  '.
        for (var i = 0; i < sb.Length; i++)
        {
            var c = sb[i];
            // Apostrophes, both straight and curly, and underscores are kept inside words, so
            // "don't" stays one word. Other punctuation splits words. For example, "yes--sir"
            // becomes "yes" and "sir".
            if (char.IsWhiteSpace(c) ||
                char.IsPunctuation(c) && c != '\'' && c != '\u2019' && c != '_')
            {
                sb = sb.Remove(i, 1).Insert(i, " ");
            }
        }

        // Whatever is not a letter, digit, space or hyphen is then removed, so symbols such as '$'
        // disappear without splitting words.
        sb = new string(Array.FindAll(sb.ToCharArray(),
                          c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '-'));

        // should not be performance problem, we're only doing this once per line per clip.
        return sb.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Expand the sync segment page line range to the new sync range found in the
    /// batch sync.
    /// </summary>
    /// <param name="segment">
    /// The sync segment to expand.
    /// </param>
    /// <param name="pageLine">
    /// The transcript page line which might be outside the current segment range.
    /// </param>
    /// <param name="allLines">
    /// All lines in the transcript.
    /// </param>
    /// <param name="allSegments">
    /// All segments in the align job.
    /// </param>
    private static void AddToSegmentRange(ITranscriptSegmentViewModel segment, PageLine pageLine, 
                                          IReadOnlyList<ITranscriptLineViewModel> allLines,
                                          IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
    {
        var allLinesReadOnly = allLines;

        // remove page lines within the new segment from all other applicable segments.
        var allSegmentsInOriginalOrder = allSegments.ToList();
        // The barcode id is used as a one-based position in allSegments. Take(id - 1) gives the
        // segments before this one and Skip(id) the ones after, so the list must be ordered so
        // that id n sits at index n - 1.
        var segmentIndex = segment.Item.Limit.SegmentBarcodeId;
        foreach (var precedingSegment in allSegmentsInOriginalOrder.Take(segmentIndex - 1).Reverse())
        {
            if (!precedingSegment.PageLineRange.Contains(pageLine))
            {
                continue;
            }
            
            // A preceding segment that began at this line loses its whole range, since this later
            // segment now owns that line.
            if (precedingSegment.PageLineRange.Begin == pageLine)
            {
                // the entire range was being used by a different segment
                // that doesn't really apply anymore.
                precedingSegment.PageLineRange = PageLineRange.Empty;
            }
            else
            {
                // the page line was only at the end of the preceding
                // segment, so adding it a segment that came after
                // would overlap.
                var beforeIndex = allLines.FindLineIndex(pageLine) - 1;
                if (beforeIndex >= 0 && beforeIndex < allLinesReadOnly.Count)
                {
                    precedingSegment.PageLineRange = new PageLineRange(
                        precedingSegment.PageLineRange.Begin,
                        allLinesReadOnly[beforeIndex].Item.PageLine);
                }
            }
        }
        
        foreach (var subsequentSegment in allSegmentsInOriginalOrder.Skip(segmentIndex))
        {
            if (!subsequentSegment.PageLineRange.Contains(pageLine))
            {
                continue;
            }
            
            // A following segment that ended at this line loses its whole range.
            if (subsequentSegment.PageLineRange.End == pageLine)
            {
                // the entire range was being used by a different segment
                // that doesn't really apply anymore.
                subsequentSegment.PageLineRange = PageLineRange.Empty;
            }
            else
            {
                // the page line was only at the beginning of the subsequent
                // segment, so adding it a segment that came prior
                // would overlap.
                var afterIndex = allLines.FindLineIndex(pageLine) + 1;
                if (afterIndex >= 0 && afterIndex < allLinesReadOnly.Count)
                {
                    subsequentSegment.PageLineRange = new PageLineRange(
                        allLinesReadOnly[afterIndex].Item.PageLine,
                        subsequentSegment.PageLineRange.End);
                }
            }
        }
        
        // find the range of lines to make the new range ...
        // only start after the last line of the previous non-empty synced segment,
        // and only end before the first line of the next synced segment.
        var beginIndex = -1;
        var endIndex = allLines.Count;

        if (segmentIndex > 1)
        {
            var previousSegment = allSegmentsInOriginalOrder.Take(segmentIndex - 1).Reverse()
                                                          .FirstOrDefault(s => s.PageLineRange.IsEmpty == false);
            if (previousSegment != null)
            {
                beginIndex = allLines.FindLineIndex(previousSegment.PageLineRange.End);
            }
        }

        if (segmentIndex < allSegments.Count)
        {
            var nextSegment = allSegmentsInOriginalOrder.Skip(segmentIndex)
                                                        .FirstOrDefault(s => s.PageLineRange.IsEmpty == false);
            if (nextSegment != null)
            {
                endIndex = allLines.FindLineIndex(nextSegment.PageLineRange.Begin);
            }
        }
        
        // make exclusive.
        beginIndex++;
        endIndex = Math.Max(endIndex - 1, beginIndex);

        // make this segment's line range as much as it possibly can -- from the first next synchable line
        // in the list of all lines -- as the current segment range.
        segment.PageLineRange = new PageLineRange(allLines[beginIndex].Item.PageLine, allLines[endIndex].Item.PageLine);

        // update backing segment for all lines in segment.
        var count = endIndex - beginIndex + 1;
        foreach (var l in allLines.Skip(beginIndex).Take(count))
        {
            // Every line in the span keeps its time range but is moved to this segment's id,
            // including lines not yet synched.
            l.SyncInfo = l.SyncInfo.WithVideoTimeRange(l.SyncInfo.VideoTimeRange, segmentIndex);
            l.Segment = segment?.Item;
        }
    }

    /// <summary>
    /// Determines the sync range of segments and page lines required to synchronize a subset 
    /// of transcript lines with the available video segments.
    /// </summary>
    /// <remarks>This method analyzes the provided transcript lines and video segments to determine the range
    /// of synchronization required. It identifies the boundaries of synchronization and calculates the total time of the
    /// segment range.</remarks>
    /// <param name="linesToSync">A read-only list of transcript lines that are partially synchronized and need to be aligned with video segments.</param>
    /// <param name="allLines">A read-only list of all transcript lines, including both synchronized and unsynchronized lines.</param>
    /// <param name="segments">A read-only list of video segments representing the available synchronization data.</param>
    /// <param name="segmentRange">When this method returns, contains the list of segments from the first to the last
    /// segment to be synchronized.</param>
    /// <param name="firstSegmentRangeBegin">When this method returns, contains the time span representing the beginning of the first segment to be sync'd.</param>
    /// <param name="lastSegmentRangeEnd">When this method returns, contains the time span representing the end of the last segment to be sync'd.</param>
    /// <param name="pageLineRange">When this method returns, contains a <see cref="PageLineRange"/> representing the range of page
    /// lines targeted by the synchronization operation.</param>
    /// <param name="totalSegmentTime">When this method returns, contains the total time span of the segment range.</param>
    /// <returns><see langword="true"/> if a valid synchronization range is determined; otherwise, <see langword="false"/>.</returns>
    private static bool TryGetSegmentRange(
        IReadOnlyList<ITranscriptLineViewModel> linesToSync,
        IReadOnlyList<ITranscriptLineViewModel> allLines,
        IReadOnlyList<ITranscriptSegmentViewModel> segments,
        out IReadOnlyList<ITranscriptSegmentViewModel> segmentRange,
        out TimeSpan firstSegmentRangeBegin,
        out TimeSpan lastSegmentRangeEnd,
        out PageLineRange pageLineRange,
        out TimeSpan totalSegmentTime)
    {
        var newSegmentRange = new List<ITranscriptSegmentViewModel>();
        // The read-only view is created before items are added. Whether later additions show
        // through it depends on AsReadOnlyArray.
        segmentRange = newSegmentRange.AsReadOnlyArray();
        
        pageLineRange = PageLineRange.Empty;
        firstSegmentRangeBegin = TimeSpan.Zero;
        lastSegmentRangeEnd = TimeSpan.Zero;
        totalSegmentTime = TimeSpan.Zero;
        
        if (linesToSync.Count == 0 || segments.Count == 0)
        {
            return false;
        }
        
        // easy answer.
        if (linesToSync.Count == allLines.Count)
        {
            var firstPageLine = allLines[0].Item.PageLine;
            var lastPageLine = allLines[^1].Item.PageLine;
            pageLineRange = new PageLineRange(firstPageLine, lastPageLine);

            firstSegmentRangeBegin = TimeSpan.Zero; // beginning of first segment.
            lastSegmentRangeEnd = segments[^1].Duration; // end of last segment.
            
            newSegmentRange.AddRange(segments);

            totalSegmentTime = segments.Select(s => s.Duration).DefaultIfEmpty().Sum();
            return true;
        }
        
        pageLineRange = new PageLineRange(linesToSync[0].Item.PageLine, linesToSync[^1].Item.PageLine);
        
        // Find the preceding sync, if it exists, as a range from and to
        // where to where to start the sync range in seconds.
        ITranscriptSegmentViewModel firstSegment;
        if (TryFindSyncRangeBegin(linesToSync, allLines, segments, out var syncBegin, out var preview))
        {
            // The first segment is aligned from the end of the last synched line before the range
            // to the end of that segment.
            preview.SyncInfo = new TranscriptSegmentSyncInfo(new TimeRange(syncBegin, preview.Item!.Duration));
            firstSegment = preview;
            firstSegmentRangeBegin = syncBegin;
        }
        else
        {
            // whole file.
            firstSegment = segments[0];
            firstSegment.SyncInfo = new TranscriptSegmentSyncInfo(firstSegment.Item!.TimeRange);
            firstSegmentRangeBegin = TimeSpan.Zero;
        }
        
        ITranscriptSegmentViewModel lastSegment;
        if (TryFindSyncRangeEnd(linesToSync, allLines, segments, out var syncEnd, out preview))
        {
            // The last segment is aligned from its start to the start of the next synched line
            // after the range.
            preview.SyncInfo = new TranscriptSegmentSyncInfo(new TimeRange(TimeSpan.Zero, syncEnd));
            lastSegment = preview;
            lastSegmentRangeEnd = syncEnd;
        }
        else
        {
            // whole file.
            lastSegment = segments[^1];
            lastSegment.SyncInfo = new TranscriptSegmentSyncInfo(lastSegment.Item!.TimeRange);
            lastSegmentRangeEnd = lastSegment.Duration;
        }

        newSegmentRange.Add(firstSegment);

        // In a single segment the total is end minus begin. For example, 50-200 s gives 150 s.
        // Across segments it starts with the rest of the first segment.
        totalSegmentTime = (!ReferenceEquals(firstSegment.Item, lastSegment.Item) ? firstSegment.Duration : lastSegmentRangeEnd) -
                           firstSegmentRangeBegin;

        // record all in-between segments by default.
        var firstSegmentIndex = segments.IndexOf(firstSegment);
        var lastSegmentIndex = segments.IndexOf(lastSegment);
        var countBetween = lastSegmentIndex - firstSegmentIndex - 1;
        if (countBetween > 0)
        {
            foreach (var s in segments.Skip(firstSegmentIndex + 1).Take(countBetween))
            {
                s.SyncInfo = new TranscriptSegmentSyncInfo(s.Item!.TimeRange);
                newSegmentRange.Add(s);
                totalSegmentTime += s.Duration;
            }
        }

        // assign new sync to the last segment.
        if (!ReferenceEquals(lastSegment.Item, firstSegment.Item))
        {
            newSegmentRange.Add(lastSegment);
            totalSegmentTime += lastSegmentRangeEnd;
        }

        return true;
    }

    /// <summary>
    /// Finds the start of the sync range the proceeds a set of lines.
    /// </summary>
    /// <param name="linesToSync">
    /// The lines for which we're trying to find a preceding good sync.
    /// </param>
    /// <param name="allLines">
    /// All lines in the document, for which we need to find the good lines which may (or may not)
    /// lie directly in line with the lines to sync.
    /// </param>
    /// <param name="allSegments">
    /// All segments in all known syncs.
    /// </param>
    /// <param name="syncBegin">
    /// The calculated start time of the sync.
    /// </param>
    /// <param name="segment">
    /// The segment.
    /// </param>
    /// <returns>
    /// Whether the sync range was found.
    /// </returns>
    private static bool TryFindSyncRangeBegin(IReadOnlyList<ITranscriptLineViewModel> linesToSync,
                                   IReadOnlyList<ITranscriptLineViewModel> allLines,
                                   IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
                                   out TimeSpan syncBegin,
                                   out ITranscriptSegmentViewModel segment)
    {
        var firstLineIndex = linesToSync[0].LineIndex;
        // The search goes backwards from the line just before the range. Lines whose segment is
        // not in allSegments are passed over.
        var previousLines = allLines.Take(firstLineIndex).Reverse();
        foreach (var line in previousLines)
        {
            // skip over any inaudible or questioned lines.
            if (!line.IsSynched)
            {
                continue;
            }
                
            var checkSegment = allSegments.FirstOrDefault(a => a.Item?.Limit.SegmentBarcodeId == line.SyncInfo.SegmentBarcodeId);
            if (checkSegment != null)
            {
                syncBegin = line.SyncInfo.VideoTimeRange.End;
                segment = checkSegment;
                return true;
            }
        }
        
        // These sentinel times are set only on failure. Callers read them only when true is
        // returned.
        syncBegin = TimeSpan.MinValue;
        segment = null!;
        return false;
    }

    /// <summary>
    /// Find the end of a sync, which comes after a set of lines for which sync can't be resolved.
    ///
    /// The method iterates over transcript lines from the last line of the specified range to
    /// find the first synchronized line that also corresponds to a media segment,
    /// returning its begin time.
    /// </summary>
    /// <param name="linesToSync">
    /// The read-only list of transcript lines for which synchronization is needed. These lines are typically the ones to be analyzed for syncing.
    /// </param>
    /// <param name="allLines">
    /// A read-only list of all transcript lines for the current lines being sync'd.
    /// including lines that have already been synchronized and those that haven't.
    /// </param>
    /// <param name="allSegments">
    /// All segments in the current lines being sync'd.
    /// </param>
    /// <param name="syncEnd">
    /// Outputs the begin time of the synchronized transcript line found.
    /// </param>
    /// <param name="segment">
    /// The segment of the synchronized line found.
    /// </param>
    /// <returns>
    /// True if a synchronized sync end could be identified; otherwise, false.
    /// </returns>
    private static bool TryFindSyncRangeEnd(IReadOnlyList<ITranscriptLineViewModel> linesToSync,
                                            IReadOnlyList<ITranscriptLineViewModel> allLines,
                                            IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
                                            out TimeSpan syncEnd,
                                            out ITranscriptSegmentViewModel segment)
    {
        var lastLineIndex = linesToSync[linesToSync.Count - 1].LineIndex;
        // The search starts at the range's last line itself, not after it. A synched last line
        // sets the end at its own start.
        var subsequentLines = allLines.Skip(lastLineIndex);
        foreach (var line in subsequentLines)
        {
            // skip over any inaudible or questioned lines.
            if (!line.IsSynched)
            {
                continue;
            }

            var checkSegment = allSegments.FirstOrDefault(a => a.Item?.Limit.SegmentBarcodeId == line.SyncInfo.SegmentBarcodeId);
            if (checkSegment != null)
            {
                syncEnd = line.SyncInfo.VideoTimeRange.Begin;
                segment = checkSegment;
                return true;
            }
        }
        
        syncEnd = TimeSpan.MaxValue;
        segment = null!;
        return false;
    }

    /// <summary>
    /// Appends the specified message to the log and outputs it to the debug output with a timestamp.
    /// </summary>
    /// <param name="message">The message to log. Cannot be null.</param>
    /// <param name="log">The StringBuilder instance that will accumulate the log messages. Cannot be null.</param>
    private static void Log(string message, StringBuilder log)
    {
        OblaRo.Log.DebugOut($"[aligner] {message}");
        var now = DateTime.Now.ToString("HH:mm:ss.fff");
        // Each entry is stamped with local time of day to the millisecond.
        log.AppendLine($"[{now}] {message}");
    }

    /// <summary>
    /// Writes the contents of the specified log buffer to a file at the given path and clears the buffer afterward.
    /// </summary>
    /// <param name="log">The buffer containing the log content to be written. The contents are cleared after writing.</param>
    /// <param name="logPath">The file path where the log should be written. If a file exists, the content is appended; otherwise, a new file
    /// is created.</param>
    private static void WriteLog(StringBuilder log, string logPath)
    {
        // The file is appended and the buffer cleared, so repeated flushes never write a message
        // twice.
        File.AppendAllText(logPath, log.ToString());
        log.Clear();
    }

    /// <summary>
    /// Gets an object supporting the transcript toolkit functions.
    /// </summary>
    private ITranscriptToolkit TranscriptToolkit => MediaContext.TranscriptToolkit;

    /// <summary>
    /// Gets an object that can be used to interact with the application media.
    /// </summary>
    private IMediaContext MediaContext { get; }

    /// <summary>
    /// Gets the owner of the currently running operation.
    /// </summary>
    private CaseScopedOperation AlignerOp { get; }

    /// <inheritdoc />
    IReadOnlyList<AlignmentJob> IForcedAligner.Jobs => Jobs;

    private class InfillRange
    {
        public InfillRange(IReadOnlyList<ITranscriptLineViewModel> lines, TimeRange segmentRange, ITranscriptSegmentViewModel segment)
        {
            Lines = lines;
            SegmentTimeRange = segmentRange;
            Segment = segment;
        }
        
        public IReadOnlyList<ITranscriptLineViewModel> Lines { get; }
        public TimeRange SegmentTimeRange { get; }
        public ITranscriptSegmentViewModel Segment { get; }
    }

    // This matches a "Q" or "A" followed by a period or colon at the start of a line.
    [GeneratedRegex(@"^[QA][\.:]\s*.*")]
    private static partial Regex PrefixedRegex();
    
    // Letters, spaces and a few punctuation marks before a colon, then a non-digit. Speaker labels
    // match, but a colon in a time of day does not.
    [GeneratedRegex(@"^[A-Za-z\-\., \[\]]+\:[\D].*$")]
    private static partial Regex SpeakerPrefixRegex();
    
    [GeneratedRegex(@"^[A-Za-z\-\., \[\]]+\:\s*$")]
    private static partial Regex SpeakerOnlyRegex();

    // At least one of the listed symbols, with only those symbols and spaces around it. Any letter
    // or digit fails the match.
    [GeneratedRegex(@"^[/\\\-\*\.\:\^\|\$%_=+# ]*[/\\\-\*\.\:\^\|\$%_=+#]+[/\\\-\*\.\:\^\|\$%_=+# ]*$")]
    private static partial Regex PunctuationRegex();

    [GeneratedRegex(@"^[A-Z ]+$")]
    private static partial Regex AllCapsNoPunctuationRegex();

    // Three or more spaces in a row with text on both sides.
    [GeneratedRegex(@"^[\S ]+(   )( )*[\S ]+$")]
    private static partial Regex TooManySpacesRegex();

    // The text must mention being sworn or affirmed, then testifying or deposing, and must end
    // with a colon or "to wit". This is matched against several joined lines at once.
    [GeneratedRegex(@"^((A((?i)nd) )?((?i)whereupon, |thereupon, )(.*:)?)?[\p{Lu}\-\.,\(\) ]{6,}.*(sworn|affirmed)" +
                    @".*(testified|testifies|affirmed|affirms|deposes|deposed|deposeth)" +
                    @"( and said| and says| and saith)?(( in reply.*)|( on behalf.*)| under oath)?(, was examined.*)?"+
                    @"( as follows)?(, beginning at [0-9:]+ ((i?)[apm\.]+))?(:|, to[\- ]wit[\.:])$")]
    private static partial Regex SwearingInRegex();

    [GeneratedRegex(@"^.*(EXAMINATION|E X A M I N A T I O N).*$")]
    private static partial Regex ExaminationRegex();

    // These are aligner progress lines that give current and total counts. The progress handler
    // reads both groups.
    [GeneratedRegex(@"^INFO\:root\:(?<current>\d+)/*(?<total>\d+)$")]
    private static partial Regex GentleStdOutProgressRegex();

    // Matching aligner log lines still go into the output buffer but are kept out of the debug
    // output.
    [GeneratedRegex(@"^(WARNING |LOG )\(\[5\.5\-win\]\:kaldi\:\:.+$")]
    private static partial Regex GentleStdOutIgnoreRegex();
}
