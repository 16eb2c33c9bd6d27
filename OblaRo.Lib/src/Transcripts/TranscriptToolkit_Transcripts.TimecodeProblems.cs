/*
 * Finds transcript lines whose video timecodes run out of order within their segment and returns
 * them as sync problems. Each page-line range is handled on its own. First its lines are cut into
 * runs at every backward time jump. Next, runs whose time spans overlap a neighbour are split.
 * Then the smallest remaining run is reported, and neighbours whose times now ascend are merged,
 * repeating until one run is left. Only lines that are synced and carry the range's segment id
 * take part in time comparisons; other lines simply stay in whichever run holds them.
 */
using System.Collections.Frozen;
using System.Web;
using Humanizer;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Web.Contracts;

namespace OblaRo.Transcripts
{
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
    {
	    /// <summary>
	    /// Keys map page-line ranges to the segment barcode id their lines are checked against; the
	    /// returned list collects problems from every range.
	    /// </summary>
	    private List<ITranscriptSyncProblemViewModel> FindLineTimecodeSyncProblems(Dictionary<PageLineRange, int> segmentIdsByPageLineRange, IReadOnlyList<ITranscriptLineViewModel> lines)
	    {
		    var syncProblems = new List<ITranscriptSyncProblemViewModel>();

		    foreach (var pageLineRange in segmentIdsByPageLineRange.Keys)
		    {
			    // The range must yield at least one line, since the first and last lines are
			    // indexed directly below.
			    var pageLineGroupLines = lines.FindRange(pageLineRange);
			    var segmentId = segmentIdsByPageLineRange[pageLineRange];
			    // Starting at zero means the first synced line can only start a new run if its
			    // time is negative.
			    var lastSyncedTime = TimeSpan.Zero;
			    var orderedPageLineRangeLineGroups = new Dictionary<PageLineRange, List<ITranscriptLineViewModel>>();

			    var groupBeginPageLine = pageLineGroupLines[0].Item.PageLine;
			    var nextGroupEndPageLine = pageLineGroupLines[^1].Item.PageLine;
			    var groupBeginLine = groupBeginPageLine;
			    var groupEndLine = groupBeginPageLine;

			    foreach (var line in pageLineGroupLines)
			    {
				    var lineTime = line.SyncInfo.VideoTimeRange.Begin;
				    var isCurrentGroupSegment = line.SyncInfo.SegmentBarcodeId == segmentId;
				    var isEndOfGroup = line.Item.PageLine == nextGroupEndPageLine;
				    // A backward jump counts only between synced lines of this range's segment;
				    // lines from other segments or unsynced lines never split a run.
				    var isOlderThanPrevious = isCurrentGroupSegment && line.SyncInfo.IsSynced && lineTime < lastSyncedTime;

				    if (isEndOfGroup || isOlderThanPrevious)
				    {
					    // When the last line is itself out of order, the current run closes before
					    // it. That line then forms a run of its own.
					    if (isEndOfGroup && !isOlderThanPrevious)
					    {
						    groupEndLine = line.Item.PageLine;
					    }

					    var range = new PageLineRange(groupBeginLine, groupEndLine);
					    var groupLines = pageLineGroupLines.FindRange(range);
					    orderedPageLineRangeLineGroups.Add(range, groupLines);

					    // The new run starts at the current line, because groupEndLine is only
					    // moved to the current line at the bottom of the loop and so still points
					    // one line back here.
					    groupBeginLine = line.Item.PageLine;

					    if (isEndOfGroup && isOlderThanPrevious)
					    {
						    var lastRange = new PageLineRange(line.Item.PageLine, line.Item.PageLine);
						    orderedPageLineRangeLineGroups.Add(lastRange, pageLineGroupLines.FindRange(lastRange));
					    }
				    }

				    if (line.SyncInfo.IsSynced && isCurrentGroupSegment)
				    {
					    lastSyncedTime = lineTime;
				    }

				    groupEndLine = line.Item.PageLine;
			    }

			    // Second pass: adjacent runs in page order are split where one run's time span
			    // reaches into its neighbour's.
			    var orderedRanges = orderedPageLineRangeLineGroups.Keys.OrderBy(k => k.Begin).ToList();
			    for (int i = 0; i < orderedRanges.Count - 1; i++)
			    {
				    var currentRange = orderedRanges[i];
				    var nextRange = orderedRanges[i + 1];

				    Guard.IsTrue(orderedPageLineRangeLineGroups.TryGetValue(currentRange, out var currentGroup), "hasKey");

				    // A range listed here but no longer a dictionary key is dropped, and i is held
				    // so the current run is compared with the one after it.
				    if (!orderedPageLineRangeLineGroups.TryGetValue(nextRange, out var nextGroup))
				    {
					    orderedRanges.RemoveAt(i + 1);
					    i--;
					    continue;
				    }

				    // Times come from the first and last synced lines of the segment; a run with
				    // none yields null, and the split checks are skipped for that pair.
				    var groupBeginTime = currentGroup.FirstOrDefault(g => g.IsSynced && g.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;
				    var groupEndTime = currentGroup.LastOrDefault(g => g.IsSynced && g.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;

				    var nextGroupBeginTime = nextGroup.FirstOrDefault(g => g.IsSynced && g.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;
				    var nextGroupEndTime = nextGroup.LastOrDefault(g => g.IsSynced && g.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin;

				    if (groupBeginTime.HasValue && groupEndTime.HasValue && nextGroupBeginTime.HasValue && nextGroupEndTime.HasValue)
				    {
					    if (nextGroupBeginTime.Value.IsBetween(groupBeginTime.Value, groupEndTime.Value))
					    {
						    // The current run is cut at its first synced segment line whose time
						    // is not below the next run's start. For example, with times 10, 20,
						    // 30 and a next run starting at 25, the lines timed 10 and 20 stay and
						    // the line timed 30 becomes a new run.
						    var modifiedGroup = currentGroup.TakeWhile(l => !l.IsSynced || l.SyncInfo.SegmentBarcodeId != segmentId || l.SyncInfo.VideoTimeRange.Begin < nextGroupBeginTime.Value).ToList();
						    var newGroup = currentGroup.Skip(modifiedGroup.Count).ToList();

						    if (modifiedGroup.Count > 0 && newGroup.Count > 0)
						    {
							    var modifiedRange = new PageLineRange(modifiedGroup[0].Item.PageLine, modifiedGroup[^1].Item.PageLine);
							    var newRange = new PageLineRange(newGroup[0].Item.PageLine, newGroup[^1].Item.PageLine);

							    orderedRanges[i] = modifiedRange;
							    orderedRanges.Insert(i + 1, newRange);
							    // Steps past the inserted run so the loop moves on to the original
							    // next run.
							    i++;

							    orderedPageLineRangeLineGroups.Remove(currentRange);
							    orderedPageLineRangeLineGroups.Add(modifiedRange, modifiedGroup);
							    orderedPageLineRangeLineGroups.Add(newRange, newGroup);
						    }
					    }

					    // Mirrors the split above: the next run is cut at its first synced segment
					    // line whose time is not below the current run's end time.
					    if (groupEndTime.Value.IsBetween(nextGroupBeginTime.Value, nextGroupEndTime.Value))
					    {
						    var modifiedGroup = nextGroup.TakeWhile(l => !l.IsSynced || l.SyncInfo.SegmentBarcodeId != segmentId || l.SyncInfo.VideoTimeRange.Begin < groupEndTime.Value).ToList();
						    var newGroup = nextGroup.Skip(modifiedGroup.Count).ToList();

						    if (modifiedGroup.Count > 0 && newGroup.Count > 0)
						    {
							    var modifiedRange = new PageLineRange(modifiedGroup[0].Item.PageLine, modifiedGroup[^1].Item.PageLine);
							    var newRange = new PageLineRange(newGroup[0].Item.PageLine, newGroup[^1].Item.PageLine);

							    orderedRanges[i + 1] = modifiedRange;
							    orderedRanges.Insert(i + 2, newRange);
							    i++;

							    orderedPageLineRangeLineGroups.Remove(nextRange);
							    orderedPageLineRangeLineGroups.Add(modifiedRange, modifiedGroup);
							    orderedPageLineRangeLineGroups.Add(newRange, newGroup);
						    }
					    }
				    }
			    }

			    // Third pass: the smallest run is assumed to be the one in error, so it is
			    // reported and removed, and this repeats until a single run is left.
			    while (orderedPageLineRangeLineGroups.Count > 1)
			    {
				    var smallestRangeEntry = orderedPageLineRangeLineGroups.OrderBy(e => e.Value.Count).First();

				    // The preceding run is the one ending closest before the smallest run begins,
				    // and the following run is the one starting closest after it ends.
				    var previousRangeLines = orderedPageLineRangeLineGroups.OrderByDescending(e => e.Key.End)
					    .FirstOrDefault(e => e.Key.End < smallestRangeEntry.Key.Begin).Value;

				    var minimumValueBefore = previousRangeLines?.LastOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId);
				    var nextRangeLines = orderedPageLineRangeLineGroups.OrderBy(e => e.Key.Begin)
					    .FirstOrDefault(e => e.Key.Begin > smallestRangeEntry.Key.End).Value;

				    var maximumValueAfter = nextRangeLines?.FirstOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId);

				    var problemDetails = string.Empty;
				    // With a previous last time of 00:00:20 and a following first time of
				    // 00:00:30, the message asks for a timecode between those two values.
				    if (minimumValueBefore != null && maximumValueAfter != null && minimumValueBefore.SyncInfo.VideoTimeRange.Begin <= maximumValueAfter.SyncInfo.VideoTimeRange.Begin)
				    {
					    problemDetails = $"Timecode must fall between {minimumValueBefore.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff} and {maximumValueAfter.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
				    }
				    else if (minimumValueBefore != null && maximumValueAfter == null)
				    {
					    problemDetails = $"Timecode must fall after the previous synced time of {minimumValueBefore.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
				    }
				    else if (minimumValueBefore == null && maximumValueAfter != null)
				    {
					    problemDetails = $"Timecode must fall before the next synced time of {maximumValueAfter.SyncInfo.VideoTimeRange.Begin:hh\\:mm\\:ss\\.fff}.";
				    }
				    else
				    {
					    // Also reached when both neighbours exist but the earlier time is greater
					    // than the later one.
					    problemDetails = "Timecode must fall between adjacent synced lines.";
				    }

				    this.AddProblems(TranscriptSyncProblem.TimecodeOutOfRange, problemDetails, smallestRangeEntry.Value, syncProblems);
				    orderedPageLineRangeLineGroups.Remove(smallestRangeEntry.Key);

				    // After a removal, neighbours that now ascend are joined so that they are not
				    // reported separately later.
				    var closestOrderedRanges = orderedPageLineRangeLineGroups.Keys.OrderBy(k => k.Begin).ToList();
				    for (int i = 0; i < closestOrderedRanges.Count - 1; i++)
				    {
					    var currentRange = closestOrderedRanges[i];
					    var nextRange = closestOrderedRanges[i + 1];

					    Guard.IsTrue(orderedPageLineRangeLineGroups.TryGetValue(currentRange, out var currentGroup), "hasKey");

					    if (!orderedPageLineRangeLineGroups.TryGetValue(nextRange, out var nextGroup))
					    {
						    closestOrderedRanges.RemoveAt(i + 1);
						    i--;
						    continue;
					    }

					    // The MaxValue and MinValue fallbacks make the comparison false, so a run
					    // without a synced segment line never merges.
					    var currentGroupEndValue = currentGroup.LastOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin ?? TimeSpan.MaxValue;
					    var nextGroupBeginValue = nextGroup.FirstOrDefault(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == segmentId)?.SyncInfo.VideoTimeRange.Begin ?? TimeSpan.MinValue;

					    if (currentGroupEndValue < nextGroupBeginValue)
					    {
						    var joinedRange = new PageLineRange(currentRange.Begin, nextRange.End);
						    closestOrderedRanges[i] = joinedRange;
						    // Stepping back compares the joined run with the run after it; the
						    // stale next range is still in the list and is dropped by the key
						    // check above.
						    i--;

						    orderedPageLineRangeLineGroups.Remove(currentRange);
						    orderedPageLineRangeLineGroups.Remove(nextRange);

						    orderedPageLineRangeLineGroups.Add(joinedRange, currentGroup.Concat(nextGroup).ToList());
					    }
				    }
			    }
		    }

		    return syncProblems;
	    }
	}
}
