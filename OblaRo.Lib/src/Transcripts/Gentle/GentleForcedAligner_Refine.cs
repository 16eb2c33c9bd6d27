/*
 * Refines an aligned Transcription when its source is fully synced, using two optional steps.
 * Pruning unsyncs low-scoring lines at segment edges that have no synced source line beyond them.
 * Infill gives interpolated times to runs of lines that lack a good sync but sit between two
 * synced lines. Infill works in three steps: a scan groups lines into gaps per segment,
 * TryGetInfillRange turns each gap into a TranscriptSyncInfillRange with a known video start and
 * duration, and the static InterpolateInfill overloads split that duration across the gap's lines
 * by syllable weight. TryGetInfillRange may shorten neighbouring synced lines to make room. Each
 * step copies the line list, writes its edits into that copy, and returns a new Transcription
 * built from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts.Gentle
{
    public partial class GentleForcedAligner
    {
        /// <summary>
        /// Pruning runs before infill. Lines that pruning unsyncs at a segment edge have a synced
        /// neighbour on one side only, so the intrasegment-only infill below leaves them unsynced.
        /// </summary>
        public async Task<Transcription> Refine(Transcription transcription, TranscriptionSource source, ILineSink log, IExecutionStatus status)
        {
            if (!source.IsFullSync)
            {
                log?.AppendLine("[refiner] source is not full sync; skipping refinement.");
                // Without full sync, the lines are wrapped unchanged in a new Transcription.
                return new Transcription(transcription.Lines);
            }

            Transcription refined = transcription;

            await RefineSomething(refined, source, log, status);

            if (Settings.IsPruningEnabled)
                refined = PruneSegmentRanges(refined, source, log, status);

            // The same line list is passed as both the infill lines and all lines. This makes the
            // counts equal in TryGetInfillRange, where a shorter infill list would cause ranges
            // missing a neighbouring sync to be skipped.
            if (Settings.IsIntrasegmentInfillEnabled)
                refined = InterpolateInfill(refined.Lines, refined.Lines, source.AllSegments, includeIntrasegment: true, includeIntersegment: false, log);

            return refined;
        }

        private async Task RefineSomething(Transcription transcription, TranscriptionSource source, ILineSink log, IExecutionStatus status)
        {
            // placeholder
            await Task.Delay(10);
        }

        private RangeI FindSegmentIndexRange(
            int segmentBarcodeId,
            IReadOnlyList<TranscribedLine> lines)
        {
            var syncBeginIndex = -1;
            for (var l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                if (line.SegmentBarcodeId == segmentBarcodeId && line.IsSynced)
                {
                    syncBeginIndex = l;
                    break;
                }
            }

            var syncEndIndex = -1;
            for (var l = lines.Count - 1; l >= 0; l--)
            {
                var line = lines[l];
                if (line.SegmentBarcodeId == segmentBarcodeId && line.IsSynced)
                {
                    syncEndIndex = l;
                    break;
                }
            }

            if (syncBeginIndex < 0 || syncEndIndex < 0)
                return RangeI.Empty;

            return syncBeginIndex.To(syncEndIndex);
        }

        /// <summary>
        /// For each sync segment, this looks from each unanchored edge of its synced span inward
        /// for a run of audible lines scoring at or above PruneBelowScore that together hold
        /// requiredWordSyncCount words. Lines between the edge and the last low-scoring line met
        /// before that run are replaced by unsynced lines pinned at the run's boundary time.
        /// Searches read the original transcription while edits go to the copy in lines.
        /// Replacements keep positions, so indices found in the original match the copy.
        /// </summary>
        private Transcription PruneSegmentRanges(Transcription transcription, TranscriptionSource source, ILineSink log, IExecutionStatus status)
        {
            var lines = transcription.Lines.ToList();

            if (log != null)
                log.AppendLine("[refiner] pruning segment boundaries");

            foreach (var segment in source.SyncSegments)
            {
                // Find first sync and reset to early sync point (but not back further than first anchor);
                // find last sync and reset to late sync point.

                var videoId = segment.Item.Limit.SegmentBarcodeId;

                // These are searched in the unmodified input, so each segment sees the sync state
                // from before any pruning in this loop.
                var syncFirstLine = transcription.Lines.FirstOrDefault(l => l.SegmentBarcodeId == videoId && l.IsSynced);
                var syncLastLine = transcription.Lines.LastOrDefault(l => l.SegmentBarcodeId == videoId && l.IsSynced);


                if (syncFirstLine == null || syncLastLine == null)
                {
                    if (log != null)
                        log.AppendLine($"[refiner] segment #{videoId} has no sync in range and cannot be pruned");

                    continue;
                }

                // if there are anchors on either side, nothing to do

                var anchorBefore = source.AllLines.Take(syncFirstLine.TranscriptLine.LineIndex).Any(l => l.SyncInfo.SegmentBarcodeId == videoId && l.IsSynced);
                var anchorAfter = source.AllLines.Skip(syncLastLine.TranscriptLine.LineIndex + 1).Any(l => l.SyncInfo.SegmentBarcodeId == videoId && l.IsSynced);

                // An edge is pruned only if the source has no synced line of this segment beyond
                // it. Synced source lines beyond an edge anchor it in place.
                var pruneBegin = !anchorBefore;
                var pruneEnd = !anchorAfter;

                if (!pruneBegin && !pruneEnd)
                {
                    if (log != null)
                        log.AppendLine($"[refiner] segment #{videoId} has out-of-range sync and cannot be pruned");

                    continue;
                }

                var syncFirstLineIndex = transcription.Lines.IndexOf(syncFirstLine);
                var syncLastLineIndex = transcription.Lines.IndexOf(syncLastLine);
                var lineCount = syncLastLineIndex - syncFirstLineIndex + 1;

                var oldLineRange = syncFirstLine.PageLine.To(syncLastLine.PageLine);
                var newLineRange = oldLineRange;

                // A short span never needs more words than it holds. Example: a synced span of 4
                // words with a setting of 10 needs only 4.
                var requiredWordSyncCount = Math.Min(
                    transcription.Lines.Skip(syncFirstLineIndex).Take(lineCount).Select(l => l.Words.Count).DefaultIfEmpty().Sum(),
                    Settings.PruneBelowSynchedWordCount);

                var pruneBelowScore = Settings.PruneBelowScore;

                // Example with a need of 5 and lines A(2 words, good), B(1, low), C(3, good), D(3,
                // good): B resets the count and sets newFirstIndex to B, and C plus D reach 6. A
                // is then unsynced at D's begin times, and the range now starts at B's page line.
                if (pruneBegin)
                {
                    var wordsSyncedInRow = 0;
                    var newFirstIndex = -1;

                    for (var i = syncFirstLineIndex; i <= syncLastLineIndex; i++)
                    {
                        var line = lines[i];

                        if (line.SegmentBarcodeId != videoId)
                            continue;

                        if (line.IsInaudible)
                            continue;

                        // A low score restarts the run and moves the prospective new edge to this
                        // line.
                        if (line.Score < pruneBelowScore)
                        {
                            wordsSyncedInRow = 0;
                            newFirstIndex = i;
                            continue;
                        }

                        wordsSyncedInRow += line.Words.Count;

                        if (wordsSyncedInRow >= requiredWordSyncCount)
                        {
                            if (newFirstIndex > 0)
                            {
                                // reset to previous line time boundaries so the current point in data will be overwritten
                                if (log != null)
                                    log.AppendLine($"[refiner] desyncing lines [{lines[0].PageLine}-{lines[newFirstIndex].PageLine}]");

                                // Each line from the first synced line up to, but not including,
                                // newFirstIndex is rebuilt as unsynced at the begin times of the
                                // line that completed the run, keeping its words.
                                for (var j = syncFirstLineIndex; j < newFirstIndex; j++)
                                {
                                    lines[j] = TranscribedLine.CreateUnsynced(
                                        lines[j].TranscriptLine,
                                        videoId,
                                        line.TranscriptRange.Begin,
                                        line.VideoRange.Begin,
                                        lines[j].Words);
                                }
                            }

                            // No low-scoring line was met before a full run, so the leading edge
                            // stays as it is.
                            if (newFirstIndex < 0)
                                break;

                            newLineRange = lines[newFirstIndex].PageLine.To(oldLineRange.End);
                            break;
                        }
                    }
                }

                // Mirrors the begin search, walking from the last synced line backward. Lines
                // after newLastIndex are unsynced at the end times of the line that completed the
                // run.
                if (pruneEnd)
                {
                    var wordsSyncedInRow = 0;
                    var newLastIndex = -1;

                    for (var i = syncLastLineIndex; i >= syncFirstLineIndex; i--)
                    {
                        var line = lines[i];

                        if (line.SegmentBarcodeId != videoId)
                            continue;

                        if (line.IsInaudible)
                            continue;

                        if (line.Score < pruneBelowScore)
                        {
                            wordsSyncedInRow = 0;
                            newLastIndex = i;
                            continue;
                        }

                        wordsSyncedInRow += line.Words.Count;

                        if (wordsSyncedInRow >= requiredWordSyncCount)
                        {
                            if (newLastIndex > 0)
                            {
                                // reset to previous line time boundaries so the current point in data will be overwritten
                                for (var j = syncLastLineIndex; j > newLastIndex; j--)
                                {
                                    lines[j] = TranscribedLine.CreateUnsynced(
                                        lines[j].TranscriptLine,
                                        videoId,
                                        line.TranscriptRange.End,
                                        line.VideoRange.End,
                                        lines[j].Words);
                                }
                            }

                            if (newLastIndex < 0)
                                break;

                            newLineRange = newLineRange.Begin.To(lines[newLastIndex].PageLine);
                            break;
                        }
                    }
                }

                // The old and new page-line ranges are used only for logging. The actual edits
                // have already been written into lines.
                if (oldLineRange == newLineRange)
                {
                    if (log != null)
                        log.AppendLine($"[refiner] segment #{videoId} does not need pruned ({oldLineRange})");
                }
                else
                {
                    if (log != null)
                        log.AppendLine($"[refiner] segment #{videoId} pruned from {oldLineRange} to {newLineRange}");
                }
            }

            return new Transcription(lines);
        }

        /// <summary>
        /// Scans the lines once to collect gaps, then fills all of them. A gap opens at the first
        /// audible line that is not synced at Medium score or better, but only after such a line
        /// has been seen in the same segment. It closes when the next qualifying line of that
        /// segment arrives. A change of segment discards an open gap, and inaudible lines neither
        /// open nor close gaps.
        /// </summary>
        private Transcription InterpolateInfill(
            IReadOnlyList<TranscribedLine> infillLines,
            IReadOnlyList<TranscribedLine> allLines,
            IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
            bool includeIntrasegment,
            bool includeIntersegment,
            ILineSink log)
        {
            var outputLines = infillLines.ToList();

            // With no lines, or with both kinds of infill disabled, a copy is returned unchanged.
            if (outputLines.Count == 0 || !includeIntersegment && !includeIntrasegment)
                return new Transcription(outputLines);

            // We assume infillLines is a unique copy of allLines, otherwise we wouldn't
            // be nudging time boundaries with zero-time infills.

            // Find all infill gaps (bounded by a previous sync, followed by a set of unsyncs,
            // followed by a new sync).

            var infills = new List<TranscriptSyncInfillRange>();
            // Scan state: the segment being scanned, the index where the open gap began (-1 means
            // none), and whether a qualifying sync has been seen in this segment.
            var lastSegmentId = outputLines[0].SegmentBarcodeId;
            var firstUnsynchedLineIndexInGap = -1;
            var hasFoundSynchedLineInSegment = false;

            // Local function invoked when there is a previous & post-gap sync

            void CommitGap(int endIndexInclusive)
            {
                // When called from the loop, the next line is the closing sync of the same
                // segment, so this is false and the gap counts as intrasegment. Only the
                // end-of-transcript call, with the last index, makes it true.
                var isFirstInGroup =
                    endIndexInclusive == outputLines.Count - 1 ||
                    endIndexInclusive < outputLines.Count - 1 && outputLines[endIndexInclusive + 1].SegmentBarcodeId != lastSegmentId;

                var isIntersegment = !hasFoundSynchedLineInSegment || isFirstInGroup;
                if (
                    includeIntersegment && isIntersegment ||
                    includeIntrasegment && !isIntersegment)
                {
                    var gapIndexRangeWithoutEdgeSyncs = firstUnsynchedLineIndexInGap.To(endIndexInclusive);
                    // Neighbours here need only be synced, with no score check. This lets a
                    // low-scoring sync serve as an edge even though it cannot close a gap.
                    var preSyncLine = outputLines.Take(gapIndexRangeWithoutEdgeSyncs.Begin).LastOrDefault(l => l.IsSynced && l.SegmentBarcodeId == lastSegmentId);
                    var postSyncLine = outputLines.Skip(gapIndexRangeWithoutEdgeSyncs.End + 1).FirstOrDefault(l => l.IsSynced && l.SegmentBarcodeId == lastSegmentId);

                    Guard.IsTrue(preSyncLine != null && postSyncLine != null, "hasPreAndPostSync");

                    if (TryGetInfillRange(gapIndexRangeWithoutEdgeSyncs, outputLines, allLines, allSegments, log, out var infillRange))
                        infills.Add(infillRange);
                }

                // Clears the open gap so the next unsynced line starts a new one.
                firstUnsynchedLineIndexInGap = -1;
                hasFoundSynchedLineInSegment = true;
            };

            for (var lineIndex = 0; lineIndex < outputLines.Count; lineIndex++)
            {
                var line = outputLines[lineIndex];

                // check for new video
                if (line.SegmentBarcodeId != lastSegmentId)
                {
                    // new video: reset state
                    lastSegmentId = line.SegmentBarcodeId;
                    firstUnsynchedLineIndexInGap = -1;
                    hasFoundSynchedLineInSegment = false;
                }

                // skip audience reaction lines

                if (line.IsInaudible)
                    continue;

                // A synced line scoring below Medium counts as part of a gap rather than as its
                // boundary.
                var gapEndedWithMatchingSync = line.IsSynced && line.Score >= TranscriptSyncQuality.Medium.GetMinScore();
                if (!gapEndedWithMatchingSync)
                {
                    // unsynced: track the begin of the gap (but only if we have a synced line to the left)
                    if (hasFoundSynchedLineInSegment && firstUnsynchedLineIndexInGap < 0)
                        firstUnsynchedLineIndexInGap = lineIndex;

                    continue;
                }

                // synced: complete the infill, if appropriate
                if (firstUnsynchedLineIndexInGap >= 0)
                    CommitGap(lineIndex - 1);

                hasFoundSynchedLineInSegment = true;
            }

            // check for an unsynced gap at the end of the transcript
            if (includeIntersegment && firstUnsynchedLineIndexInGap >= 0)
                CommitGap(outputLines.Count - 1);

            // Every gap is found before any times are assigned. TryGetInfillRange may already have
            // rewritten neighbouring synced lines in outputLines during the scan.
            InterpolateInfill(infills, outputLines, log);

            return new Transcription(outputLines);
        }

        /// <summary>
        /// Finds the nearest synced lines of the same segment on each side of the gap, whatever
        /// their score. It derives the video and transcript span between them and returns false
        /// when there is no usable span. Video times are relative to the segment, and transcript
        /// times are on the timeline of all segments joined end to end.
        /// </summary>
        private bool TryGetInfillRange(
            RangeI indexRange,
            List<TranscribedLine> infillLines,
            IReadOnlyList<TranscribedLine> allLines,
            IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
            ILineSink log,
            out TranscriptSyncInfillRange infillRange)
        {
            // Find syncs around the gap

            var segmentId = infillLines[indexRange.Begin].SegmentBarcodeId;
            var preSyncLine = infillLines.Take(indexRange.Begin).LastOrDefault(l => l.IsSynced && l.SegmentBarcodeId == segmentId);
            var postSyncLine = infillLines.Skip(indexRange.End + 1).FirstOrDefault(l => l.IsSynced && l.SegmentBarcodeId == segmentId);

            // Found sync range boundaries are not violated

            TimeRange foundVideoRange;
            TimeRange foundTranscriptRange;

            var isIntersegmentBeginInfill = false;
            var isIntersegmentEndInfill = false;
            var markerSearchBeginWindowSize = Settings.SegmentBeginMarkerSearchWindowLineCount;
            var markerSearchEndWindowSize = Settings.SegmentEndMarkerSearchWindowLineCount;

            // With a neighbour missing, the gap is filled only when the full transcript is being
            // infilled. The segment's own bounds stand in for the missing side.
            if (preSyncLine == null || postSyncLine == null)
            {
                if (infillLines.Count < allLines.Count)
                {
                    // skip intersegment infill unless we're infilling everything
                    infillRange = null;
                    return false;
                }

                // Gives the segment's begin and end on the joined timeline, which are the defaults
                // for a missing transcript boundary.
                var segmentTimeRange = GetTranscriptTimeRange(allSegments.First(s => s.Item.Limit.SegmentBarcodeId == segmentId), allSegments);

                var preVideoEnd = preSyncLine?.VideoRange.End ?? TimeSpan.Zero;
                // A missing post sync ends the video span at the segment's duration, and a missing
                // pre sync starts it at zero.
                var postVideoBegin = postSyncLine?.VideoRange.Begin ?? segmentTimeRange.Duration;
                var preTranscriptEnd = preSyncLine?.TranscriptRange.End ?? segmentTimeRange.Begin;
                var postTranscriptBegin = postSyncLine?.TranscriptRange.Begin ?? segmentTimeRange.End;

                foundVideoRange = preVideoEnd.To(postVideoBegin);
                foundTranscriptRange = preTranscriptEnd.To(postTranscriptBegin);

                // If a segment marker lies within the search window, the gap's start index moves
                // to it and the range is flagged intersegment.
                if (preSyncLine == null && TranscribedLineExtensions.TryFindSegmentMarkerBegin(infillLines, indexRange, markerSearchBeginWindowSize, allSegments, out var launchIndexRangeBegin))
                {
                    // reference a preceding sync failed; so we're going to begin from segment marker + 0
                    indexRange = launchIndexRangeBegin.To(indexRange.End);
                    isIntersegmentBeginInfill = true;
                }

                if (postSyncLine == null && TranscribedLineExtensions.TryFindSegmentMarkerEnd(infillLines, indexRange, markerSearchEndWindowSize, allSegments, out var launchIndexRangeEnd))
                {
                    indexRange = indexRange.Begin.To(launchIndexRangeEnd);
                    isIntersegmentEndInfill = true;
                }
            }
            else
            {
                var preVideoEnd = preSyncLine.VideoRange.End;
                var postVideoBegin = postSyncLine.VideoRange.Begin;
                var preTranscriptEnd = preSyncLine.TranscriptRange.End;
                var postTranscriptBegin = postSyncLine.TranscriptRange.Begin;

                // Example: if the pre sync runs 10.0 to 12.5 s and the post sync begins at 12.0 s,
                // the pre line is rebuilt to run 10.0 to 12.0 s. The found span then has zero
                // length and is handled below.
                if (preVideoEnd > postVideoBegin)
                {
                    // Begin/end offsets overlap: reset the beginning line's end transcript time boundary to the next
                    // beginning line's begin transcript time boundary
                    var forcedTimeRange = preSyncLine.VideoRange.Begin.To(postVideoBegin);
                    var forcedTranscriptTimeRange = preSyncLine.TranscriptRange.Begin.To(postTranscriptBegin);

                    var newDuration = forcedTimeRange.Duration;
                    var lineOffset = infillLines.IndexOf(preSyncLine);

                    preSyncLine = TranscribedLine.CreateSynced(
                        preSyncLine.TranscriptLine,
                        segmentId,
                        forcedTranscriptTimeRange.Begin,
                        forcedTimeRange.Begin,
                        newDuration,
                        preSyncLine.Words,
                        preSyncLine.Score);

                    // The shortened line is written back into the shared list, so the later scan
                    // and interpolation see it.
                    infillLines[lineOffset] = preSyncLine;
                }

                // note: preTranscriptEnd may exceed postTranscriptBegin (e.g., those weird pauses in the transcript between page 4 line 13-14 and page 17 line 4-5)
                foundVideoRange = preSyncLine.VideoRange.End.To(postSyncLine.VideoRange.Begin);
                foundTranscriptRange = preSyncLine.TranscriptRange.End.To(postSyncLine.TranscriptRange.Begin);
            }

            // Used only in log messages.
            var pageLineRange = infillLines[indexRange.Begin].PageLine.To(infillLines[indexRange.End].PageLine);

            // Ensure the gap has a time range worth infilling

            var gapDuration = foundVideoRange.Duration;
            // A zero-length span can be filled only when the gap is one line and a pre sync
            // exists. That line gives up max(d - 50 ms, d / 2) of its duration. Example: 400 ms
            // becomes max(350, 200) = 350, freeing 50 ms, while 80 ms becomes max(30, 40) = 40,
            // freeing 40 ms.
            if (foundVideoRange.Duration == TimeSpan.Zero)
            {
                if (preSyncLine != null && indexRange.Length == 1)
                {
                    var preSyncLineIndex = infillLines.IndexOf(preSyncLine);
                    var preSyncLineMargin = 50; // ms
                    var preSyncLineDuration = preSyncLine.VideoRange.Duration.TotalMilliseconds;
                    var newPreSyncLineDuration = TimeSpan.FromMilliseconds(Math.Max(preSyncLineDuration - preSyncLineMargin, preSyncLineDuration / 2));

                    // set pre-sync line's duration to its words equally sized to the duration; temporarily put
                    // the line period into holding
                    preSyncLine = TranscribedLine.CreateSynced(
                        preSyncLine.TranscriptLine,
                        segmentId,
                        preSyncLine.TranscriptRange.Begin,
                        preSyncLine.VideoRange.Begin,
                        newPreSyncLineDuration,
                        preSyncLine.Words,
                        preSyncLine.Score);

                    foundVideoRange = preSyncLine.VideoRange.End.To(foundVideoRange.End);
                    foundTranscriptRange = preSyncLine.TranscriptRange.End.To(foundVideoRange.End);

                    gapDuration = foundVideoRange.Duration;

                    // The shortened pre-sync line replaces the original in the list.
                    infillLines[preSyncLineIndex] = preSyncLine;

                    if (log != null)
                        log.AppendLine($"[refiner] gap {pageLineRange} has no time range to infill; subtracting {gapDuration.TotalMilliseconds}ms from prior sync");
                }
                else
                {
                    if (log != null)
                        log.AppendLine($"[refiner] gap {pageLineRange} has no time range to infill; skipping infill");

                    // Any other zero-length gap is skipped, and its lines keep their current
                    // values.
                    infillRange = null;
                    return false;
                }
            }

            var isIntersegmentInfill = isIntersegmentBeginInfill || isIntersegmentEndInfill;

            // The range carries the possibly widened index range, the video start, the transcript
            // start and the duration that interpolation will split.
            infillRange = new TranscriptSyncInfillRange(
                indexRange,
                segmentId,
                isIntersegmentInfill,
                foundVideoRange.Begin,
                foundTranscriptRange.Begin,
                gapDuration);

            return true;
        }

        /// <summary>
        /// Applies the ranges in the order they were found, each one editing lines in place.
        /// </summary>
        private static void InterpolateInfill(IReadOnlyList<TranscriptSyncInfillRange> ranges, List<TranscribedLine> lines, ILineSink log)
        {
            foreach (var infill in ranges)
                InterpolateInfill(infill, lines, log);
        }

        /// <summary>
        /// Lays the audible lines of the gap end to end from KnownVideoBeginTime, each taking
        /// KnownDuration times its weight share. Transcript times are the video times shifted by
        /// SegmentTimeOffset. Example: 6 s with weights 2, 1 and 3 gives 2 s, 1 s and 3 s starting
        /// at offsets 0, 2 and 5 s. Truncation to ticks can leave the total a few ticks short.
        /// </summary>
        private static void InterpolateInfill(TranscriptSyncInfillRange infill, List<TranscribedLine> lines, ILineSink log)
        {
            // infill within range of found time span

            var segmentLines = lines.TakeRange(infill.IndexRange).ToList();
            var videoId = infill.SegmentBarcodeId;

            var gapPageLineRange = lines[infill.IndexRange.Begin].PageLine.To(lines[infill.IndexRange.End].PageLine);

            var lineDurationWeightByIndex = GetDurationWeightByLineIndex(infill.IndexRange, lines);
            var lineDurationWeightSum = lineDurationWeightByIndex.Values.Sum();

            if (log != null)
                log.AppendLine($"[refiner] interpolating gap ({gapPageLineRange}) to V({infill.KnownVideoTimeRange}); T({infill.KnownTranscriptTimeRange})");

            var videoBeginTime = infill.KnownVideoBeginTime;
            var timeOffset = TimeSpan.Zero;

            for (var l = infill.IndexRange.Begin; l <= infill.IndexRange.End; l++)
            {
                var lineDurationWeight = lineDurationWeightByIndex[l];

                // Zero-weight lines are inaudible. They keep their existing values and take no
                // time.
                if (lineDurationWeight < double.Epsilon)
                {
                    if (log != null)
                        log.AppendLine($"[refiner] gap line {lines[l].PageLine} is inaudible; skipping interpolation");
                    continue;
                }

                var lineScaler = lineDurationWeight / lineDurationWeightSum;
                var lineDuration = TimeSpan.FromTicks((long)(infill.KnownDuration.Ticks * lineScaler));

                var videoLineBeginTime = videoBeginTime + timeOffset;
                var transcriptLineBeginTime = videoLineBeginTime + infill.SegmentTimeOffset;

                var videoRange = new TimeRange(videoLineBeginTime, videoLineBeginTime + lineDuration);
                var transcriptRange = new TimeRange(transcriptLineBeginTime, transcriptLineBeginTime + lineDuration);

                if (log != null)
                    log.AppendLine($"[refiner] gap line {lines[l].PageLine} interpolated to V({videoRange}); T({transcriptRange});");

                // Every filled line gets the Low minimum score unless the gap holds exactly one
                // audible line with synced lines on both sides.
                var minScore = TranscriptSyncQuality.Low.GetMinScore();

                // if the gap we're filling has one line, lower its score
                if (segmentLines.Count(l => !l.IsInaudible) == 1)
                {
                    var preSyncLine = lines.Take(infill.IndexRange.Begin).LastOrDefault(l => l.IsSynced && l.SegmentBarcodeId == videoId);
                    var postSyncLine = lines.Skip(infill.IndexRange.End + 1).FirstOrDefault(l => l.IsSynced && l.SegmentBarcodeId == videoId);
                    if (preSyncLine != null && postSyncLine != null)
                    {
                        minScore = Math.Min(preSyncLine.Score, postSyncLine.Score);
                    }
                }

                // The rebuilt line is synced, with the interpolated times and the chosen score.
                lines[l] = TranscribedLine.CreateSynced(
                    lines[l].TranscriptLine,
                    videoId,
                    transcriptLineBeginTime,
                    videoLineBeginTime,
                    lineDuration,
                    lines[l].Words,
                    minScore);

                timeOffset += lineDuration;
            }
        }

        /// <summary>
        /// Gives each line in the range a weight for sharing out time, with inaudible lines always
        /// weighted 0. Audible lines are weighted by estimated syllables. If those sum to 0, word
        /// counts are used instead. If those also sum to 0, each audible line gets 1.
        /// </summary>
        private static IReadOnlyDictionary<int, double> GetDurationWeightByLineIndex(RangeI indexRange, IReadOnlyList<TranscribedLine> lines)
        {
            var lineDurationWeightByIndex = new Dictionary<int, double>();

            var totalAudibleSylCount = 0;

            for (var l = indexRange.Begin; l <= indexRange.End; l++)
            {
                var line = lines[l];
                if (line.IsInaudible)
                {
                    lineDurationWeightByIndex.Add(l, 0);
                    continue;
                }

                // DefaultIfEmpty makes a line with no words count as 0 syllables rather than
                // failing.
                var lineSylCount = line.Words.Select(w => TranscribedWord.EstimateSyllableCount(w.TranscriptText)).DefaultIfEmpty().Sum();

                lineDurationWeightByIndex.Add(l, lineSylCount);

                totalAudibleSylCount += lineSylCount;
            }

            if (totalAudibleSylCount == 0)
            {
                lineDurationWeightByIndex.Clear();
                for (var l = indexRange.Begin; l <= indexRange.End; l++)
                {
                    var line = lines[l];
                    if (line.IsInaudible)
                    {
                        lineDurationWeightByIndex.Add(l, 0);
                        continue;
                    }

                    var lineWordCount = line.Words.Count;

                    lineDurationWeightByIndex.Add(l, lineWordCount);

                    totalAudibleSylCount += lineWordCount;
                }
            }

            if (totalAudibleSylCount == 0)
            {
                lineDurationWeightByIndex.Clear();

                for (var l = indexRange.Begin; l <= indexRange.End; l++)
                {
                    if (lines[l].IsInaudible)
                        lineDurationWeightByIndex.Add(l, 0);
                    else
                        lineDurationWeightByIndex.Add(l, 1);
                }

                totalAudibleSylCount = indexRange.Length;
            }

            return lineDurationWeightByIndex;
        }

        /// <summary>
        /// Treats the segments as joined end to end and returns the given segment's begin and end
        /// on that timeline. Example: durations of 60, 90 and 30 s with the second segment give 60
        /// to 150 s. A segment that is not in the list, compared by reference, gives a zero-length
        /// range at the total duration.
        /// </summary>
        private static TimeRange GetTranscriptTimeRange(ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
        {
            var beginTime = TimeSpan.Zero;
            var endTime = TimeSpan.Zero;

            foreach (var s in allSegments)
            {
                endTime += s.Duration;
                if (ReferenceEquals(s, segment))
                    break;

                beginTime += s.Duration;
            }

            return new TimeRange(beginTime, endTime);

        }
    }
}
