using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Drawing
{
	/// <summary>
	/// A run of transcript lines shown by scrolling text, with the time range they cover. Ranges
	/// used for keyframes scroll the text in step with the video; others are shown as they are.
	/// </summary>
	public class ScrollingTextRange
	{
		public ScrollingTextRange(IReadOnlyArray<TranscriptLine> lines)
			: this(lines, (ISceneRecord?)null)
		{
		}

		/// <summary>
		/// The lines of a scene (or of no scene); the range covers the lines' video times.
		/// </summary>
		public ScrollingTextRange(IReadOnlyArray<TranscriptLine> lines, ISceneRecord? scene)
			: this(lines, GetTimeRange(lines), TimeSpan.Zero, null)
		{
			Scene = scene;
		}

		public ScrollingTextRange(IReadOnlyArray<TranscriptLine> lines, TimeRange timeRange, TimeSpan offset, Highlighter? highlighter, bool useForKeyFrames = false)
		{
			Lines = lines ?? ReadOnlyArray<TranscriptLine>.Empty;
			TimeRange = timeRange;
			Offset = offset;
			Highlighter = highlighter;
			UseForKeyFrames = useForKeyFrames;
		}

		public IReadOnlyArray<TranscriptLine> Lines { get; }

		public TimeRange TimeRange { get; }

		/// <summary>
		/// How far the lines' times are moved on the timeline that plays them.
		/// </summary>
		public TimeSpan Offset { get; }

		/// <summary>
		/// The highlighter of the designation the lines come from, if any.
		/// </summary>
		public Highlighter? Highlighter { get; }

		public ISceneRecord? Scene { get; }

		/// <summary>
		/// Whether the scroll animation follows these lines' times.
		/// </summary>
		public bool UseForKeyFrames { get; }

		public override string ToString() => $"{{{Lines.Count} lines {TimeRange}}}";

		private static TimeRange GetTimeRange(IReadOnlyArray<TranscriptLine> lines)
		{
			if (lines == null || lines.Count == 0)
				return TimeRange.Empty;

			return new TimeRange(lines.First().VideoRange.Begin, lines.Last().VideoRange.End);
		}
	}
}
