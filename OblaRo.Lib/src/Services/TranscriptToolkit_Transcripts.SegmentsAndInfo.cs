/*
 * Splits transcript lines into video segments and records sync problems against those lines.
 * UpdateSegmentLimits merges the synched page-line ranges per barcode id, widens their begins and
 * ends until they tile the lines without gaps, then writes each range to its segment and tags the
 * covered lines with the barcode id. AddProblems removes a problem's range from a range dictionary
 * and re-merges what remains. AssignProblems then attaches the problems to lines on the
 * main-thread dispatcher. The lookup methods hold the case context while they resolve page lines
 * to deposition segments and video time.
 */
using System.Runtime.InteropServices;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Services
{
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
    {
        #region Methods

        /// <summary>
        /// Replaces all ranges that share a barcode id with one enclosing range, but only when no
        /// range with another id overlaps it. For example, 1:1–1:5→7 and 2:3–2:9→7 become
        /// 1:1–2:9→7, unless some range →8 lies between them, in which case both are kept. The id
        /// list is materialized up front because the dictionary is changed inside the loop.
        /// </summary>
        private static void MergeAdjacentRanges(
            Dictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRange)
        {
            // Merge duplicate barcode ids
            foreach (var id in segmentBarcodeIdsByPageLineRange
                .GroupBy(k => k.Value)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList())
            {
                // Get all ranges with the barcode id
                var pageLineRanges = segmentBarcodeIdsByPageLineRange
                    .Where(k => k.Value == id)
                    .ToList();

                // Create an enclosing range
                var range = new PageLineRange(
                    pageLineRanges.Min(r => r.Key.Begin),
                    pageLineRanges.Max(r => r.Key.End));

                // Only unify ids if no other id would overlap
                var overlaps = segmentBarcodeIdsByPageLineRange
                    .Any(k => k.Value != id && k.Key.Overlaps(range));

                if (!overlaps)
                {
                    // The old keys are removed before the enclosing range is added, because the
                    // enclosing range may equal one of them and Add would reject a duplicate key.
                    foreach (var kv in pageLineRanges)
                        segmentBarcodeIdsByPageLineRange.Remove(kv.Key);

                    segmentBarcodeIdsByPageLineRange.Add(range, id);
                }
            }
        }

        /// <summary>
        /// Sets IsFirstInSegment on each line whose positive barcode id differs from the last
        /// positive id seen. Ids of zero or below never start a segment and do not reset the
        /// tracking. For example, ids 3,3,0,3,5 give true,false,false,false,true.
        /// </summary>
        private static void SetSegmentBegin(
            IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            if (lines.Count == 0)
                return;

            int firstIndex = lines[0].LineIndex;

            // The id is seeded from the entry before the first line's LineIndex, so a segment
            // continuing from earlier lines is not marked as starting again; -1 matches no
            // positive id.
            int lastSegmentId = (firstIndex > 0)
                ? lines[firstIndex - 1].SyncInfo.SegmentBarcodeId
                : -1;

            foreach (var line in lines)
            {
                int segmentId = line.SyncInfo.SegmentBarcodeId;

                if (segmentId > 0 && segmentId != lastSegmentId)
                {
                    line.IsFirstInSegment = true;
                    lastSegmentId = segmentId;
                }
                else
                {
                    line.IsFirstInSegment = false;
                }
            }
        }

        /// <summary>
        /// Rewrites the synched range dictionary so its ranges cover every line in order without
        /// gaps, then copies each range onto its segment. Both the view model and the item limit
        /// receive the range. Lines inside a range are re-tagged with its barcode id. The full
        /// dictionary is only read, to let a range's begin move earlier.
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
            var lastLine = lines[lines.Count - 1];

            // Merging comes first so that each barcode id has one range before the begins and ends
            // are adjusted.
            MergeAdjacentRanges(segmentBarcodeIdsByPageLineRangeSynched);

            var allRange = new PageLineRange(firstLine.Item.PageLine, lastLine.Item.PageLine);

            // Place all synched lines in same segment if synched lines is empty
            if (segmentBarcodeIdsByPageLineRangeSynched.Count == 0)
                segmentBarcodeIdsByPageLineRangeSynched.Add(allRange, 1);

            // This list is a sorted snapshot of the keys; the dictionary is edited while the
            // snapshot is walked, so it is re-read after each pass.
            var ranges = segmentBarcodeIdsByPageLineRangeSynched.Keys.Order().ToList();

            // Fix begin range
            for (int i = 0; i < ranges.Count; ++i)
            {
                var range = ranges[i];
                var barcodeId = segmentBarcodeIdsByPageLineRangeSynched[range];
                // The first range is stretched back to the first line, so lines before any synched
                // line still belong to a segment.
                var begin = (i == 0) ? allRange.Begin : range.Begin;

                // Check to see if beginning of segment can move
                if (i > 0)
                {
                    // lineAfterLast is the line just after the previous range. If that range's end
                    // is not found, or is the final line, it falls back to this range's own begin,
                    // and the begin can then not move.
                    var lastPageLine = ranges[i - 1].End;
                    int lastIndex = lines.FindLineIndex(lastPageLine);
                    var lineAfterLast = begin;

                    if (lastIndex >= 0 && lastIndex < lines.Count - 1)
                        lineAfterLast = lines[lastIndex + 1].Item.PageLine;

                    // Check to see if there is a range in the full list with the same barcode
                    var fullRangesForBarcode = segmentBarcodeIdsByPageLineRangeFull
                        .Where(kv => kv.Value == barcodeId)
                        .Select(kv => kv.Key)
                        .Order()
                        .ToList();

                    if (fullRangesForBarcode.Count > 0)
                    {
                        // The begin moves earlier only to the first full range's begin, and only
                        // when that begin lies in the gap between the previous range and this one.
                        // For example, with the previous range ending at 3:10 and this one
                        // beginning at 4:5, a full range beginning at 3:20 moves the begin to
                        // 3:20.
                        var firstFullBegin = fullRangesForBarcode[0].Begin;

                        // If the first full range for this barcode begins after the last synched line,
                        // use that as the begin for this segment.
                        if (firstFullBegin >= lineAfterLast && firstFullBegin < range.Begin)
                        {
                            begin = firstFullBegin;
                        }
                    }
                }

                // Keys are immutable ranges, so a changed range is replaced by removing the old
                // key and adding a new one under the same barcode id.
                if (begin != range.Begin)
                {
                    // Move beginning of ranges
                    segmentBarcodeIdsByPageLineRangeSynched.Remove(range);
                    segmentBarcodeIdsByPageLineRangeSynched.Add(new PageLineRange(begin, range.End), barcodeId);
                }
            }

            ranges.Clear();
            ranges.AddRange(segmentBarcodeIdsByPageLineRangeSynched.Keys.Order());

            // Fix end range
            for (int i = 0; i < ranges.Count; ++i)
            {
                var range = ranges[i];
                var barcodeId = segmentBarcodeIdsByPageLineRangeSynched[range];
                // The last range is stretched to the final line; every other range ends on the
                // line just before the next range begins, which closes any gap between them.
                var end = allRange.End;

                if (i < ranges.Count - 1)
                {
                    // Find the range after this because it might be in a different segment
                    var postLineIndex = lines.FindLineIndex(ranges[i + 1].Begin);
                    
                    // When the next range's begin is not found or is at index 0, the end stays at
                    // allRange.End.
                    if (postLineIndex > 0)
                    {
                        end = lines[postLineIndex - 1].Item.PageLine;
                    }

                }

                if (end != range.End)
                {
                    // Move end of ranges
                    segmentBarcodeIdsByPageLineRangeSynched.Remove(range);
                    segmentBarcodeIdsByPageLineRangeSynched.Add(new PageLineRange(range.Begin, end), barcodeId);
                }
            }

            ranges.Clear();
            ranges.AddRange(segmentBarcodeIdsByPageLineRangeSynched.Keys.Order());

            // This checks that the ranges tile the lines: the first begins at index 0, each later
            // one begins right after the previous end, and no end comes before its begin.
            var lastEnd = 0;

            foreach (var r in ranges)
            {
                int beginLine = lines.FindLineIndex(r.Begin);
                Guard.IsTrue(beginLine == lastEnd, "isExpectedIndex");

                int endLine = lines.FindLineIndex(r.End);
                Guard.IsTrue(endLine >= beginLine, "isEndValid");

                lastEnd = endLine + 1;
            }

            // Assign the line limits to each segment
            foreach (var segment in segments)
            {
                var barcodeId = segment.Item.Limit.SegmentBarcodeId;
                // When no range carries the segment's barcode id, FirstOrDefault yields a default
                // pair and its Key is used.
                var pageLineRange = segmentBarcodeIdsByPageLineRangeSynched.FirstOrDefault(k => k.Value == barcodeId).Key;

                segment.PageLineRange = pageLineRange;
                segment.Item.Limit.PageLineRange = pageLineRange;

                // A segment with an empty range gets zero start and stop times, and no lines are
                // re-tagged for it.
                if (pageLineRange.IsEmpty)
                {
                    segment.Item.Limit.StartTime = TimeSpan.Zero;
                    segment.Item.Limit.StopTime = TimeSpan.Zero;
                }
                else
                {
                    foreach (var line in lines.FindRange(pageLineRange))
                    {
                        line.SyncInfo = line.SyncInfo.WithSegment(barcodeId);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the span from the first to the last given line as the problem range and forwards to
        /// the range overload; an empty list adds nothing.
        /// </summary>
        private void AddProblems(
            TranscriptSyncProblem problem,
            string message,
            IReadOnlyList<ITranscriptLineViewModel> lines,
            List<ITranscriptSyncProblemViewModel> problems,
            Dictionary<PageLineRange, int>? segmentIdsByPageLineRange = null)
        {
            if (lines.Count == 0)
                return;

            var range = new PageLineRange(
                lines[0].Item.PageLine,
                lines[lines.Count - 1].Item.PageLine);

            AddProblems(problem, message, range, lines, problems, segmentIdsByPageLineRange);
        }

        /// <summary>
        /// Adds one sync problem for the range. If a range dictionary is given, the exact range key
        /// is removed from it and the remaining ranges are merged again, because removing a range
        /// can leave ranges of one barcode id free to join.
        /// </summary>
        private void AddProblems(
            TranscriptSyncProblem problem,
            string message,
            PageLineRange range,
            IReadOnlyList<ITranscriptLineViewModel> lines,
            List<ITranscriptSyncProblemViewModel> problems,
            Dictionary<PageLineRange, int>? segmentIdsByPageLineRange = null)
        {
            if (lines.Count == 0 || range.IsEmpty)
                return;

            // The lines are narrowed only when their ends differ from the range, so a list that
            // already matches is used as is.
            if (lines[0].Item.PageLine != range.Begin ||
                lines[lines.Count - 1].Item.PageLine != range.End)
            {
                // The incoming lines might not exactly match the range so
                // extract them from the full list of lines.
                lines = lines.FindRange(range);
            }

            var scpVm = CreateSyncProblemModel(problem, message, lines, range);
            problems.Add(scpVm);
            segmentIdsByPageLineRange?.Remove(range);
            
            if (segmentIdsByPageLineRange != null)
                MergeAdjacentRanges(segmentIdsByPageLineRange);
        }

        /// <summary>
        /// Sorts the problems by begin page line and puts each one on its lines, replacing problems
        /// left from an earlier run. It then refills newProblems with the distinct problems now
        /// found on the given lines, so a problem whose lines are not in this list drops out.
        /// </summary>
        private async Task AssignProblems(
            List<ITranscriptSyncProblemViewModel> newProblems,
            IReadOnlyList<ITranscriptLineViewModel> lines)
        {
            // Order the problems by the page line where they begin.
            newProblems.Sort((x, y)
                => Comparer<int>.Default.Compare(
                    x.Range.BeginPgLn,
                    y.Range.BeginPgLn));

            // The line lists are captured before the dispatcher call, so the main-thread work
            // reads a fixed set of lines per problem.
            var linesByProblem = newProblems.ToDictionary(p => p, p => p.Lines);

            // Mark the gathered lines as having problems.
            await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
            {
                // Remove existing problems because the user commonly
                // changes the lines in some way then re-runs sync to
                // see fresh problems.
                foreach (var line in lines)
                {
                    // Only lines that have problems get a new SyncInfo, which leaves untouched
                    // lines unchanged.
                    if (line.SyncInfo.Problems.Count > 0)
                        line.SyncInfo = line.SyncInfo.WithoutProblems();
                }
                
                foreach (var kv in linesByProblem)
                {
                    var problem = kv.Key;

                    foreach (var line in kv.Value)
                    {
                        // The problems were sorted first, so each line's problem list is in the
                        // order of problem begin page line.
                        line.SyncInfo = line.SyncInfo.WithProblems(
                            line.SyncInfo.Problems.Append(problem).ToReadOnly());
                    }
                }
            });

            // Get the list of unique problems.
            newProblems.Clear();

            foreach (var line in lines)
            {
                if (line.SyncInfo.HasProblems)
                    newProblems.AddRange(line.SyncInfo.Problems);
            }

            // A problem that spans several lines is added once for each of those lines, so the
            // list is deduplicated.
            newProblems.Dedupe();
        }

        /// <summary>
        /// Returns the deposition segment whose video id limits include the first transcript line's
        /// VideoId, or null when there are no lines or no match. Segments without a Limit never
        /// match, because the lifted comparison with null is false.
        /// </summary>
        public async Task<DepositionSegment?> GetFirstSegment(
            Deposition deposition,
            IReadOnlyList<TranscriptLine> transcriptLines,
            IRepositoryReadContext repo)
        {
            if (transcriptLines.Count == 0)
                return null;

            var firstTranscriptVideoId = transcriptLines[0].VideoId;
            await deposition.LoadChildren(repo);

            var segment = deposition.Children.FirstOrDefault(
                s => firstTranscriptVideoId >= s.Limit?.StartVideoId &&
                     firstTranscriptVideoId <= s.Limit?.StopVideoId);

            if (segment != null)
                await segment.LoadChildren(repo); // Load Processes
            
            return segment;
        }

        /// <summary>
        /// Loads the deposition's segments from the repository and resolves the page line through
        /// the synchronous overload.
        /// </summary>
        public async Task<DepositionSegment?> FindSegment(
            PageLine pageLine,
            Deposition deposition,
            IRepositoryReadContext repo)
        {
            var segments = await deposition.GetChildren(repo, false);

            return FindSegment(pageLine, segments);
        }

        /// <summary>
        /// Finds the page line in each distinct parent deposition's transcript lines. It returns
        /// the segment of that deposition whose barcode id equals the line's VideoId. The first
        /// deposition without lines, or without the page line, ends the search with null instead of
        /// trying the next deposition.
        /// </summary>
        public DepositionSegment? FindSegment(
            PageLine pageLine,
            IReadOnlyList<DepositionSegment> segments)
        {
            // Without a case context there is nothing to look up; a held context is released by
            // the using block.
            if (!OblaRoContext.Case.TryHold(out var caseContext))
                return null;

            using (caseContext)
            {
                foreach (var deposition in segments.SelectDistinctToArray(s => s.Parent))
                {
                    if (deposition?.TryGetTranscriptLines(out var transcriptLines) != true)
                        return null;
                    
                    var lineNum = transcriptLines.FindLineIndex(pageLine);

                    if (lineNum < 0)
                        return null;
                    
                    var line = transcriptLines[lineNum];

                    var segment = segments.FirstOrDefault(s =>
                        s.Parent?.IsEquivalent(deposition) == true &&
                        s.Limit?.SegmentBarcodeId == line.VideoId);

                    if (segment != null)
                        return segment;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the video time span and the longest single line duration for a page-line range.
        /// It succeeds only when both ends are found and both fall in the same segment. On failure
        /// the out values stay empty and zero.
        /// </summary>
        public bool TryGetTimeRange(
            Deposition deposition,
            PageLineRange pageLineRange,
            out TimeRange timeRange,
            out TimeSpan maxLineTime)
        {
            maxLineTime = TimeSpan.Zero;
            timeRange = TimeRange.Empty;

            if (!OblaRoContext.Case.TryHold(out var caseContext))
                return false;

            using (caseContext)
            {
                if (!deposition.TryGetTranscriptLines(out var transcriptLines))
                    return false;

                var beginLine = transcriptLines.FindLineIndex(pageLineRange.Begin);
                var endLine = transcriptLines.FindLineIndex(pageLineRange.End);

                if (beginLine < 0 || endLine < 0)
                    return false;

                var beginSegment = FindSegment(pageLineRange.Begin, deposition.Children.ReadOnly);
                var endSegment = FindSegment(pageLineRange.End, deposition.Children.ReadOnly);

                // The cast makes this a reference comparison, so two null results also count as
                // the same segment.
                if ((object?)beginSegment != endSegment)
                    return false;

                // The loop includes both end lines.
                for (int i = beginLine; i <= endLine; ++i)
                {
                    var t = transcriptLines[i].Duration;

                    if (t > maxLineTime)
                        maxLineTime = t;
                }

                timeRange = new TimeRange(
                    transcriptLines[beginLine].VideoStartTime,
                    transcriptLines[endLine].VideoStopTime);

                return true;
            }
        }

        /// <summary>
        /// Builds deponent or non-deposition transcript info from the caller's values, from names
        /// and a date parsed out of the file name, or from a dialog, depending on the prompt
        /// setting. It returns null when the dialog is not confirmed. The last argument of
        /// TranscriptInfo reports whether the values were filled in or changed.
        /// </summary>
        public async Task<TranscriptInfo?> GetTranscriptInfo(
            string firstName,
            string lastName,
            DateTime? date,
            string depoId,
            bool? isNonDepoTranscript,
            string transcriptPath,
            int? linesPerPage,
            ShowUserPrompt prompt)
        {
            // DateTime.MinValue is treated the same as no date.
            if (date.HasValue && date == DateTime.MinValue)
                date = null;

            bool hasFirstName = !string.IsNullOrWhiteSpace(firstName) && firstName != "_";
            bool hasLastName = !string.IsNullOrWhiteSpace(lastName) && lastName != "_";
            bool hasNames = hasFirstName && hasLastName;
            bool hasDate = date.HasValue;
            // && binds tighter than ||, so a non-deposition transcript needs only a last name, and
            // any transcript with both names qualifies.
            bool hasDeponentNames = isNonDepoTranscript == true && hasLastName || hasFirstName && hasLastName;
            bool hasFormat = linesPerPage.HasValue;
            linesPerPage ??= Constants.TranscriptLinesPerPageDefault;
            var maxLineLength = Constants.TranscriptMaxLineLengthDefault;

            // Unless a prompt is forced, complete names return at once, flagged as unchanged.
            if (prompt != ShowUserPrompt.Always && hasDeponentNames)
            {
                if (isNonDepoTranscript == true)
                {
                    return new TranscriptInfo(
                        lastName!,
                        date,
                        linesPerPage.Value,
                        maxLineLength,
                        false);
                }
                else
                {
                    return new TranscriptInfo(
                        firstName!,
                        lastName!,
                        date,
                        linesPerPage.Value,
                        maxLineLength,
                        false);
                }
            }

            var transcriptFileName = Path.GetFileName(transcriptPath);

            GetDeponentNameAndDate(
                Path.GetFileNameWithoutExtension(transcriptFileName),
                out string? parsedFirstName,
                out string? parsedLastName,
                out string? parsedNonDepoName,
                out DateTime parsedDate);

            // With prompts off, any missing name or date is taken from the file-name parse, and
            // the result is always flagged as changed.
            if (prompt == ShowUserPrompt.Never)
            {
                if (!hasFirstName)
                    firstName = parsedFirstName!;

                if (!hasLastName)
                    lastName = parsedLastName!;

                if (!hasDate)
                    date = parsedDate;

                return new TranscriptInfo(
                    firstName!,
                    lastName!,
                    date,
                    linesPerPage.Value,
                    maxLineLength,
                    true);
            }

            var vm = CreateEditTranscriptInfoDialog();
            vm.Path = transcriptFileName;
            vm.IsNonDepoTranscript = isNonDepoTranscript == true;
            // When no non-deposition name was parsed from the file name, the depoId is shown
            // instead.
            vm.NonDepoTranscriptName = parsedNonDepoName ?? depoId;
            // The parsed names are preferred unless the caller supplied both names; if nothing was
            // parsed, the caller's value is kept.
            vm.DeponentFirstName = !hasNames ? parsedFirstName ?? firstName : firstName;
            vm.DeponentLastName  = !hasNames ? parsedLastName  ?? lastName  : lastName;
            vm.Date              = hasDate       ? date!.Value : parsedDate;
            // The format can be edited only when the caller did not pass linesPerPage, in which
            // case the default was used.
            vm.CanEditFormat = !hasFormat;
            vm.LinesPerPage = linesPerPage.Value;
            vm.MaxLineLength = maxLineLength;

            var result = await vm.ShowDialog();

            // Any result other than Yes cancels, and the method returns null.
            if (result != DialogResult.Yes)
                return null;

            // A non-deposition result or a format chosen in the dialog always counts as changed,
            // as does any edit to the date or the names.
            bool isChanged =
                vm.IsNonDepoTranscript ||
                vm.Date != date ||
                vm.DeponentFirstName != firstName ||
                vm.DeponentLastName != lastName ||
                !hasFormat;

            if (vm.IsNonDepoTranscript)
            {
                return new TranscriptInfo(
                    vm.NonDepoTranscriptName,
                    vm.Date,
                    vm.LinesPerPage,
                    vm.MaxLineLength,
                    isChanged);
            }

            return new TranscriptInfo(
                vm.DeponentFirstName,
                vm.DeponentLastName,
                vm.Date,
                vm.LinesPerPage,
                vm.MaxLineLength,
                isChanged);
        }

        /// <summary>
        /// These explicit interface members forward each call unchanged to the class member of the
        /// same name and signature.
        /// </summary>
        bool ITranscriptToolkit.TryGetTranscriptSyncInfo(PageLineRange pageLineRange, TimeSpan syncRuntime, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, ForcedAlignerSettings settings, out TranscriptSyncInfo syncInfo) => TryGetTranscriptSyncInfo(pageLineRange, syncRuntime, allLines, allSegments, settings, out syncInfo);
        bool ITranscriptToolkit.TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix) => TryParsePrefixAndText(transcriptLine, out prefix, out textWithoutPrefix);
        bool ITranscriptToolkit.TryParseSeconds(string? time, out TimeSpan t) => TryParseSeconds(time, out t);
        Task<string> ITranscriptToolkit.GetFirstAvailableName(string name, IRepositoryReadContext repo) => GetFirstAvailableName(name, repo);
        string ITranscriptToolkit.GetLastFirstInitials(string name, string? afterEach, bool isLastNameFirst) => GetLastFirstInitials(name, afterEach, isLastNameFirst);
        string ITranscriptToolkit.GetFirstInitialLastName(string name, bool isLastNameFirst) => GetFirstInitialLastName(name, isLastNameFirst);
        string[] ITranscriptToolkit.SplitToFirstLastName(string name, bool isLastNameFirst) => SplitToFirstLastName(name, isLastNameFirst);
        string ITranscriptToolkit.JoinName(string firstName, string lastName, bool lastBeforeFirst) => JoinName(firstName, lastName, lastBeforeFirst);
        bool ITranscriptToolkit.TryParseTranscriptDate(string? str, out DateTime date) => TryParseTranscriptDate(str, out date);
        bool ITranscriptToolkit.TryParseTranscriptDate(string? str, out DateTime date, out bool hasTime, out bool hasDate) => TryParseTranscriptDate(str, out date, out hasTime, out hasDate);
        void ITranscriptToolkit.GetDeponentNameAndDate(string transcriptName, out string? firstName, out string? lastName, out string? nonDepoName, out DateTime date) => GetDeponentNameAndDate(transcriptName, out firstName, out lastName, out nonDepoName, out date);

        #endregion
    }
}
