/*
 * Works out segment page-line limits for a transcript, flags sync problems on transcript lines,
 * finds which deposition segment holds a page line, and gathers a transcript's name, date and
 * format, asking through a dialog when needed. Maps from PageLineRange to segment barcode ID pass
 * through MergeAdjacentRanges and UpdateSegmentLimits, which writes the final ranges onto the
 * segment view models and the segment ID onto the lines in each range. AddProblems removes a
 * problem range from such a map and merges it again, and AssignProblems then puts the problems
 * onto lines through the main-thread dispatcher. Page-line lookups first take a hold on the case
 * with TryHold and release it when their using block ends. The explicit interface members pass
 * their arguments straight to same-named members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using MvvmCross.Presenters.Hints;

namespace OblaRo.Transcripts;


public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
    /// <summary>
    /// Edits the map in place: for every ID that owns several ranges, those ranges become one range
    /// from the smallest begin to the largest end. Example: ID 4 at 1:1–1:9 and 2:1–2:5 becomes
    /// 1:1–2:5, unless some range of another ID overlaps that span. In that case the ranges stay
    /// split.
    /// </summary>
    private static void MergeAdjacentRanges(Dictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRange)
    {
        // Merge adjacent segment ranges having the same segment barcode ID, to make sure they are truly moot, and removable.
        foreach (var segmentBarcodeId in segmentBarcodeIdsByPageLineRange.GroupBy(k => k.Value).Where(g => g.Count() > 1).Select(g => g.Key).ToList())
        {
            // The list of repeated IDs is built with ToList before the loop, so removing and
            // adding keys here does not disturb the enumeration.
            var ranges = segmentBarcodeIdsByPageLineRange.Where(k => k.Value == segmentBarcodeId).ToList();
            var mergedBegin = ranges.Min(r => r.Key.Begin);
            var mergedEnd = ranges.Max(r => r.Key.End);
            var mergedRange = new PageLineRange(mergedBegin, mergedEnd);
            // The merged span must not take in lines that belong to another ID. The old parts are
            // removed before the add, so a merged range equal to one of them does not cause a
            // duplicate key.
            if (!segmentBarcodeIdsByPageLineRange.Any(k => k.Value != segmentBarcodeId && k.Key.Overlaps(mergedRange)))
            {
                foreach (var r in ranges)
                    segmentBarcodeIdsByPageLineRange.Remove(r.Key);
                segmentBarcodeIdsByPageLineRange.Add(mergedRange, segmentBarcodeId);
            }
        }
    }

    /// <summary>
    /// Sets IsFirstInSegment on each line. It is true when the line's barcode ID is positive and
    /// differs from the last positive ID seen. Lines with an ID of zero or less do not reset that
    /// tracking, so the IDs 3,3,0,3 give true,false,false,false.
    /// </summary>
    private static void SetSegmentBegin(IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        if (lines.Count == 0)
            return;
        int idx = lines[0].LineIndex;
        // The comparison starts from the ID of the line just before the first one, found by
        // indexing the list with that line's LineIndex. At index 0 it starts at -1, so the first
        // positive ID always counts as a segment start.
        int prevSegmentId = idx > 0 ? lines[idx - 1].SyncInfo.SegmentBarcodeId : -1;
        foreach (var line in lines)
        {
            int curSegmentId = line.SyncInfo.SegmentBarcodeId;
            if (curSegmentId > 0 && curSegmentId != prevSegmentId)
            {
                line.IsFirstInSegment = true;
                prevSegmentId = curSegmentId;
            }
            else
                line.IsFirstInSegment = false;
        }
    }

    /// <summary>
    /// Changes the synched map in place and only reads the full map. The steps are: merge the
    /// ranges, make the first range start at the first line, move later begins back toward the
    /// earliest begin of the same ID in the full map, pull each end to the line before the next
    /// range, check that the ranges are contiguous, and then copy the ranges onto segments and
    /// their lines.
    /// </summary>
    private static void UpdateSegmentLimits(
        Dictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRangeSynched,
        Dictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRangeFull,
        IReadOnlyList<ITranscriptLineViewModel> lines, 
        IReadOnlyList<ITranscriptSegmentViewModel> segments)
    {
        if (lines.Count == 0 || segments.Count == 0)
            return;
        var firstLine = lines[0];
        var lastLine = lines[^1];

        MergeAdjacentRanges(segmentBarcodeIdsByPageLineRangeSynched);

        // This span, from the first line to the last, bounds every adjusted range.
        var fullRange = new PageLineRange(firstLine.Item.PageLine, lastLine.Item.PageLine);
        // When there are no synched ranges, the whole transcript is treated as one segment with ID
        // 1.
        if (segmentBarcodeIdsByPageLineRangeSynched.Count == 0)
            segmentBarcodeIdsByPageLineRangeSynched.Add(fullRange, 1);

        // Adjust segment limit BEGIN lines so that segment limits reported by server don't match it's internal limits due to DISCARDED lines
        var ranges = segmentBarcodeIdsByPageLineRangeSynched.Keys.OrderBy(r => r.Begin).ToList();
        for (int i = 0; i < ranges.Count; i++)
        {
            var range = ranges[i];
            int segmentId = segmentBarcodeIdsByPageLineRangeSynched[range];
            // The first range always begins at the transcript's first line, whatever begin it had.
            var begin = i == 0 ? fullRange.Begin : range.Begin;
            if (i > 0)
            {
                var prevRange = ranges[i - 1];
                var endOfPreviousSegment = prevRange.End;
                int idxOfPrevEndLine = lines.FindLineIndex(endOfPreviousSegment);
                // When the previous end is not found or is the final line, nextAfterLast stays at
                // this range's begin. The check below then can never pass, so the begin does not
                // move.
                var nextAfterLast = begin;
                if (idxOfPrevEndLine >= 0 && idxOfPrevEndLine < lines.Count - 1)
                    nextAfterLast = lines[idxOfPrevEndLine + 1].Item.PageLine;
                var segmentRanges = segmentBarcodeIdsByPageLineRangeFull
                    .Where(kv => kv.Value == segmentId).Select(kv => kv.Key).OrderBy(r => r.Begin).ToList();
                if (segmentRanges.Count > 0)
                {
                    var rangeBegin = segmentRanges[0].Begin;
                    // Example: the previous segment ends at 10:5, so the next line is 10:6. If
                    // this segment starts at 11:1 and its earliest full range starts at 10:8, the
                    // begin moves to 10:8. A start before 10:6 is refused.
                    if (rangeBegin >= nextAfterLast && rangeBegin < range.Begin) // Only allow change if it doesn't encroach on discarded lines
                        begin = rangeBegin;
                }
            }
            // The loop walks a copied key list, so replacing keys in the dictionary is allowed.
            // The new key keeps the old end.
            if (begin != range.Begin)
            {
                segmentBarcodeIdsByPageLineRangeSynched.Remove(range);
                segmentBarcodeIdsByPageLineRangeSynched.Add(new PageLineRange(begin, range.End), segmentId);
            }
        }

        // Adjust segment limit END lines so that segment limits reported by server don't match it's internal limits due to DISCARDED lines
        ranges.Clear();
        ranges.AddRange(segmentBarcodeIdsByPageLineRangeSynched.Keys.OrderBy(r => r.Begin));
        for (int i = 0; i < ranges.Count; i++)
        {
            var range = ranges[i];
            int segmentId = segmentBarcodeIdsByPageLineRangeSynched[range];
            // The last range runs to the transcript's last line. Every other range ends on the
            // line just before the next range begins. If that begin is not found or is the first
            // line, the end also falls back to the last line.
            var end = fullRange.End;
            if (i < ranges.Count - 1) // Not last?
            {
                var nextRange = ranges[i + 1];
                var nextBegin = nextRange.Begin;
                int idxOfNextBeginLine = lines.FindLineIndex(nextBegin);
                if (idxOfNextBeginLine > 0 )
                    end = lines[idxOfNextBeginLine - 1].Item.PageLine;
            }
            if (end != range.End)
            {
                segmentBarcodeIdsByPageLineRangeSynched.Remove(range);
                segmentBarcodeIdsByPageLineRangeSynched.Add(new PageLineRange(range.Begin, end), segmentId);
            }
        }

        // Finally, assign the page line range to each segment and the segment to its lines.
        ranges.Clear();
        ranges.AddRange(segmentBarcodeIdsByPageLineRangeSynched.Keys.OrderBy(r => r.Begin));
        // Guard requires ranges in begin order to tile the lines with no gaps: the first range
        // starts at index 0, each later range starts right after the previous end, and no range
        // ends before it begins. Lines after the last range are not checked.
        int idx = 0;
        foreach (PageLineRange range in ranges)
        {
            int rangeBeginLineIdx = lines.FindLineIndex(range.Begin);
            Guard.IsTrue(rangeBeginLineIdx == idx, "isExpectedIndex");
            int rangeEndLineIdx = lines.FindLineIndex(range.End);
            Guard.IsTrue(rangeEndLineIdx >= rangeBeginLineIdx, "isEndValid");
            idx = rangeEndLineIdx + 1;
        }
        foreach (var segment in segments)
        {
            int segmentId = segment.Item.Limit.SegmentBarcodeId;
            // A segment whose ID has no range gets the default key. When that key reports IsEmpty,
            // the segment's times are set to zero and no lines are changed.
            var pgLnRange = segmentBarcodeIdsByPageLineRangeSynched.FirstOrDefault(k => k.Value == segmentId).Key;
            segment.PageLineRange = pgLnRange;
            segment.Item.Limit.PageLineRange = pgLnRange;
            if (pgLnRange.IsEmpty)
            {
                segment.Item.Limit.StartTime = TimeSpan.Zero;
                segment.Item.Limit.StopTime = TimeSpan.Zero;
                continue;
            }
            // Every line inside the segment's range is stamped with the segment ID, passing
            // default as the second argument of WithSegment.
            var linesInSegment = lines.FindRange(pgLnRange);
            foreach (var line in linesInSegment)
                line.SyncInfo = line.SyncInfo.WithSegment(segmentId, default);
        }
    }

    /// <summary>
    /// The problem covers the span from the first given line to the last.
    /// </summary>
    private void AddProblems(TranscriptSyncProblem problem, string message,
        IReadOnlyList<ITranscriptLineViewModel> lines,
        List<ITranscriptSyncProblemViewModel> problems,
        Dictionary<PageLineRange, int>? segmentIdsByPageLineRange = null)
    {
        if (lines.Count == 0)
            return;
        var range = new PageLineRange(lines[0].Item.PageLine, lines[^1].Item.PageLine);
        AddProblems(problem, message, range, lines, problems, segmentIdsByPageLineRange);
    }

    /// <summary>
    /// The problem is recorded even when the lines do not match the range exactly. An empty line
    /// list or an empty range records nothing.
    /// </summary>
    private void AddProblems(TranscriptSyncProblem problem, string message,
        PageLineRange range, IReadOnlyList<ITranscriptLineViewModel> lines,
        List<ITranscriptSyncProblemViewModel> problems,
        Dictionary<PageLineRange, int>? segmentIdsByPageLineRange = null)
    {
        if (lines.Count == 0 || range.IsEmpty)
            return;
        // The lines are cut down to the range only when their first and last page lines differ
        // from its bounds.
        if (lines[0].Item.PageLine != range.Begin || lines[^1].Item.PageLine != range.End)
        {
            lines = lines.FindRange(range);
        }
        var problemModel = CreateSyncProblemModel(problem, message, lines, range);
        problems.Add(problemModel);
        // Removing the flagged range and merging again joins same-ID ranges that only this range
        // kept apart. Example: ID 2 at 1:1–1:5 and 1:9–2:3, with ID 3 at 1:6–1:8 flagged, leaves
        // ID 2 at 1:1–2:3.
        segmentIdsByPageLineRange?.Remove(range);
        if (segmentIdsByPageLineRange != null)
            MergeAdjacentRanges(segmentIdsByPageLineRange);
    }

    /// <summary>
    /// Replaces the problems on the given lines with newProblems, then refills newProblems from
    /// what the lines actually carry.
    /// </summary>
    private async Task AssignProblems(List<ITranscriptSyncProblemViewModel> newProblems, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        newProblems.Sort((x, y) => x.Range.BeginPgLn.CompareTo(y.Range.BeginPgLn));
        // Each problem's line list is taken before the dispatch, and the dispatched work applies
        // problems in order of their begin page line.
        var linesByProblem = newProblems.ToDictionary(p => p, p => p.Lines);

        // The line updates run through the main-thread dispatcher. They are awaited, so the
        // rebuild below sees them.
        await OblaRoContext.MainThreadDispatcher.InvokeAsync(
            () =>
            {
                foreach (var line in lines)
                {
                    if (line.SyncInfo.Problems.Count > 0)
                        line.SyncInfo = line.SyncInfo.WithoutProblems();
                }
                foreach (var probLines in linesByProblem)
                {
                    foreach (var line in probLines.Value)
                    {
                        line.SyncInfo = line.SyncInfo.WithProblems(line.SyncInfo.Problems.Append(probLines.Key).ToReadOnly());
                    }
                }
            });

        // The rebuilt list keeps only problems attached to the given lines, in line order. Dedupe
        // drops a problem that covers several lines after its first entry.
        newProblems.Clear();

        foreach (var line in lines)
        {
            if (line.SyncInfo.HasProblems)
                newProblems.AddRange(line.SyncInfo.Problems);
        }
        newProblems.Dedupe();
    }

    /// <summary>
    /// Matches the first transcript line's VideoId against each child segment's SegmentBarcodeId,
    /// after loading the deposition's children. It returns null for an empty line list or when no
    /// segment matches.
    /// </summary>
    public async Task<DepositionSegment?> GetFirstSegment(Deposition deposition, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadContext repo)
    {
        if (transcriptLines.Count == 0)
            return null;
        var firstTranscriptVideoId = transcriptLines[0].VideoId;
        await deposition.LoadChildren(repo);
        var segment = deposition.Children.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == firstTranscriptVideoId);
        if (segment != null)
            await segment.LoadChildren(repo);
        return segment;
    }

    public async Task<DepositionSegment?> FindSegment(PageLine pageLine, Deposition deposition, IRepositoryReadContext repo)
    {
        // The page-line search itself is done by the synchronous overload below.
        var segments = await deposition!.GetChildren(repo, false);
        return FindSegment(pageLine, segments);
    }

    public DepositionSegment? FindSegment(PageLine pageLine, IReadOnlyList<DepositionSegment> segments)

    {
        // Without a hold on the case, the search gives up and returns null.
        if (!OblaRoContext.Case.TryHold(out var holder))
            return null;
        using (holder)
        {
            var depositions = segments.SelectDistinctToArray(s => s.Parent);
            foreach (var deposition in depositions)
            {
                // A null parent, a deposition without transcript lines, or a page line missing
                // from its lines ends the whole search with null. The search does not go on to the
                // next deposition.
                if (deposition is null || !deposition.TryGetTranscriptLines(out var lines))
                    return null;
                int idx = lines.FindLineIndex(pageLine);
                if (idx < 0)
                    return null;
                var line = lines[idx];
                // The segment must belong to an equivalent deposition and have a barcode ID equal
                // to the VideoId of the line found.
                var result = segments.FirstOrDefault(s => s.Parent?.IsEquivalent(deposition) == true && s.Limit?.SegmentBarcodeId == line.VideoId);
                if (result is not null)
                    return result;
            }

            return null;
        }
    }


    /// <summary>
    /// Succeeds only when both ends of the range are transcript lines of the same segment. It then
    /// gives the span from the first line's video start to the last line's video stop, plus the
    /// longest single line duration in between.
    /// </summary>
    public bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime)
    {
        maxLineTime = TimeSpan.Zero;
        timeRange = TimeRange.Empty;
        if (!OblaRoContext.Case.TryHold(out var holder))
            return false;

        using (holder)
        {
            if (!deposition.TryGetTranscriptLines( out var lines))
                return false;
            int idx1 = lines.FindLineIndex(pageLineRange.Begin);
            int idx2 = lines.FindLineIndex(pageLineRange.End);
            if (idx1 < 0 || idx2 < 0)
                return false;
            var segment1 = FindSegment(pageLineRange.Begin, deposition.Children.ReadOnly);
            var segment2 = FindSegment(pageLineRange.End, deposition.Children.ReadOnly);
            // Two null lookups are the same reference, so a range outside any segment still passes
            // this check.
            if (!ReferenceEquals(segment1, segment2))
                return false;
            for (int i = idx1; i <= idx2; i++)
            {
                var duration = lines[i].Duration;
                if (duration > maxLineTime)
                    maxLineTime = duration;
            }

            timeRange = new(lines[idx1].VideoStartTime, lines[idx2].VideoStopTime);
            return true;
        }
    }

    #region Get transcript info

    /// <summary>
    /// Returns null when the dialog is cancelled. Its last flag tells whether the server copy
    /// should be replaced.
    /// </summary>
    public async Task<TranscriptInfo?> GetTranscriptInfo(string? firstName, string? lastName, DateTime? date, string depoId,
        bool? isNonDepoTranscript, string transcriptPath, int? linesPerPage, ShowUserPrompt prompt)
    {
        if (date == DateTime.MinValue)
            date = null;

        // An underscore counts as no name, the same as a blank.
        bool nameGiven1 = !string.IsNullOrWhiteSpace(firstName) && firstName != "_";
        bool nameGiven2 = !string.IsNullOrWhiteSpace(lastName) && lastName != "_";
        bool nameGiven = nameGiven1 && nameGiven2;
        bool dateGiven = date.HasValue;
        // Despite its name, this depends only on names: both names for a regular transcript, or
        // the last name alone for a non-deposition transcript.
        bool nameOrDateGiven = (isNonDepoTranscript == true && nameGiven2) ||  (nameGiven1 && nameGiven2);

        bool hasFormat = linesPerPage.HasValue;
        linesPerPage ??= Constants.TranscriptLinesPerPageDefault;

        int maxLineLength = Constants.TranscriptMaxLineLengthDefault;
        // When prompting is not forced and the names are enough, the given values are used without
        // parsing, and the replace flag is false.
        if (!(prompt == ShowUserPrompt.Always) &&
            nameOrDateGiven) // first and last name are provided (for a regular transcript), or last name is provided (for non-deposition transcript)
        {
            return isNonDepoTranscript.GetValueOrDefault()
                ? new TranscriptInfo(lastName!, date, linesPerPage.Value, maxLineLength, false)
                : new TranscriptInfo(firstName!, lastName!, date, linesPerPage.Value, maxLineLength, false);
        }

        var fileName = System.IO.Path.GetFileName(transcriptPath);
        // The name and date are parsed from the file name without its extension, with the given
        // date passed along.
        GetDeponentNameAndDate(System.IO.Path.GetFileNameWithoutExtension(fileName), date, out var nameFirst, out var nameLast, out var nonDepoName, out var parsedDate);

        // In Never mode, gaps are filled from the parsed values and a regular-transcript result
        // with the replace flag set is always returned.
        if (prompt == ShowUserPrompt.Never)
        {
            if (!nameGiven1) firstName = nameFirst;
            if (!nameGiven2) lastName = nameLast;
            if (!dateGiven) date = parsedDate;

            return new TranscriptInfo(firstName!, lastName!, date, linesPerPage.Value, maxLineLength, true);
        }
        var vm = CreateEditTranscriptInfoDialog();
        vm.Path = fileName;
        vm.IsNonDepoTranscript = isNonDepoTranscript.GetValueOrDefault(); ;
        vm.NonDepoTranscriptName = nonDepoName ?? depoId;
        // The given names are kept only when both are present. Otherwise the parsed name is used,
        // falling back to the given one.
        vm.DeponentFirstName = nameGiven ? firstName : nameFirst ?? firstName;
        vm.DeponentLastName = nameGiven ? lastName : nameLast ?? lastName;
        vm.Date = dateGiven ? date!.Value : parsedDate;
        // Lines per page can be edited only when the caller did not supply it. The default is used
        // as the starting value.
        vm.CanEditFormat = !hasFormat;
        vm.LinesPerPage = linesPerPage.Value;
        vm.MaxLineLength = maxLineLength;

        if (await vm.ShowDialog() != DialogResult.Yes)
            return null;

        // The server copy is replaced for a non-deposition transcript, for any change to the date
        // or names, or when no format was supplied.
        bool replaceOnServer = vm.IsNonDepoTranscript || vm.Date != date || vm.DeponentFirstName != firstName ||
                               vm.DeponentLastName != lastName || !hasFormat;
        if (vm.IsNonDepoTranscript)
            return new TranscriptInfo(vm.NonDepoTranscriptName!, vm.Date, vm.LinesPerPage, vm.MaxLineLength, replaceOnServer);

        return new TranscriptInfo(vm.DeponentFirstName!, vm.DeponentLastName!, vm.Date, vm.LinesPerPage, vm.MaxLineLength, replaceOnServer);
    }
    #endregion

    #region Parse line prefix

    /// <summary>
    /// This and the member below expose the prefix and seconds parsers through the interface.
    /// </summary>
    bool ITranscriptToolkit.TryParsePrefixAndText(string? transcriptLine, out string? prefix, out string? textWithoutPrefix)
    {
        return TryParsePrefixAndText(transcriptLine, out prefix, out textWithoutPrefix);
    }

    bool ITranscriptToolkit.TryParseSeconds(string time, out TimeSpan t)
    {
        return TryParseSeconds(time, out t);
    }
    #endregion

    #region Names

    /// <summary>
    /// These name helpers pass their arguments unchanged to the class members of the same name.
    /// </summary>
    Task<string?> ITranscriptToolkit.GetFirstAvailableName(string name, IRepositoryReadContext repo) => GetFirstAvailableName(name, repo);

    string? ITranscriptToolkit.GetLastFirstInitials(string? name, string afterEach, bool isLastNameFirst)
    {
        return GetLastFirstInitials(name, afterEach, isLastNameFirst);
    }

    string? ITranscriptToolkit.GetFirstInitialLastName(string? name, bool isLastNameFirst)
    {
        return GetFirstInitialLastName(name, isLastNameFirst);
    }

    string[] ITranscriptToolkit.SplitToFirstLastName(string? name, bool isLastNameFirst)
    {
        return SplitToFirstLastName(name, isLastNameFirst);
    }

    string ITranscriptToolkit.JoinName(string firstName, string lastName, bool lastBeforeFirst)
    {
        return JoinName(firstName, lastName, lastBeforeFirst);
    }
    #endregion


    #region Transcript file name timestamp
    /// <summary>
    /// Both date-parsing overloads forward directly. The longer one also reports whether a time and
    /// a date part were found.
    /// </summary>
    bool ITranscriptToolkit.TryParseTranscriptDate(string str, out DateTime date) => TryParseTranscriptDate(str, out date);

    bool ITranscriptToolkit.TryParseTranscriptDate(string str, out DateTime date, out bool hasTime, out bool hasDate)
    => TryParseTranscriptDate(str, out date, out hasTime, out hasDate);
    #endregion

    /// <summary>
    /// Forwards name and date extraction. GetTranscriptInfo calls the same member with the file
    /// name and the given date.
    /// </summary>
    void ITranscriptToolkit.GetDeponentNameAndDate(string transcriptName, DateTime? transcriptDate,
        out string firstName, out string lastName, out string nonDepoName, out DateTime date)
    {
        GetDeponentNameAndDate(transcriptName, transcriptDate, out firstName, out lastName, out nonDepoName, out date);
    }

}
