/*
 * Finds synchronization problems between transcript lines and media segments, which are keyed by
 * page-line range and identified by integer segment ids. GetSegmentsByPageLineRangeSynched turns
 * raw range-to-segment assignments into ranges trimmed to synced lines, and each Find method then
 * reports one kind of conflict: one segment on several ranges, segments in the wrong page order,
 * or ids beyond the known segments. All three Find methods pass a dictionary to AddProblems and
 * then re-read it, so what AddProblems does to that dictionary decides when their loops stop.
 */
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Designations;
using OblaRo.Extensions;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{
    #region Private Class Methods

    /// <summary>
    /// Builds a new dictionary rather than editing the input, so the caller's assignments stay as
    /// given; only the result is passed to MergeAdjacentRanges.
    /// </summary>
    private static Dictionary<PageLineRange, int> GetSegmentsByPageLineRangeSynched(
        IReadOnlyDictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRange,
        IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var synchedSegmentBarcodeIdsByPageLineRange = new Dictionary<PageLineRange, int>();
        foreach (var kv in segmentBarcodeIdsByPageLineRange)
        {
            // A segment id of 0 marks an unassigned range and is not carried into the result.
            if (kv.Value == 0)
            {
                continue;
            }

            var rangeBegin = kv.Key.Begin;
            var rangeEnd = kv.Key.End;

            // Both ends are located by page line in the line list; a range whose begin or end
            // index is negative or past the end cannot be trimmed and is dropped.
            var rangeBeginItem = lines.FindLineIndex(rangeBegin);
            var rangeEndItem = lines.FindLineIndex(rangeEnd);

            if (rangeBeginItem < 0 ||
                rangeBeginItem >= lines.Count ||
                rangeEndItem < 0 ||
                rangeEndItem >= lines.Count)
            {
                continue;
            }

            var lineCount = (rangeEndItem - rangeBeginItem) + 1;

            var firstSynchedPageLine = lines.Skip(rangeBeginItem).Take(lineCount)
                .Where(l => l.IsSynced)
                .FirstOrDefault()?.Item?.PageLine;
            // Scanning the same slice backwards finds the last synced line, so the two ends agree:
            // both are null or both have values.
            var lastSynchedPageLine = lines.Skip(rangeBeginItem).Take(lineCount)
                .Reverse()
                .Where(l => l.IsSynced)
                .FirstOrDefault()?.Item?.PageLine;

            if (!firstSynchedPageLine.HasValue)
            {
                // This means there are no synched lines within the page line
                // range. Hence, we do not add them to the output.
                Guard.IsNull(lastSynchedPageLine);
                continue;
            }

            Guard.IsNotNull(lastSynchedPageLine);

            synchedSegmentBarcodeIdsByPageLineRange.Add(
                new PageLineRange(
                    firstSynchedPageLine.Value,
                    lastSynchedPageLine!.Value),
                kv.Value);
        }

        // Merging happens after every range has been trimmed, so it works on the synced bounds and
        // not on the raw input ranges.
        MergeAdjacentRanges(synchedSegmentBarcodeIdsByPageLineRange);

        return synchedSegmentBarcodeIdsByPageLineRange;
    }

    /// <summary>
    /// Reports segments assigned to more than one range, flagging the shortest conflicting range
    /// first and keeping the longest range of that segment as the one named in the message.
    /// </summary>
    private List<ITranscriptSyncProblemViewModel> FindLineSegmentSyncMultiRangeProblems(
        Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
        IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var problems = new List<ITranscriptSyncProblemViewModel>();

        // Only ids that occur on two or more ranges are kept; the counts act purely as the loop's
        // condition.
        var multiRangeCountsBySegmentId = segmentIdsByPageLineRange
            .GroupBy(kv => kv.Value)
            .Select(g => new { Key = g.Key, Count = g.Count() })
            .Where(i => i.Count > 1)
            .ToDictionary(k => k.Key, v => v.Count);

        while (multiRangeCountsBySegmentId.Count > 0)
        {
            // Grab all of the ranges grouped by segment id
            var rangesBySegmentId = segmentIdsByPageLineRange
                .Where(i => multiRangeCountsBySegmentId.ContainsKey(i.Value))
                .GroupBy(i => i.Value)
                .ToDictionary(
                    k => k.Key,
                    k => k.Select(i => i.Key).ToList());

            var foundShortestRange = PageLineRange.Empty;
            List<ITranscriptLineViewModel>? foundShortestRangeLines = null;
            var foundShortestRangeSegmentId = 0;

            // For each line range, select the smallest one
            foreach (var kv in rangesBySegmentId)
            {
                // The shortest range is taken across all multi-range segments, not per segment;
                // with strict less-than, the first range found wins a tie.
                foreach (var segmentLineRange in kv.Value)
                {
                    var lineRangeLines = lines.FindRange(segmentLineRange);

                    if (foundShortestRangeLines is null ||
                        lineRangeLines.Count < foundShortestRangeLines.Count)
                    {
                        foundShortestRange = segmentLineRange;
                        foundShortestRangeLines = lineRangeLines;
                        foundShortestRangeSegmentId = kv.Key;
                    }
                }
            }

            // The loop runs only while some id has at least two ranges, so a shortest range with
            // lines and a positive id is expected to exist.
            Guard.IsTrue(foundShortestRangeLines is not null &&
                         foundShortestRangeLines.Count > 0 &&
                         foundShortestRangeSegmentId > 0 &&
                         !foundShortestRange.IsEmpty,
                         "foundShortestRange");

            // Grab this shortest range's segment id and find all of the line ranges
            // of this id. Find the one with the greatest line count.
            var largestLineId = PageLineRange.Empty;
            var largestLineIdLineCount = 0;

            // Picks the segment's longest range by line count. For example, if segment 5 covers a
            // 3-line and a 10-line range, the 3-line range is flagged and the message cites the
            // 10-line range.
            foreach (var segmentLineRange in rangesBySegmentId[foundShortestRangeSegmentId])
            {
                var lineIdLineCount = lines.FindLineCount(segmentLineRange);

                if (lineIdLineCount > largestLineIdLineCount)
                {
                    largestLineIdLineCount = lineIdLineCount;
                    largestLineId = segmentLineRange;
                }
            }

            // Everything else should be marked as conflicting.
            var problemText =
                $"Media segment {foundShortestRangeSegmentId} is already synced to lines" +
                $" {largestLineId.Begin} through {largestLineId.End}.";

            AddProblems(
                TranscriptSyncProblem.SegmentOutOfRange,
                problemText,
                foundShortestRangeLines!,
                problems,
                segmentIdsByPageLineRange);

            // The counts are rebuilt from the dictionary after AddProblems, so the loop ends only
            // once AddProblems has removed enough entries to leave each id on at most one range.
            multiRangeCountsBySegmentId = segmentIdsByPageLineRange
                .GroupBy(kv => kv.Value)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .Where(i => i.Count > 1)
                .ToDictionary(k => k.Key, v => v.Count);
        }

        return problems;
    }

    /// <summary>
    /// Reports segments whose ids do not rise with page order, removing the smallest offending
    /// range one at a time until the remaining ids are in order.
    /// </summary>
    private List<ITranscriptSyncProblemViewModel> FindLineSegmentSyncOutOfOrderProblems(
        Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
        IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        var problems = new List<ITranscriptSyncProblemViewModel>();

        // Ordering entries by their range key lists segment ids in page order; ids of 0 or below
        // are left out.
        var sortedSegmentIds =
            segmentIdsByPageLineRange
            .OrderBy(e => e.Key)
            .Select(e => e.Value)
            .Where(v => v > 0)
            .ToList();

        if (sortedSegmentIds.IsOrdered())
        {
            return problems;
        }

        // Unique ids are required because each id is later mapped back to its range with Single.
        Guard.IsTrue(
            sortedSegmentIds.Count == sortedSegmentIds.Distinct().Count(),
            "isUniqueIds");

        Guard.IsTrue(sortedSegmentIds.Count > 1, "hasMultipleSegments");

        var outOfOrderSegmentIds = new Dictionary<int, int>(); // Id then Lines Count

        // An id is out of order if any earlier id is larger or any later id is smaller. For ids 1,
        // 4, 2, 3, the ids 4, 2 and 3 are flagged and 1 is not.
        for (var i = 0; i < sortedSegmentIds.Count; i++)
        {
            var id = sortedSegmentIds[i];

            var isGreaterThanPrevious = sortedSegmentIds
                .Take(i)
                .Any(s => id < s);
            var isLessThanNext = sortedSegmentIds
                .Skip(i + 1)
                .Any(s => id > s);

            if (isGreaterThanPrevious || isLessThanNext)
            {
                // Each flagged id is stored with the line count of its range, which is used to
                // pick which one to report first.
                var associatedRange = segmentIdsByPageLineRange
                    .Single(kv => kv.Value == id)
                    .Key;
                var lineCount = lines.FindLineCount(associatedRange);

                outOfOrderSegmentIds.Add(id, lineCount);
            }
        }

        // Reports the flagged id with the fewest lines first. In the 1, 4, 2, 3 example, if 4
        // spans 2 lines and 2 and 3 span 5 lines each, only 4 is reported and 1, 2, 3 are then in
        // order.
        do
        {
            // Find the smallest invalid range with a greater id than the previous.
            var smallestOutOfOrderRangeId = outOfOrderSegmentIds
                .OrderBy(kv => kv.Value)
                .First().Key;

            // Removing the id from the candidates keeps it from being picked again on a later
            // pass.
            outOfOrderSegmentIds.Remove(smallestOutOfOrderRangeId);

            var smallestOutOfOrderRange = segmentIdsByPageLineRange
                .Single(kv => kv.Value == smallestOutOfOrderRangeId)
                .Key;

            // Everything else should be marked as conflicting.
            var problemText =
                $"Media segment {smallestOutOfOrderRangeId} is assigned out of order.";

            AddProblems(
                TranscriptSyncProblem.SegmentOutOfRange,
                problemText,
                smallestOutOfOrderRange,
                lines,
                problems,
                segmentIdsByPageLineRange);

            // Order is rechecked against the dictionary after AddProblems, so the loop stops as
            // soon as the ids that remain rise with page order.
            sortedSegmentIds = segmentIdsByPageLineRange
                .OrderBy(e => e.Key)
                .Select(e => e.Value)
                .Where(v => v > 0)
                .ToList();
        }
        while (!sortedSegmentIds.IsOrdered());

        return problems;
    }

    /// <summary>
    /// Reports ranges assigned to segment ids above the highest id present in allSegments.
    /// </summary>
    private List<ITranscriptSyncProblemViewModel> FindLineSegmentMissingProblems(
        Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
        IReadOnlyList<ITranscriptLineViewModel> lines,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
    {
        var problems = new List<ITranscriptSyncProblemViewModel>();

        // Barcode ids from allSegments are de-duplicated and sorted, so the last entry is the
        // largest known id.
        var allSegmentIds = allSegments
            .Select(s => s.Item.BarcodeId)
            .OrderBy(i => i);

        var sortedSegmentIds = allSegmentIds
            .Distinct()
            .ToList();

        // With no segments there is no upper bound to compare against, so nothing is reported.
        if (sortedSegmentIds.Count == 0)
        {
            return problems;
        }

        // The ids must run 1, 2, 3 and so on without gaps, so every id from 1 to the maximum
        // exists and only ids above it count as missing.
        Guard.IsTrue(
            sortedSegmentIds.IsSequential() &&
            sortedSegmentIds[0] == 1,
            "isConsecutiveFrom1");

        var maxId = sortedSegmentIds[^1];

        // The loop runs over a copied dictionary, so AddProblems can change
        // segmentIdsByPageLineRange without breaking the enumeration.
        foreach (var segment in segmentIdsByPageLineRange
                     .Where(kv => kv.Value > maxId)
                     .ToDictionary(kv => kv.Key, kv => kv.Value))
        {
            var problemText = $"Media segment {segment.Value} does not exist.";

            AddProblems(
                TranscriptSyncProblem.SegmentOutOfRange,
                problemText,
                segment.Key,
                lines,
                problems,
                segmentIdsByPageLineRange);
        }

        return problems;
    }

    #endregion
}
