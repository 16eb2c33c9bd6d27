/*
 * Holds the values a transcript view reports about itself and about text search results.
 * TranscriptInfo describes either a deposition, by deponent names, or another transcript, by name.
 * TranscriptSearchMatchInfo pairs a match list with an optional active match, and changes the
 * active match by building a new value. Each TranscriptSearchMatch is one or more spans, each a
 * range on one line view model, and lists the distinct lines those spans touch. ShiftMatchSpans
 * rewrites spans in place after a line's text changes length, so that existing matches keep
 * marking their text.
 */
using System;
using System.Linq;

using OblaRo.Collections;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Models
{
	/*****************************************************************************/
	public readonly struct TranscriptInfo
	{
		/*************************************************************************/
		public TranscriptInfo(
				string? deponentFirstName, 
				string? deponentLastName, 
				DateTime? date,
				int linesPerPage,
				int maxLineLength,
				bool isModified)
		{
            // Deposition form: the deponent names identify the transcript, so TranscriptName stays
            // null and IsNonDepoTranscript is false.
            DeponentFirstName   = deponentFirstName;
            DeponentLastName    = deponentLastName;
            Date                = date;
            IsNonDepoTranscript = false;
            TranscriptName      = null;
            LinesPerPage        = linesPerPage;
            MaxLineLength       = maxLineLength;
            IsModified          = isModified;
		}

		/*************************************************************************/
		public TranscriptInfo(
				string? nonDepoTranscriptName,
				DateTime? date,
				int linesPerPage,
				int maxLineLength,
				bool isModified)
		{
            // Non-deposition form: only TranscriptName identifies the transcript, so both deponent
            // names are null and IsNonDepoTranscript is true.
            DeponentFirstName   = null;
            DeponentLastName    = null;
            Date                = date;
            IsNonDepoTranscript = true;
            TranscriptName      = nonDepoTranscriptName;
            LinesPerPage        = linesPerPage;
            MaxLineLength       = maxLineLength;
            IsModified          = isModified;
		}

		/*************************************************************************/
		public string? DeponentFirstName { get; }

		/*************************************************************************/
		public string? DeponentLastName { get; }

		/*************************************************************************/
		public string? TranscriptName { get; }

		/*************************************************************************/
		public DateTime? Date { get; }

		/*************************************************************************/
		public bool IsNonDepoTranscript { get; }
		
		/*************************************************************************/
		public int LinesPerPage { get; }
		
		/*************************************************************************/
		public int MaxLineLength { get; }

		/*************************************************************************/
		public bool IsModified { get; }
	}

	/*****************************************************************************/
	public readonly struct TranscriptSearchMatchInfo
	{
		/*************************************************************************/
		public TranscriptSearchMatchInfo(
				IReadOnlyArray<TranscriptSearchMatch> matches,
				TranscriptSearchMatch? activeMatch = null)
		{
            // A default value of this struct, or a null argument here, leaves _matches null.
            // Matches then yields the empty array, so callers never see null.
            _matches        = matches;
            ActiveMatch     = activeMatch;
		}

		/*************************************************************************/
		public TranscriptSearchMatchInfo WithActiveMatch(TranscriptSearchMatch match)
		{
			
			// Returns a new value because the struct is read-only. The match list is passed on as
			// the same reference, and the match is not checked to be one of Matches.
			return new TranscriptSearchMatchInfo(Matches, match);
		}

		/*************************************************************************/
		public TranscriptSearchMatchInfo WithNoActiveMatch()
		{
			
			// HasMatch is unaffected, since it counts Matches and ignores the active match.
			return new TranscriptSearchMatchInfo(Matches, null);
		}
	
		/*************************************************************************/
		public static TranscriptSearchMatchInfo None { get; } = 
					new TranscriptSearchMatchInfo(ReadOnlyArray<TranscriptSearchMatch>.Empty);

		/*************************************************************************/
		public IReadOnlyArray<TranscriptSearchMatch> Matches => _matches 
					?? ReadOnlyArray<TranscriptSearchMatch>.Empty;

		/*************************************************************************/
		public TranscriptSearchMatch? ActiveMatch { get; }

		/*************************************************************************/
		public bool HasMatch => Matches.Count > 0;

		/*************************************************************************/
		private readonly IReadOnlyArray<TranscriptSearchMatch> _matches;

	}

	/*****************************************************************************/
	public class TranscriptSearchMatch
	{
		/*************************************************************************/
		public TranscriptSearchMatch(
				RangeI range,
				ITranscriptLineViewModel line)
			: 
				this(ReadOnlyArray.AsReadOnlyArrayOf(new TranscriptSearchMatchSpan(range, line)))
		{
		}

		/*************************************************************************/
		public TranscriptSearchMatch(
				IReadOnlyArray<TranscriptSearchMatchSpan> spans)
		{
            // Lines is computed once here, so later replacing Spans leaves Lines as it was.
            // ShiftMatchSpans only moves ranges on a line a span already has, so the set of lines
            // stays the same.
            Spans   = spans;
            // Repeated lines are dropped when several spans sit on one line. For example, spans on
            // lines A, A, B give Lines A, B.
            Lines   = ReadOnlyArray.ToReadOnly(Spans.Select(s => s.Line).Distinct());
		}

		/*************************************************************************/
		public IReadOnlyArray<TranscriptSearchMatchSpan> Spans { get; set; }
		
		/*************************************************************************/
		public IReadOnlyArray<ITranscriptLineViewModel> Lines { get; set; }

		/*************************************************************************/
		/// <summary>
		/// Moves the matches' spans on the line that begin after the index by the shift, so that they
		/// still mark their text once the text before them has changed length.
		/// </summary>
		public static void ShiftMatchSpans(
				IEnumerable<TranscriptSearchMatch> matches,
				ITranscriptLineViewModel line,
				int afterIndex,
				int shift)
		{
			// Every match gets a new span array, even when none of its spans move. The match
			// objects are changed in place, so any holder of a match sees the shifted ranges.
			foreach (var match in matches)
			{
				// Only spans on the given line whose Begin is strictly greater than afterIndex
				// move, and both ends move by shift. With afterIndex 5 and shift 3, a span 10..14
				// becomes 13..17, while one starting at 5 stays put. A negative shift moves spans
				// left. The == on the interface type compares references.
				match.Spans = match.Spans.Select(s => s.Line == line && s.Range.Begin > afterIndex
					? new TranscriptSearchMatchSpan(new RangeI(s.Range.Begin + shift, s.Range.End + shift), line)
					: s
				).ToReadOnly();
			}
		}
	}

	/*****************************************************************************/
	public class TranscriptSearchMatchSpan
	{
		/*************************************************************************/
		public TranscriptSearchMatchSpan(
				RangeI range,
				ITranscriptLineViewModel line)
		{
            // Each span belongs to one line view model. Its range is the part of that line's text
            // the span marks.
            Range       = range;
            Line        = line;
		}

		/*************************************************************************/
		public ITranscriptLineViewModel Line { get; }
		
		/*************************************************************************/
		public RangeI Range { get; }
	}
}
