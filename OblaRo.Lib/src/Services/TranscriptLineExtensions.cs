/*
 * Locates transcript lines by page/line number or by playback time, for both TranscriptLine models
 * and their view models. The public FindLineIndex overloads fill in the full index range and hand
 * off to recursive binary searches, which fall back to a linear scan once four or fewer lines
 * remain. Page, line-count and range helpers turn PageLine bounds into indices through those
 * searches and then slice the list. WithoutRange relies on TryGetSingleRange to prove the lines
 * are contiguous, and CorrectSyncTimes repairs start and stop times in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Transcripts;

namespace OblaRo.Services {
	/// <summary>
	/// Contains a set of functions for searching collections of TranscriptLines.
	/// </summary>
	public static class TranscriptLineExtensions {
		public static bool HasSpeakerCaption(this TranscriptLine line) {
			return TranscriptToolkit.TryGetSpeakerCaption(line.Text, out _);
		}

		public static bool TryGetSpeakerCaption(this TranscriptLine line, out string speakerCaption) {
			return TranscriptToolkit.TryGetSpeakerCaption(line.Text, out speakerCaption);
		}

		/// <summary>
		/// A line matches when its sync range, offset by its segment's start time, contains the
		/// position; if the segment or its limit is null the line never matches.
		/// </summary>
		public static bool IsInRange(this ITranscriptLineViewModel line, TimeSpan position, bool allowUnsynchedLineInRange = false) {
			return (allowUnsynchedLineInRange || (line != null && line.IsSynced)) && line.SyncInfo.VideoTimeRange.IsInRange(position, line.Segment);
		}

		public static bool IsInRange(this TranscriptLine line, TimeSpan position, DepositionSegment segment, bool allowUnsynchedLineInRange = false) {
			return (allowUnsynchedLineInRange || (line != null && line.IsSynced)) && line.VideoRange.IsInRange(position, segment);
		}

		/// <summary>
		/// Both ends are inclusive: with a segment starting at 60s and a line range of 5s to 8s,
		/// positions from 65s through 68s match.
		/// </summary>
		private static bool IsInRange(this TimeRange lineRange, TimeSpan position, DepositionSegment segment) {
			var limit = segment?.Limit;
			return limit != null && limit.StartTime + lineRange.Begin <= position && limit.StartTime + lineRange.End >= position;
		}

		public static List<ITranscriptLineViewModel> FindPage(this IReadOnlyList<ITranscriptLineViewModel> lines, int pageNumber) {
			var list = new List<ITranscriptLineViewModel>();
			int beginIndex = lines.FindLineIndex(new PageLine(pageNumber, 1));
			if (beginIndex < 0) {
				// Page number not found.
				return list;
			}
			list.AddRange(lines.Skip(beginIndex).TakeWhile(l => l.Item?.Page == pageNumber));
			return list;
		}

		public static int FindLineCount(this IReadOnlyList<ITranscriptLineViewModel> lines, int pageNumber) {
			int beginIndex = lines.FindLineIndex(new PageLine(pageNumber, 1));
			if (beginIndex < 0) {
				// Page number not found.
				return 0;
			}
			return lines.Skip(beginIndex).TakeWhile(l => l.Item?.Page == pageNumber).Count();
		}

		public static int FindLineCount(this IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange? range) {
			if (!range.HasValue || range.Value.IsEmpty) {
				return 0;
			}
			if (range.Value.BeginPage == range.Value.EndPage) {
				return range.Value.EndLine - range.Value.BeginLine + 1;
			}
			// Across pages the count is the index distance, so both ends must exist in the list or
			// 0 is returned.
			int beginIndex = lines.FindLineIndex(range.Value.Begin);
			int endIndex = lines.FindLineIndex(range.Value.End);
			if (beginIndex < 0 || endIndex < 0) {
				// Error!
				return 0;
			}
			return endIndex - beginIndex + 1;
		}

		/// <summary>
		/// Returns the lines between the indices of the range's two ends, inclusive, or an empty
		/// list if either end is not found.
		/// </summary>
		public static List<ITranscriptLineViewModel> FindRange(this IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange? range) {
			var list = new List<ITranscriptLineViewModel>();
			if (!range.HasValue || range.Value.IsEmpty) {
				return list;
			}
			int beginIndex = lines.FindLineIndex(range.Value.Begin);
			int endIndex = lines.FindLineIndex(range.Value.End);
			if (beginIndex < 0 || endIndex < 0) {
				// Error!
				return list;
			}
			int count = endIndex - beginIndex + 1;
			list.AddRange(lines.Skip(beginIndex).Take(count));
			return list;
		}

		public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, PageLine? pageLine) {
			if (pageLine != null) {
				return FindLineIndex(lines, pageLine.Value, 0, lines.Count - 1);
			}
			return -1;
		}

		public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines, PageLine? pageLine) {
			if (pageLine != null) {
				return FindLineIndex(lines, pageLine.Value, 0, lines.Count - 1);
			}
			return -1;
		}

		public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines, TimeSpan position, IReadOnlyList<DepositionSegment> segments, bool returnBeginOrEndIfOutOfRange = false, bool allowUnsynched = false) {
			return FindLineIndex(lines, position, 0, lines.Count - 1, segments, returnBeginOrEndIfOutOfRange, allowUnsynched);
		}

		public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, float position) {
			return FindLineIndex(lines, TimeSpan.FromSeconds(position), 0, lines.Count - 1);
		}

		public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, float position, int beginIndex, int endIndex) {
			return FindLineIndex(lines, TimeSpan.FromSeconds(position), beginIndex, endIndex);
		}

		public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position) {
			return FindLineIndex(lines, position, 0, lines.Count - 1);
		}

		/// <summary>
		/// Narrows the time search to the indices spanned by a page/line range, returning -1 if
		/// either end is not present.
		/// </summary>
		public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position, PageLineRange searchRange) {
			if (lines.Count == 0 || searchRange.IsEmpty) {
				return -1;
			}
			int beginIndex = lines.FindLineIndex(searchRange.Begin);
			int endIndex = lines.FindLineIndex(searchRange.End);
			if (beginIndex < 0 || endIndex < 0) {
				// Error!
				return -1;
			}
			return lines.FindLineIndex(position, beginIndex, endIndex);
		}

		public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, TimeSpan position, int beginIndex, int endIndex) {
			int count = endIndex - beginIndex;
			if (count < 0) {
				return -1;
			} else if (count <= 3) {
				for (int i = beginIndex; i <= endIndex; i++) {
					var line = lines[i];
					if (line.IsInRange(position)) {
						return i;
					}
				}
				return -1;
			}
			int midIndex = (endIndex + beginIndex) / 2;
			var midLine = lines[midIndex];
			if (midLine.IsInRange(position)) {
				return midIndex;
			} else {
				var syncRange = midLine.SyncInfo.VideoTimeRange;
				if (syncRange.IsEmpty) {
					int result = FindLineIndex(lines, position, beginIndex, midIndex - 1);
					if (result < 0) {
						result = FindLineIndex(lines, position, midIndex + 1, endIndex);
					}
					return result;
				} else if (midLine.Segment?.Limit?.StartTime + midLine.SyncInfo.VideoTimeRange.Begin > position) {
					return FindLineIndex(lines, position, beginIndex, midIndex - 1);
				} else {
					return FindLineIndex(lines, position, midIndex + 1, endIndex);
				}
			}
		}

		/// <summary>
		/// Same search keyed on PageLine; view models with no Item cannot be ordered and make the
		/// search try both halves.
		/// </summary>
		public static int FindLineIndex(this IReadOnlyList<ITranscriptLineViewModel> lines, PageLine pageLine, int beginIndex, int endIndex) {
			int count = endIndex - beginIndex;
			if (count < 0) {
				return -1;
			} else if (count <= 3) {
				for (int i = beginIndex; i <= endIndex; i++) {
					var line = lines[i].Item;
					if (line != null && line.PageLine == pageLine) {
						return i;
					}
				}
				return -1;
			}
			int midIndex = (endIndex + beginIndex) / 2;
			var midLine = lines[midIndex].Item;
			if (midLine != null && midLine.PageLine == pageLine) {
				return midIndex;
			} else {
				if (midLine == null) {
					int result = FindLineIndex(lines, pageLine, beginIndex, midIndex - 1);
					if (result < 0) {
						result = FindLineIndex(lines, pageLine, midIndex + 1, endIndex);
					}
					return result;
				} else if (midLine.PageLine > pageLine) {
					return FindLineIndex(lines, pageLine, beginIndex, midIndex - 1);
				} else {
					return FindLineIndex(lines, pageLine, midIndex + 1, endIndex);
				}
			}
		}

		/// <summary>
		/// When asked, positions outside the first and last lines are clamped: a position at or
		/// before the first line's end returns beginIndex, one at or after the last line's start
		/// returns endIndex. Lines whose VideoId matches no segment are measured from zero here.
		/// </summary>
		public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines, TimeSpan position, int beginIndex, int endIndex, IReadOnlyList<DepositionSegment> segments, bool returnBeginOrEndIfOutOfRange = false, bool allowUnsynched = false) {
			int count = endIndex - beginIndex;
			TranscriptLine line;
			if (count < 0) {
				return -1;
			}
			if (returnBeginOrEndIfOutOfRange) {
				var beginLine = lines[beginIndex];
				var endLine = lines[endIndex];
				var beginSegment = segments.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == beginLine.VideoId);
				var endSegment = segments.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == endLine.VideoId);
				var beginSegmentBegin = beginSegment?.Limit?.StartTime ?? TimeSpan.Zero;
				var endSegmentBegin = endSegment?.Limit?.StartTime ?? TimeSpan.Zero;
				var beginLineEnd = beginLine.VideoStopTime + beginSegmentBegin;
				var endLineBegin = endLine.VideoStartTime + endSegmentBegin;
				if (position <= beginLineEnd) {
					// Position is before beginIndex, so return beginIndex.
					return beginIndex;
				} else if (position >= endLineBegin) {
					// Position is after endIndex, so return endIndex.
					return endIndex;
				}
			}
			if (count <= 3) {
				for (int i = beginIndex; i <= endIndex; i++) {
					line = lines[i];
					var segment = segments.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == line.VideoId);
					if (line.IsInRange(position, segment, allowUnsynched)) {
						return i;
					}
				}
				return -1;
			}
			int midIndex = (endIndex + beginIndex) / 2;
			line = lines[midIndex];
			var midSegment = segments.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == line.VideoId);
			if (line.IsInRange(position, midSegment, allowUnsynched)) {
				return midIndex;
			}
			var segmentStartTime = midSegment?.Limit?.StartTime;
			if (segmentStartTime == null || (!allowUnsynched && !line.IsSynced)) {
				// Recursive calls pass false so the clamping applies only to the outermost range;
				// the middle line has no usable time, so both halves are tried.
				int result = FindLineIndex(lines, position, beginIndex, midIndex - 1, segments, false, allowUnsynched);
				if (result < 0) {
					result = FindLineIndex(lines, position, midIndex + 1, endIndex, segments, false, allowUnsynched);
				}
				return result;
			}
			if ((segmentStartTime.Value + line.VideoStartTime) > position) {
				return FindLineIndex(lines, position, beginIndex, midIndex - 1, segments, false, allowUnsynched);
			} else {
				return FindLineIndex(lines, position, midIndex + 1, endIndex, segments, false, allowUnsynched);
			}
		}

		/// <summary>
		/// Unlike the view-model version this assumes every line is non-null and ordered by
		/// PageLine, so it always picks one half.
		/// </summary>
		public static int FindLineIndex(this IReadOnlyList<TranscriptLine> lines, PageLine pageLine, int beginIndex, int endIndex) {
			int count = endIndex - beginIndex;
			if (count < 0) {
				return -1;
			} else if (count <= 3) {
				for (int i = beginIndex; i <= endIndex; i++) {
					var line = lines[i];
					if (line != null && line.PageLine == pageLine) {
						return i;
					}
				}
				return -1;
			}
			int midIndex = (endIndex + beginIndex) / 2;
			var midLine = lines[midIndex];
			if (midLine.PageLine == pageLine) {
				return midIndex;
			} else {
				if (midLine.PageLine > pageLine) {
					return FindLineIndex(lines, pageLine, beginIndex, midIndex - 1);
				} else {
					return FindLineIndex(lines, pageLine, midIndex + 1, endIndex);
				}
			}
		}

		/// <summary>
		/// Given a list of TranscriptLines (not nullable) returns a subset of the list that is missing the given PageLineRange,
		/// outputting the resulting range or empty list if nothing remains for the given output.
		/// If any lines in the list are missing, this function panics.
		/// </summary>
		public static void WithoutRange(this IReadOnlyList<TranscriptLine> lines, PageLineRange toRemove, out IReadOnlyList<TranscriptLine> beforeRange, out IReadOnlyList<TranscriptLine> afterRange) {
			// Both outputs start empty so every early return leaves them defined.
			beforeRange = [];
			afterRange = [];
			if (lines.Count == 0) {
				return;
			}
			if (!lines.TryGetSingleRange(out var fullRange)) {
				throw new ArgumentException("Transcript lines must be contiguous.", nameof(lines));
			}
			// If the removed range covers both ends of the contiguous lines, nothing remains on
			// either side.
			if (toRemove.Contains(fullRange.Begin) && toRemove.Contains(fullRange.End)) {
				// Everything removed.
				return;
			}
			// With no overlap the whole list lands on one side: a removed range ending before the
			// first line means all lines come after it.
			if (!fullRange.Overlaps(toRemove)) {
				if (toRemove.End < fullRange.Begin) {
					afterRange = lines;
				} else {
					beforeRange = lines;
				}
				return;
			}
			// Lines strictly before the removed range's start form the first part and lines
			// strictly after its end form the second.
			if (toRemove.Begin > fullRange.Begin) {
				beforeRange = lines.Where(l => l.PageLine < toRemove.Begin).ToReadOnly();
			}
			if (toRemove.End < fullRange.End) {
				afterRange = lines.Where(l => l.PageLine > toRemove.End).ToReadOnly();
			}
		}

		/// <summary>
		/// Lines count as one range only when their Index values rise by exactly one each step; the
		/// range then runs from the first line's PageLine to the last line's.
		/// </summary>
		public static bool TryGetSingleRange(this IReadOnlyList<TranscriptLine> lines, out PageLineRange range) {
			range = PageLineRange.Empty;
			if (lines.Count == 0) {
				return false;
			}
			int indexOfLast = lines[0].Index;
			var begin = lines[0].PageLine;
			var end = begin;
			for (int i = 1; i < lines.Count; i++) {
				var current = lines[i];
				if (current.Index != indexOfLast + 1) {
					return false;
				}
				end = current.PageLine;
				indexOfLast++;
			}
			// An Index sequence that runs forward while PageLine goes backward is reported to
			// Guard rather than rejected.
			Guard.IsTrue(begin <= end, "isPageLineOrdered", null, LogLevel.Error);
			range = new(begin, end);
			return true;
		}

		public static bool CorrectSyncTimes(this IReadOnlyList<ITranscriptLineViewModel> lines) {
			return lines.ToItems().CorrectSyncTimes();
		}

		/// <summary>
		/// Works pairwise, changing lines in place, and returns true if any time was changed. For
		/// each pair it makes the stop time no earlier than the start time, and within the same
		/// video it makes the stop time meet the next line's start so consecutive lines leave no
		/// gap or overlap.
		/// </summary>
		public static bool CorrectSyncTimes(this IReadOnlyList<TranscriptLine> lines) {
			bool corrected = false;
			for (int i = 0; i < lines.Count - 1; i++) {
				var line = lines[i];
				var nextLine = lines[i + 1];
				if (line.VideoStopTime < line.VideoStartTime) {
					line.VideoStopTime = line.VideoStartTime;
					corrected = true;
				}
				// Raising a stop time to the next start is done before pushing the next start
				// forward, so a gap is closed by extending this line and an overlap by delaying
				// the next.
				if (line.VideoId == nextLine.VideoId && line.VideoStopTime < nextLine.VideoStartTime) {
					line.VideoStopTime = nextLine.VideoStartTime;
					corrected = true;
				}
				if (line.VideoId == nextLine.VideoId && line.VideoStopTime > nextLine.VideoStartTime) {
					nextLine.VideoStartTime = line.VideoStopTime;
					corrected = true;
				}
				// The next line's own stop time is fixed here because its start may have just
				// moved past it; this also covers the last line, which the loop never visits as
				// the current line.
				if (nextLine.VideoStopTime < nextLine.VideoStartTime) {
					nextLine.VideoStopTime = nextLine.VideoStartTime;
					corrected = true;
				}
			}
			return corrected;
		}
	}
}
