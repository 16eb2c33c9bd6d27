/*
 * Finds media-segment sync problems in a transcript, working from dictionaries that map page line
 * ranges to segment ids. GetSegmentsByPageLineRangeSynched builds such a map by trimming each
 * assigned range to its first and last synched lines. The three Find methods each take a map plus
 * the transcript lines and check one rule: a segment has more than one range, ids are out of line
 * order, or an id is beyond the existing segments. Each reports through AddProblems, passing the
 * same dictionary, and the two looping checks recompute their state from that dictionary after
 * every report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using OblaRo.DependencyInjection;
using OblaRo.Drawing.Pdf;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Models.Collections;
using OblaRo.Resources.Languages;
using OblaRo.ViewModels;
using OblaRo.ViewModels.ContextObject;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Events;
using OblaRo.ViewModels.Interfaces;
using OblaRo.ViewModels.Items;
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.Input;
namespace OblaRo.Services
{
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
    {
        /// <summary>
        /// Synchronously translates a dictionary of media segment ids keyed by their associated page line ranges
        /// into a dictionary of media segment ids keyed by the synched page line ranges within those ranges.
        /// </summary>
        private static Dictionary<PageLineRange, int> GetSegmentsByPageLineRangeSynched(IReadOnlyDictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRange, IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            // Only ranges that contain at least one synched line reach this result, keyed by the
            // trimmed range rather than the original one.
            Dictionary<PageLineRange, int> segmentIdsByPageLineRangeSynched = [];
            foreach (var kv in segmentBarcodeIdsByPageLineRange)
            {
                // Entries with segment id 0 are not carried into the synched map.
                if (0 == kv.Value) continue;

                PageLine beginLine = kv.Key.Begin;
                PageLine endLine = kv.Key.End;
                // A range whose begin or end line gives an index outside 0..Count-1 is dropped
                // without a problem being reported.
                int beginLineIndex = lines.FindLineIndex(beginLine);
                int endLineIndex = lines.FindLineIndex(endLine);

                if (0 <= beginLineIndex && beginLineIndex < lines.Count && 0 <= endLineIndex && endLineIndex < lines.Count)
                {
                    // Inclusive window size, e.g. begin index 4 and end index 7 give 4 lines.
                    int lineRangeCount = endLineIndex - beginLineIndex + 1;
                    PageLine? beginSynchedLine = (from l in lines.Skip(beginLineIndex).Take(lineRangeCount) where l.IsSynched select l.Item?.PageLine).FirstOrDefault();
                    PageLine? endSynchedLine = (from l in lines.Skip(beginLineIndex).Take(lineRangeCount).Reverse() where l.IsSynched select l.Item?.PageLine).FirstOrDefault();
                    // No synched line in the window means the range is skipped.
                    if (null == beginSynchedLine)
                    {
                        // It's ok for a custom playlist segment to have no line sync (line-synched ids would not equal barcode ids),
                        //  so this pageLineRange can simply be skipped and not added to the segmentIdsByPageLineRangeSynched dictionary.
                        Guard.IsNull(endSynchedLine, "lastSynchedPageLine");
                    }
                    else
                    {
                        // A forward hit guarantees the backward scan over the same window finds a
                        // synched line too, which this guard asserts.
                        Guard.IsNotNull(endSynchedLine, "lastSynchedPageLine");
                        segmentIdsByPageLineRangeSynched.Add(new PageLineRange(beginSynchedLine.Value, endSynchedLine.Value), kv.Value);
                    }
                }
            }
            // Adjacent ranges in the result are merged before it is returned.
            MergeAdjacentRanges(segmentIdsByPageLineRangeSynched);
            return segmentIdsByPageLineRangeSynched;
        }

        /// <summary>
        /// Reports a segment id mapped to several ranges, choosing the shortest range each round as
        /// the problem and naming the longest as the one it is already synched to.
        /// </summary>
        private List<ITranscriptSyncProblemViewModel> FindLineSegmentSyncMultiRangeProblems(Dictionary<PageLineRange, int> segmentIdsByPageLineRange, IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            List<ITranscriptSyncProblemViewModel> problems = [];

            // Keeps only ids with more than one range, e.g. ranges mapped to 3, 3 and 5 give {3:
            // 2}.
            Dictionary<int, int> multiRangeCountsBySegmentId = (from pl in segmentIdsByPageLineRange
                group pl by pl.Value into g
                select (g.Key, Count: g.Count()) into i
                where 1 < i.Count
                select i).ToDictionary(k => k.Key, v => v.Count); // Key=segmentId, Value=MultiRangeCountForSegment

            // If segmentIdsByPageLineRange contains multiple ranges for the same segment id, report the shortest of them until no such segment id remains.
            while (0 < multiRangeCountsBySegmentId.Count)
            {
                // All ranges where each is mapped to a segmentId that has more than one defining linerange.
                Dictionary<int, List<PageLineRange>> multiRangePageLinesBySegmentId = (from pl in segmentIdsByPageLineRange
                    where multiRangeCountsBySegmentId.ContainsKey(pl.Value)
                    group pl by pl.Value into k
                    select k).ToDictionary(k => k.Key, k => (from pl in k select pl.Key).ToList());

                // The shortest range is measured in lines from FindRange across all multi-range
                // ids; on equal counts the first one enumerated is kept.
                PageLineRange shortestMultiRangeIdsRange = PageLineRange.Empty;
                List<ITranscriptLineViewModel>? shortestMultiRangeIdsLines = null;
                int shortestMultiRangeIdsSegmentId = 0;
                foreach (var kv in multiRangePageLinesBySegmentId)
                {
                    foreach (var multiRangeIdsRange in kv.Value)
                    {
                        List<ITranscriptLineViewModel> multiRangeIdsLines = lines.FindRange(multiRangeIdsRange);
                        if (shortestMultiRangeIdsLines is null || multiRangeIdsLines.Count < shortestMultiRangeIdsLines.Count)
                        {
                            shortestMultiRangeIdsRange = multiRangeIdsRange;
                            shortestMultiRangeIdsLines = multiRangeIdsLines;
                            shortestMultiRangeIdsSegmentId = kv.Key;
                        }
                    }
                }
                // A winner must exist, cover at least one line, have a positive id and a non-empty
                // range.
                Guard.IsTrue(shortestMultiRangeIdsLines is not null && 0 < shortestMultiRangeIdsLines.Count && 0 < shortestMultiRangeIdsSegmentId && !shortestMultiRangeIdsRange.IsEmpty, "foundShortestRange");

                // Determine the longest non-shortest multi-range associated with a given multi-range mapping key (segmentId)
                PageLineRange redundantRangeRange = PageLineRange.Empty;
                // Strict comparison keeps the first of equally long ranges; the shortest range
                // itself can only win if every range of that id has the same length.
                int redundantRangeLineCount = 0;
                foreach (var pageLineRange in multiRangePageLinesBySegmentId[shortestMultiRangeIdsSegmentId])
                {
                    int lineCount = lines.FindLineCount(pageLineRange);
                    if (lineCount <= redundantRangeLineCount) continue;
                    redundantRangeLineCount = lineCount;
                    redundantRangeRange = pageLineRange;
                }

                string descr = $"Media segment {shortestMultiRangeIdsSegmentId} is already synched to lines" +
                               $" {redundantRangeRange.Begin} through {redundantRangeRange.End}.";
                // The loop ends only once the dictionary no longer holds an id with several
                // ranges, since the counts below are rebuilt from it.
                AddProblems(TranscriptSyncProblem.SegmentOutOfRange, descr, shortestMultiRangeIdsLines!, problems, segmentIdsByPageLineRange);

                // Recalc the counts for the next loop
                multiRangeCountsBySegmentId = (from pl in segmentIdsByPageLineRange
                    group pl by pl.Value into g
                    select (g.Key, Count: g.Count()) into i
                    where 1 < i.Count
                    select i).ToDictionary(k => k.Key, v => v.Count);
            }

            return problems;
        }


        /// <summary>
        /// Reports segment ids whose line order does not match their numeric order, one at a time,
        /// smallest affected range first.
        /// </summary>
        private List<ITranscriptSyncProblemViewModel> FindLineSegmentSyncOutOfOrderProblems(Dictionary<PageLineRange, int> segmentIdsByPageLineRange, IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            List<ITranscriptSyncProblemViewModel> problems = [];

            // Ids in order of their range keys, leaving out ids that are zero or negative.
            List<int> segmentIdsOrderedByLine = (from s in (from pl in segmentIdsByPageLineRange orderby pl.Key select pl.Value) where 0 < s select s).ToList();
            if (segmentIdsOrderedByLine.IsOrdered()) return problems;

            // Ids must be unique here because the lookups below use Single on the id.
            Guard.IsTrue(segmentIdsOrderedByLine.Count == segmentIdsOrderedByLine.Distinct().Count(), "isUniqueIds");
            Guard.IsTrue(1 < segmentIdsOrderedByLine.Count, "hasMultipleSegments");
            // Find the out of order ranges associated with each out of order id (tracking their length in lines),
            //  then report, remove, and recalc until there are no remaining out of order ids associated with any of the remaining ranges.
            Dictionary<int, int> outOfOrderIdLineCountsByOutOfOrderId = [];
            for (int i = 0; i < segmentIdsOrderedByLine.Count; i++)
            {
                int id = segmentIdsOrderedByLine[i];
                // An id is out of order if a larger id precedes it or a smaller one follows, e.g.
                // [1, 4, 2, 3] marks 4, 2 and 3 but not 1.
                bool hasHigherIdBefore = segmentIdsOrderedByLine.Take(i).Any(s => id < s);
                bool hasLowerIdAfter = segmentIdsOrderedByLine.Skip(i + 1).Any(s => id > s);

                if (!hasHigherIdBefore && !hasLowerIdAfter) continue;

                PageLineRange kvpKey = segmentIdsByPageLineRange.Single(kv => kv.Value == id).Key;
                // The line count of each out-of-order range decides which one is reported first.
                int lineCount = lines.FindLineCount(kvpKey);
                outOfOrderIdLineCountsByOutOfOrderId.Add(id, lineCount);
            }

            do
            {
                // Picks the out-of-order id with the fewest lines; in the example, if 4 has the
                // fewest, reporting it can leave [1, 2, 3], which ends the loop with only 4
                // reported.
                int smallestOutOfOrderRangeId = outOfOrderIdLineCountsByOutOfOrderId.OrderBy(kv => kv.Value).First().Key;
                outOfOrderIdLineCountsByOutOfOrderId.Remove(smallestOutOfOrderRangeId);
                PageLineRange kvpKey = segmentIdsByPageLineRange.Single(kv => kv.Value == smallestOutOfOrderRangeId).Key;
                string descr = $"Media segment {smallestOutOfOrderRangeId} is assigned out of order.";
                AddProblems(TranscriptSyncProblem.SegmentOutOfRange, descr, kvpKey, lines, problems, segmentIdsByPageLineRange);
                // Order is rechecked from the dictionary after each report, so ids still marked
                // but now in order are not reported.
                segmentIdsOrderedByLine = (from s in (from pl in segmentIdsByPageLineRange orderby pl.Key select pl.Value) where 0 < s select s).ToList();
            } while (!segmentIdsOrderedByLine.IsOrdered());

            return problems;
        }

        /// <summary>
        /// Reports ranges mapped to a segment id larger than the highest id among the existing
        /// segments.
        /// </summary>
        private List<ITranscriptSyncProblemViewModel> FindLineSegmentMissingProblems(Dictionary<PageLineRange, int> segmentIdsByPageLineRange, IReadOnlyList<ITranscriptLineViewModel> lines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments)
        {
            List<ITranscriptSyncProblemViewModel> problems = [];

            // Sorted distinct ids of the existing segments; with none there is nothing to compare
            // against.
            List<int> allSegmentIdsMaybe = allSegments.Select(a => a.Segment.Id).Order().Distinct().ToList();
            if (0 == allSegmentIdsMaybe.Count) return problems;
            // Existing ids must run 1, 2, 3 and so on without gaps, so the last one is the
            // maximum.
            Guard.IsTrue(allSegmentIdsMaybe.IsSequential() && 1 == allSegmentIdsMaybe[0], "isConsecutiveFrom1");

            // Find the largest existing segment id
            int maxId = allSegmentIdsMaybe[allSegmentIdsMaybe.Count - 1];

            // Report any synched segment ids beyond the largest existing segment id
            foreach (var kv in segmentIdsByPageLineRange.Where(kv => maxId < kv.Value).ToDictionary())
            {
                // The loop enumerates a copy made by ToDictionary, so AddProblems may change
                // segmentIdsByPageLineRange during the loop; e.g. with segments 1..3, a range
                // mapped to 5 is reported as not existing.
                AddProblems(TranscriptSyncProblem.SegmentOutOfRange, "Media segment " + $"{kv.Value}" + " does not exist.", kv.Key, lines, problems, segmentIdsByPageLineRange);
            }
            return problems;
        }
    }
}
