/*
 * Finds transcript lines by video position or by page line, for both view-model lines and model
 * lines, and splits a contiguous list of lines around a page-line range. Time lookups turn a
 * line's segment-relative range into absolute time by adding its segment limit's StartTime. Model
 * lines find their segment by matching the limit's XmlId to the line's VideoId. Each search halves
 * an index range and scans linearly once at most four lines remain. It relies on lines being
 * ordered by time or by page line. A middle line that gives no usable ordering makes the search
 * try the left half, then the right.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Services
{
    public static class DesignationsExtensions
    {
        /// <summary>
        /// A line counts only when it is synched, unless allowUnsynchedLineInRange is set.
        /// </summary>
        public static bool IsInRange(this ITranscriptLineViewModel line, TimeSpan position, bool allowUnsynchedLineInRange = false)
        {
            return (allowUnsynchedLineInRange || line?.IsSynched == true)
                      && IsInRange(line.VideoTimeRange, position, line.Segment);
        }

        public static bool IsInRange(this TranscriptLine line, TimeSpan position, DepositionSegment segment, 
            bool allowUnsynchedLineInRange = false)
        {
            return (allowUnsynchedLineInRange || line?.IsSynched == true)
                      && IsInRange(line.VideoRange, position, segment);
        }

        /// <summary>
        /// Both ends are inclusive: with limit StartTime 60s and a line range of 5s to 9s,
        /// positions from 65s through 69s match. A missing segment or limit gives false.
        /// </summary>
        private static bool IsInRange(TimeRange lineRange, TimeSpan position, DepositionSegment segment)
        {
            var limit = segment?.Limit;

            if (limit is null)
                return false;

            var startTime = limit.StartTime + lineRange.Begin;
            var endTime = limit.StartTime + lineRange.End;
            return startTime <= position && endTime >= position;
        }

        /// <summary>
        /// A null pageLine returns -1 without searching. An empty list passes endIndex -1, which
        /// also returns -1.
        /// </summary>
        public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, PageLine? pageLine)
        {
            if (pageLine is not null)
                return FindLineIndex(lines, pageLine.Value, 0, lines.Count - 1);
            return -1;
        }

        public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines, PageLine? pageLine)
        {
            if (pageLine is not null)
                return FindLineIndex(lines, pageLine.Value, 0, lines.Count - 1);
            return -1;
        }

        /// <summary>
        /// Searches the whole list; clamping and unsynched matching are passed through unchanged.
        /// </summary>
        public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines, TimeSpan position,
            IReadOnlyList<DepositionSegment> segments, bool returnBeginOrEndIfOutOfRange = false, bool allowUnsynched = false)
            => FindLineIndex(lines, position, 0, lines.Count - 1, segments, returnBeginOrEndIfOutOfRange, allowUnsynched);

        /// <summary>
        /// The float position is a number of seconds.
        /// </summary>
        public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, float position)
        {
            return FindLineIndex(lines, TimeSpan.FromSeconds(position), 0, lines.Count - 1);
        }

        public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, float position, int beginIndex, int endIndex)
        {
            return FindLineIndex(lines, TimeSpan.FromSeconds(position), beginIndex, endIndex);
        }

        public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position)
        {
            return FindLineIndex(lines, position, 0, lines.Count - 1);
        }

        public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position, int beginIndex, int endIndex)
        {
            int length = endIndex - beginIndex;

            if (length < 0)
            {
                return -1;
            }
            else if (length <= 3)
            {
                for (int i = beginIndex; i <= endIndex; ++i)
                {
                    var line = lines[i];

                    if (IsInRange(line, position))
                        return i;
                }

                return -1;
            }
            else
            {
                int mid = (endIndex + beginIndex) / 2;
                var line = lines[mid];

                if (IsInRange(line, position))
                {
                    return mid;
                }
                else if (line.VideoTimeRange.IsEmpty)
                {
                    var result = FindLineIndex(lines, position, beginIndex, mid - 1);

                    if (result < 0)
                        result = FindLineIndex(lines, position, mid + 1, endIndex);

                    return result;
                }
                else if (line.Segment?.Limit?.StartTime + line.VideoTimeRange.Begin > position)
                    return FindLineIndex(lines, position, beginIndex, mid - 1);
                else
                    return FindLineIndex(lines, position, mid + 1, endIndex);
            }
        }

        /// <summary>
        /// Ordered by PageLine; a null Item at the middle makes the search try both halves.
        /// </summary>
        public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines,
            PageLine pageLine, int beginIndex, int endIndex)
        {
            int length = endIndex - beginIndex;

            if (length < 0)
            {
                return -1;
            }
            else if (length <= 3)
            {
                for (int i = beginIndex; i <= endIndex; ++i)
                {
                    var line = lines[i].Item;

                    if (line?.PageLine == pageLine)
                        return i;
                }

                return -1;
            }
            else
            {
                int mid = (endIndex + beginIndex) / 2;
                var line = lines[mid].Item;

                if (line?.PageLine == pageLine)
                {
                    return mid;
                }
                else if(line is null)
                {
                    var result = FindLineIndex(lines, pageLine, beginIndex, mid - 1);

                    if (result < 0)
                        result = FindLineIndex(lines, pageLine, mid + 1, endIndex);

                    return result;
                }
                else if (line.PageLine > pageLine)
                    return FindLineIndex(lines, pageLine, beginIndex, mid - 1);
                else
                    return FindLineIndex(lines, pageLine, mid + 1, endIndex);
            }
        }

        /// <summary>
        /// With returnBeginOrEndIfOutOfRange, a position at or before the first line's absolute
        /// stop time returns beginIndex, and one at or after the last line's absolute start time
        /// returns endIndex. A line without a matching segment counts its start as zero. Recursive
        /// calls do not pass this flag, so clamping applies only to the caller's full range.
        /// </summary>
        public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines, TimeSpan position,
            int beginIndex, int endIndex, IReadOnlyList<DepositionSegment> segments,
            bool returnBeginOrEndIfOutOfRange = false, bool allowUnsynched = false)
        {
            int length = endIndex - beginIndex;

            if (length < 0)
                return -1;

            if(returnBeginOrEndIfOutOfRange)
            {
                var beginIndexLine = lines[beginIndex];
                var endIndexLine = lines[endIndex];
                // Each segment lookup scans the segments list in order and takes the first limit
                // whose XmlId matches.
                var beginSegment = segments.FirstOrDefault(s => s.Limit?.XmlId == beginIndexLine.VideoId);
                var endSegment = segments.FirstOrDefault(s => s.Limit?.XmlId == endIndexLine.VideoId);
                var beginLimit = beginSegment?.Limit?.StartTime ?? TimeSpan.Zero;
                var endLimit = endSegment?.Limit?.StartTime ?? TimeSpan.Zero;
                var beginTime = beginIndexLine.VideoStopTime + beginLimit;
                var endTime = endIndexLine.VideoStartTime + endLimit;

                if(position <= beginTime)
                    return beginIndex;

                if(position >= endTime)
                    return endIndex;
            }

            if (length <= 3)
            {
                for (int i = beginIndex; i <= endIndex; ++i)
                {
                    var line = lines[i];
                    var segment = segments.FirstOrDefault(g => g.Limit?.XmlId == line.VideoId);

                    if (IsInRange(line, position, segment, allowUnsynched))
                        return i;
                }

                return -1;
            }
            else
            {
                int mid = (endIndex + beginIndex) / 2;
                var line = lines[mid];
                var segment = segments.FirstOrDefault(s => s.Limit?.XmlId == line.VideoId);

                if (IsInRange(line, position, segment, allowUnsynched))
                {
                    return mid;
                }

                var sStart = segment?.Limit?.StartTime;

                // Without a segment start, or for an unsynched line when those are not allowed,
                // the middle line has no time key, so both halves are searched.
                if (sStart is null || (!allowUnsynched && !line.IsSynched))
                {
                    var result = FindLineIndex(lines, position, beginIndex, mid - 1, segments,
                        allowUnsynched: allowUnsynched);

                    if (result < 0)
                        result = FindLineIndex(lines, position, mid + 1, endIndex, segments,
                            allowUnsynched: allowUnsynched);

                    return result;
                }
                else if (sStart.Value + line.VideoStartTime > position)
                    return FindLineIndex(lines, position, beginIndex, mid - 1, segments,
                        allowUnsynched: allowUnsynched);
                else
                    return FindLineIndex(lines, position, mid + 1, endIndex, segments,
                        allowUnsynched: allowUnsynched);
            }
        }

        /// <summary>
        /// Ordered by PageLine. The linear scan skips null lines through the null-conditional,
        /// while the halving step reads PageLine directly.
        /// </summary>
        public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines,
            PageLine pageLine, int beginIndex, int endIndex)
        {
            int length = endIndex - beginIndex;

            if (length < 0)
            {
                return -1;
            }
            else if (length <= 3)
            {
                for (int i = beginIndex; i <= endIndex; ++i)
                {
                    var line = lines[i];

                    if (line?.PageLine == pageLine)
                        return i;
                }

                return -1;
            }
            else
            {
                int mid = (endIndex + beginIndex) / 2;
                var line = lines[mid];

                if (line.PageLine == pageLine)
                {
                    return mid;
                }
                else if (line.PageLine > pageLine)
                    return FindLineIndex(lines, pageLine, beginIndex, mid - 1);
                else
                    return FindLineIndex(lines, pageLine, mid + 1, endIndex);
            }
        }

        /// <summary>
        /// Splits contiguous lines into those before and after toRemove. For example, lines A to F
        /// with toRemove C to D give before A to B and after E to F. Both outputs start empty, and
        /// a list whose Index values are not consecutive throws ArgumentException.
        /// </summary>
        public static void WithoutRange(this IReadOnlyList<TranscriptLine> lines, PageLineRange toRemove, out IReadOnlyList<TranscriptLine> beforeRange,
                                              out IReadOnlyList<TranscriptLine> afterRange)
        {
            beforeRange = Array.Empty<TranscriptLine>();
            afterRange = Array.Empty<TranscriptLine>();

            if (lines.Count == 0)
                return;

            if (!lines.TryGetSingleRange(out var rng))
                throw new ArgumentException("Transcript lines must be contiguous.", nameof(lines));

            // When toRemove covers the whole range, both outputs stay empty.
            if (toRemove.Contains(rng.Begin) && toRemove.Contains(rng.End))
                return;
            else if (!rng.Overlaps(toRemove))
            {
                // ToRemove is outside this range, so just see if it's before or after
                if (toRemove.End < rng.Begin)
                    afterRange = lines;
                else
                    beforeRange = lines;
            }
            else
            {
                // ToRemove is partially inside this range, so split it.
                if (toRemove.Begin > rng.Begin)
                    beforeRange = lines.Where(l => l.PageLine < toRemove.Begin).ToReadOnly();

                // Lines are kept after toRemove only when the range extends past its end. The
                // before side is handled the same way.
                if (toRemove.End < rng.End)
                    afterRange = lines.Where(l => l.PageLine > toRemove.End).ToReadOnly();
            }
        }

        /// <summary>
        /// Succeeds only when each line's Index is one more than the previous line's. The range
        /// runs from the first line's PageLine to the last line's. A single line gives a range
        /// whose begin equals its end. An empty list returns false with range Empty.
        /// </summary>
        public static bool TryGetSingleRange(this IReadOnlyList<TranscriptLine> lines, out PageLineRange range)
        {
            range = PageLineRange.Empty;

            if (lines.Count == 0)
                return false;

            var index = lines[0].Index;
            var begin = lines[0].PageLine;
            var end = begin;

            for (int i = 1; i < lines.Count; i++)
            {
                var line = lines[i];

                if (line.Index != index + 1)
                    return false;

                end = line.PageLine;
                index++;
            }

            // This should not be possible, but validating it here will
            // help us detect bugs elsewhere in the transcript synching code
            var isPageLineOrdered = begin <= end;
            // Guard.IsTrue checks that the first page line does not come after the last.
            Guard.IsTrue(isPageLineOrdered);

            range = new PageLineRange(begin, end);
            return true;
        }
    }
}
