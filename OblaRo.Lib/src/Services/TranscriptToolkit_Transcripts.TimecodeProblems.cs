/*
 * Finds transcript lines whose synced timecodes run backwards within each page-line range tied to
 * a segment barcode id, and returns them as TimecodeOutOfRange problems. Each range passes through
 * three phases that share one groups dictionary keyed by page-line range. First the lines are cut
 * into runs at every backwards timecode, then runs are split further where their time spans
 * overlap a neighbour. Last, the run with the fewest lines is flagged and removed, and neighbours
 * that now ascend are merged, until one run remains. Only synced lines carrying the range's
 * segment id take part in time comparisons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Autofac;
using Humanizer;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Scripting.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Services;

public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
    #region Syncing

    private List<ITranscriptSyncProblemViewModel> FindLineTimecodeSyncProblems (
        Dictionary<PageLineRange, int> segmentIdsByPageLineRange,
        IReadOnlyList<OblaRo.ViewModels.Designations.ITranscriptLineViewModel> lines
    )
    {
        var output = new List<ITranscriptSyncProblemViewModel>();

        // Each range starts with an empty groups dictionary and a last time of zero. The first and
        // last lines are indexed directly, so every range must yield at least one line.
        foreach (var pageLineRange in segmentIdsByPageLineRange.Keys) {
            var groupLines = lines.FindRange(pageLineRange);
            var segmentId = segmentIdsByPageLineRange[pageLineRange];
            var lastBeginTime = TimeSpan.Zero;
            var groups = new Dictionary<PageLineRange, List<ITranscriptLineViewModel>>();
            var firstPageLine = groupLines[0].Item.PageLine;
            var endPageLine = groupLines[^1].Item.PageLine;
            var rangeBegin = firstPageLine;
            var rangeEnd = firstPageLine;

            foreach (var line in groupLines) {
                var lineBegin = line.SyncInfo.VideoTimeRange.Begin;
                var isFromSegment = line.SyncInfo.SegmentBarcodeId == segmentId;
                var isEnd = line.Item.PageLine == endPageLine;
                // Unsynced lines and lines from another segment can never count as backwards.
                var lastBeginGtCurrent = isFromSegment && line.SyncInfo.IsSynched && lineBegin < lastBeginTime;
                // A backwards timecode closes the run before this line, and this line begins the
                // next one. At the last line the run also closes. It includes this line only when
                // the line is in order, so a final backwards line forms a group of its own.
                if (isEnd || lastBeginGtCurrent == true) {
                    if (isEnd == true && lastBeginGtCurrent == false) {
                        rangeEnd = line.Item.PageLine;
                    }
                    var rangeKey = new PageLineRange(rangeBegin, rangeEnd);
                    var rangeValue = groupLines.FindRange(rangeKey);
                    groups.Add(rangeKey, rangeValue);
                    rangeBegin = line.Item.PageLine;
                    if (isEnd == true && lastBeginGtCurrent == true) {
                        var lastKey = new PageLineRange(rangeBegin, rangeBegin);
                        groups.Add(lastKey, groupLines.FindRange(lastKey));
                    }
                }
                // The last time advances only on matching synced lines, so lines in between do not
                // reset the comparison.
                if (line.SyncInfo.IsSynched == true && isFromSegment == true) {
                    lastBeginTime = lineBegin;
                }
                rangeEnd = line.Item.PageLine;
            }

            var ranges = groups
                .Keys
                .OrderBy(e => e.Begin)
                .ToList();

            // Walks adjacent runs in page order and splits a run where its time span overlaps its
            // neighbour's.
            for (var i = 0; i < ranges.Count - 1; i += 1) {
                var rangeCurrent = ranges[i];
                Guard.IsTrue(groups.TryGetValue(rangeCurrent, out var groupCurrentLines), "hasKey", null, LogLevel.Error);
                var rangeNext = ranges[i + 1];
                var rangeExistingEntered = groups.TryGetValue(rangeNext, out var nextGroupLines);
                // After a split replaces entries in groups, a key in the list can be stale.
                // Dropping it and stepping i back retries the same current run against the range
                // that follows.
                if (rangeExistingEntered == false) {
                    ranges.RemoveAt(i + 1);
                    i -= 1;
                    continue;
                }

                var currentGroupFirstSegmentLine = groupCurrentLines.FirstOrDefault(g => g.IsSynched == true && g.SyncInfo.SegmentBarcodeId == segmentId);
                var currentGroupBeginTime = currentGroupFirstSegmentLine?.SyncInfo.VideoTimeRange.Begin;
                var currentGroupLastSegmentLine = groupCurrentLines.LastOrDefault(g => g.IsSynched == true && g.SyncInfo.SegmentBarcodeId == segmentId);
                var groupEndTime = currentGroupLastSegmentLine?.SyncInfo.VideoTimeRange.Begin;

                var nextGroupFirstSegmentLine = nextGroupLines.FirstOrDefault(g => g.IsSynched == true && g.SyncInfo.SegmentBarcodeId == segmentId);
                var nextGroupBeginTime = nextGroupFirstSegmentLine?.SyncInfo.VideoTimeRange.Begin;
                var nextGroupLastSegmentLine = nextGroupLines.LastOrDefault(g => g.IsSynched == true && g.SyncInfo.SegmentBarcodeId == segmentId);
                var nextGroupEndTime = nextGroupLastSegmentLine?.SyncInfo.VideoTimeRange.Begin;
                // Every comparison needs all four times, so a run with no synced segment line is
                // left unsplit.
                if (currentGroupBeginTime != null && groupEndTime != null && nextGroupBeginTime != null && nextGroupEndTime != null) {
                    if (TimeExtensions.IsBetween(nextGroupBeginTime.Value, currentGroupBeginTime.Value, groupEndTime.Value) == true) {
                        // [currentGroupBeginTime,{nextGroupBeginTime}],[groupEndTime],[{nextGroupEndTime}]
                        var newCurrentGroup = groupCurrentLines
                            .TakeWhile(l => l.IsSynched == false || l.SyncInfo.SegmentBarcodeId != segmentId || l.SyncInfo.VideoTimeRange.Begin < nextGroupBeginTime.Value)
                            .ToList();
                        var newNextGroup = groupCurrentLines.Skip(newCurrentGroup.Count).ToList();
                        // A split happens only when both halves are non-empty. After it, i is
                        // advanced past the inserted range.
                        if (newCurrentGroup.Count > 0 && newNextGroup.Count > 0) {
                            var newCurrentRange = new PageLineRange(newCurrentGroup[0].Item.PageLine, newCurrentGroup[^1].Item.PageLine);
                            var newNextRange = new PageLineRange(newNextGroup[0].Item.PageLine, newNextGroup[^1].Item.PageLine);
                            ranges[i] = newCurrentRange;
                            ranges.Insert(i + 1, newNextRange);
                            i += 1;
                            groups.Remove(rangeCurrent);
                            groups.Add(newCurrentRange, newCurrentGroup);
                            groups.Add(newNextRange, newNextGroup);
                        }
                    }
                    // Mirror case: the current run ends inside the next run's span, so the leading
                    // lines of the next run that come before that end time are split off.
                    if (TimeExtensions.IsBetween(groupEndTime.Value, nextGroupBeginTime.Value, nextGroupEndTime.Value) == true) {
                        // [currentGroupBeginTime],{[nextGroupBegin,groupEndTime],[nextGroupEndTime]}
                        var newNextGroup = nextGroupLines
                            .TakeWhile(l => l.IsSynched == false || l.SyncInfo.SegmentBarcodeId != segmentId || l.SyncInfo.VideoTimeRange.Begin < groupEndTime.Value)
                            .ToList();
                        var currentNextGroup = nextGroupLines.Skip(newNextGroup.Count).ToList();
                        if (newNextGroup.Count > 0 && currentNextGroup.Count > 0) {
                            var newNextRange = new PageLineRange(newNextGroup[0].Item.PageLine, newNextGroup[^1].Item.PageLine);
                            var newCurrentNextRange = new PageLineRange(currentNextGroup[0].Item.PageLine, currentNextGroup[^1].Item.PageLine);
                            ranges[i + 1] = newNextRange;
                            ranges.Insert(i + 2, newCurrentNextRange);
                            i += 1;
                            groups.Remove(rangeNext);
                            groups.Add(newNextRange, newNextGroup);
                            groups.Add(newCurrentNextRange, currentNextGroup);
                        }
                    }
                }
            }



            // Continuing the example with [1-2], [3-3] and [4-5], the single-line run [3-3] (time
            // 5) is flagged with a message of between 00:00:02.000 and 00:00:03.000. [1-2] and
            // [4-5] then merge into [1-5], which ends the loop.
            while (groups.Count > 1) {
                var smallestRangeEntry = groups
                    .OrderBy(e => e.Value.Count)
                    .First();

                // Picks the nearest run that ends before the flagged one and takes its last
                // matching synced line. When no run lies before, the default pair has a null
                // Value, so the result is null.
                var beforeList = groups
                    .OrderByDescending(e => e.Key.End)
                    .FirstOrDefault(e => e.Key.End < smallestRangeEntry.Key.Begin)
                    .Value
                    ?.LastOrDefault(l => l.IsSynched == true && l.SyncInfo.SegmentBarcodeId == segmentId);

                // Picks the nearest run that begins after the flagged one and takes its first
                // matching synced line.
                var afterList = groups
                    .OrderBy(e => e.Key.Begin)
                    .FirstOrDefault(e => e.Key.Begin > smallestRangeEntry.Key.End)
                    .Value
                    ?.FirstOrDefault(l => l.IsSynched == true && l.SyncInfo.SegmentBarcodeId == segmentId);


                var msg = string.Empty;
                // When both neighbours exist but are themselves out of order, no bound pair is
                // quoted and the generic message in the else branch is used.
                if (beforeList != null && afterList != null && beforeList.SyncInfo.VideoTimeRange.Begin <= afterList.SyncInfo.VideoTimeRange.Begin) {
                    msg = $"Timecode must fall between {beforeList.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff} and {afterList.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
                } else if (beforeList != null && afterList == null) {
                    msg = $"Timecode must fall after the previous synched time of {beforeList.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
                } else if (beforeList == null && afterList != null) {
                    msg = $"Timecode must fall before the next synched time of {afterList.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
                } else {
                    msg = $"Timecode must fall between adjacent synched lines.";
                }

                AddProblems(
                    TranscriptSyncProblem.TimecodeOutOfRange,
                    msg,
                    smallestRangeEntry.Value,
                    output
                );

                // Removing the flagged run is what lets the loop end, since each pass shrinks
                // groups by at least one.
                groups.Remove(smallestRangeEntry.Key);


                var tempRanges = groups
                    .Keys
                    .OrderBy (e => e.Begin) 
                    .ToList();

                // Merges adjacent runs whose times now ascend across their boundary.
                for (var i = 0; i < tempRanges.Count - 1; i += 1) {
                    var rangeCurrent = tempRanges[i];
                    var rangeNext = tempRanges[i + 1];
                    Guard.IsTrue(groups.TryGetValue(rangeCurrent, out var currentLines), "hasKey", null, LogLevel.Error);
                    var rangeExistingEntered = groups.TryGetValue(rangeNext, out var nextGroupLines);
                    if (rangeExistingEntered == false) {
                        tempRanges.RemoveAt(i + 1);
                        i -= 1;
                        continue;
                    }

                    var groupCurrentLastSegmentLine = currentLines.LastOrDefault(g => g.IsSynched == true && g.SyncInfo.SegmentBarcodeId == segmentId);

                    // The MaxValue and MinValue defaults make the comparison fail whenever either
                    // run has no matching synced line, so such runs are never merged.
                    var currentBeginTime = groupCurrentLastSegmentLine?.SyncInfo.VideoTimeRange.Begin ?? TimeSpan.MaxValue;
                    var nextGroupFirstSegmentLine = nextGroupLines.FirstOrDefault(g => g.IsSynched == true && g.SyncInfo.SegmentBarcodeId == segmentId);
                    var nextGroupBeginTime = nextGroupFirstSegmentLine?.SyncInfo.VideoTimeRange.Begin ?? TimeSpan.MinValue;
                    if (currentBeginTime < nextGroupBeginTime) {
                        var newRange = new PageLineRange(rangeCurrent.Begin, rangeNext.End);
                        tempRanges[i] = newRange;
                        // Stepping back compares the merged range with the run after it. The
                        // merged-away next key is still in the list and gets dropped by the
                        // stale-key branch.
                        i -= 1;

                        // remove common lines, one entry only.
                        groups.Remove(rangeCurrent);
                        groups.Remove(rangeNext);
                        groups.Add(newRange, [.. currentLines, .. nextGroupLines]);
                    }
                }

            }
        }

        // Empty when no ranges are given or when every range's matching timecodes already ascend.
        return output;
    }

    #endregion
}
