using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{
    /// <summary>
    /// Attempts to get transcript synchronization info for the given page line range.
    /// Returns a value indicating if successful and the resulting info.
    /// </summary>
    public static bool TryGetTranscriptSyncInfo(PageLineRange pageLineRange, TimeSpan syncRuntime, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, IForcedAlignerSettings settings, out TranscriptSyncInfo? syncInfo)
    {
        int rb = allLines.FindLineIndex(pageLineRange.Begin);
        int re = allLines.FindLineIndex(pageLineRange.End);
        ITranscriptLineViewModel? synchedRangeBeginLine = allLines.Skip(rb).FirstOrDefault(i => i.SyncInfo.IsSynced);
        // Walks backwards from the range end to find the last synced line, while the begin
        // search above is not limited to the range end. When the range holds no synced line,
        // the begin search can still find a synced line after the range.
        ITranscriptLineViewModel? synchedRangeEndLine = allLines.Skip(rb).Take(re - rb + 1).Reverse().FirstOrDefault(i => i.SyncInfo.IsSynced);
        
        // With no synced line to anchor either end, nothing can be scored, so the out value is
        // null.
        if (synchedRangeBeginLine == null || synchedRangeEndLine == null)
        {
            syncInfo = null;
            return false;
        }

        var allSegmentsRuntime = allSegments.Select(s => s.Duration).DefaultIfEmpty().Sum()!;
        // Ratio of summed segment durations to the sync run time, e.g. 3600 s of segments
        // synced in 120 s gives 30. A zero syncRuntime yields infinity or NaN here rather than
        // an exception.
        double syncRate = allSegmentsRuntime.TotalSeconds / syncRuntime.TotalSeconds;
        int synchBeginLineIndex = synchedRangeBeginLine.LineIndex;
        int synchEndLineIndex = synchedRangeEndLine.LineIndex;
        PageLineRange synchedTranscriptRange = synchedRangeBeginLine.Item.PageLine.To(synchedRangeEndLine.Item.PageLine);

        // A line's video time is relative to its own segment, so the durations of all segments
        // with a lower barcode id are added to get an absolute position. This assumes barcode
        // ids order the segments as they play.
        var timeBegin = allSegments.Where(s => s.Item.BarcodeId < synchedRangeBeginLine.SyncInfo.SegmentBarcodeId).Select(s => s.Duration).DefaultIfEmpty().Sum()! + synchedRangeBeginLine.SyncInfo.VideoTimeRange.Begin;
        var timeEnd = allSegments.Where(s => s.Item.BarcodeId < synchedRangeEndLine.SyncInfo.SegmentBarcodeId).Select(s => s.Duration).DefaultIfEmpty().Sum()! + synchedRangeEndLine.SyncInfo.VideoTimeRange.End;
        TimeRange synchedVideoRange = timeBegin.To(timeEnd);

        // Compute stats and score
        var lr = allLines.TakeRange(synchBeginLineIndex.To(synchEndLineIndex));
        // Inaudible lines are excluded from the denominator so they never lower the score. The
        // range starts and ends on synced lines, so this count is at least 1.
        int synchableLineCountInRange = lr.Count(l => !l.SyncInfo.IsInaudible);
        int syncedLines = lr.Count(l => l.SyncInfo.IsSynced);

        int maxContiguousSkip = 0;
        var maxContiguousSkipRange = PageLineRange.Empty;
        PageLine curBegin = PageLine.Empty;
        int passedUnsynched = 0;
        int skippedLines = 0;

        int totalLineCount = allLines.Count;
        // Tracks the longest run of consecutive unsynced, audible lines. A synced or inaudible
        // line ends the current run, so inaudible lines split runs rather than joining them.
        foreach (var l in lr)
        {
            if (l.SyncInfo.IsSynced || l.SyncInfo.IsInaudible)
            {
                curBegin = PageLine.Empty;
                passedUnsynched = 0;
                continue;
            }

            PageLine curEnd = l.Item.PageLine;

            if (curBegin.IsEmpty)
                curBegin = curEnd;

            skippedLines++;
            passedUnsynched++;

            if (passedUnsynched > maxContiguousSkip)
            {
                maxContiguousSkip = passedUnsynched;
                maxContiguousSkipRange = new PageLineRange(curBegin, curEnd);
            }
        }

        // Lines before the first synced line. LineIndex is zero-based, so the index equals the
        // count of lines before it.
        int unsynchBeginLines = synchBeginLineIndex;
        int unsynchEndLines = totalLineCount - (synchEndLineIndex + 1);

        // Apply penalty
        float unsynchPenalty = 1.0f;
        // Lines at or past the threshold count as over it, e.g. threshold 10 and 12 leading
        // unsynced lines gives 3.
        int beginOverThreshold = Math.Max(0, unsynchBeginLines - settings.UnsynchBeginLineCountPenaltyThreshold + 1);
        int endOverThreshold = Math.Max(0, unsynchEndLines - settings.UnsynchEndLineCountPenaltyThreshold + 1);
        if (beginOverThreshold > 0 || endOverThreshold > 0)
        {
            // The allowed part of each unsynced edge, capped at threshold minus one. Those
            // lines are left out of the penalty denominator.
            int beginThreshold = Math.Min(unsynchBeginLines, settings.UnsynchBeginLineCountPenaltyThreshold - 1);
            int endThreshold = Math.Min(unsynchEndLines, settings.UnsynchEndLineCountPenaltyThreshold - 1);
            int totalUnsynchedCountBeforePenalty = totalLineCount - beginThreshold - endThreshold;
            // Fraction of lines left after removing the over-threshold lines, clamped to 0..1.
            // For example, 100 lines with begin 12 over a threshold of 10 (3 over, 9 allowed)
            // and end 0 under a threshold of 5 (0 allowed) give (91 - 3) / 91, about 0.967.
            unsynchPenalty = ((float)(totalUnsynchedCountBeforePenalty - beginOverThreshold - endOverThreshold) / (float)totalUnsynchedCountBeforePenalty).Constrain(0, 1);
        }

        // Synced share of audible lines in the synced range, times the edge penalty. The
        // result is clamped because the penalty only shrinks it.
        float score = (float)syncedLines / (float)synchableLineCountInRange * unsynchPenalty;
        score = score.Constrain(0, 1);

        syncInfo = new TranscriptSyncInfo
        {
            SynchedBy = nameof(OblaRo),
            SynchedByVersion = Globals.Version.ToString(),
            SynchedOn = DateTime.Now,
            SynchedTranscriptRange = synchedTranscriptRange,
            SynchedVideoRange = synchedVideoRange,
            SynchRuntime = syncRuntime,
            SynchRate = (float)syncRate,
            
            SynchableLineCountInRange = synchableLineCountInRange,
            SynchedLineCount = syncedLines,
            TotalLineCount = totalLineCount,
            SynchableLinePercent = (float)synchableLineCountInRange / (float)totalLineCount,

            SkippedLineCount = skippedLines,
            MaxContiguousSkippedLineCount = maxContiguousSkip,
            MaxContiguousSkippedLineRange = maxContiguousSkipRange,
            UnsynchedBeginLineCount = unsynchBeginLines,
            UnsynchedEndLineCount = unsynchEndLines,

            Score = score
        };

        return true;
    }

    bool ITranscriptToolkit.TryGetTranscriptSyncInfo(PageLineRange pageLineRange, TimeSpan syncRuntime, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, IForcedAlignerSettings settings, out TranscriptSyncInfo? syncInfo) =>
        TryGetTranscriptSyncInfo(pageLineRange, syncRuntime, allLines, allSegments, settings, out syncInfo);
}
