using System;
using System.Globalization;
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto
{
	/// <summary>
	/// One transcript line as XML attributes; flags travel as strings so a false flag can be left
	/// out of the file entirely.
	/// </summary>
	public class TranscriptLineDto : CreateableDto<TranscriptLine>
	{
		/// <summary>
		/// Constructor
		/// </summary>

		public TranscriptLineDto() { }

		/// <summary>
		/// Constructor
		/// </summary>

		public TranscriptLineDto(TranscriptLine source)
		{
			Page = source.Page;
			Line = source.Line;
			VideoStart = source.VideoStart;
			VideoStop = source.VideoStop;
			VideoId = source.VideoId;
			// Empty prefixes are written as null so the prefix attribute is omitted; CopyTo turns
			// a missing prefix back into an empty string.
			Prefix = source.Prefix.NullIfEmpty();
			Text = source.Text ?? string.Empty;
			// A false flag becomes null and is not written; on load any value other than the true
			// marker, including a missing attribute, reads as false.
			IsEdited = source.IsEdited.ToYesNull();
			IsSynched = source.IsSynced.ToYesNull();
			IsRedacted = source.IsRedacted.ToYesNull();
			// Written with the invariant culture so the decimal separator is a dot on every
			// machine; at most three decimals are kept, so 87.12345 is stored as 87.123 and 90 as
			// 90.
			SyncScore = source.SyncScore?.ToString("0.###", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Constructor
		/// </summary>

		public TranscriptLineDto(int page, int line, string prefix, string text)
		{
			Page = page;
			Line = line;
			Prefix = prefix;
			Text = text;
		}

		/// <summary>
		/// Copies properties to a TranscriptLine
		/// </summary>

		public override void CopyTo(TranscriptLine destination, bool deepCopy = false)
		{
			// PgLn is never read here; the page and line numbers alone define the line's position.
			destination.Page = Page;
			destination.Line = Line;
			destination.VideoId = VideoId;
			destination.Prefix = Prefix ?? string.Empty;
			destination.Text = Text ?? string.Empty;
			// Compared ignoring case, so a file written with a differently cased true marker still
			// loads as true.
			destination.IsEdited = string.Equals(IsEdited, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
			destination.IsSynced = string.Equals(IsSynched, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
			destination.IsRedacted = string.Equals(IsRedacted, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
			destination.VideoStart = VideoStart;
			destination.VideoStop = VideoStop;

			// A missing or unparsable score becomes null rather than zero, so an unscored line
			// stays distinct from a score of 0 when saved again.
			destination.SyncScore = !float.TryParse(SyncScore,NumberStyles.Float,CultureInfo.InvariantCulture,out var n) ? 
				(float?) null : n;
		}

		/// <summary>
		/// Line prefix (empty for non-CVC)
		/// </summary>
		[XmlAttribute("prefix")]
		public string Prefix { get; set; }

		/// <summary>
		/// Line text
		/// </summary>
		[XmlAttribute("text")]
		public string Text { get; set; }

		/// <summary>
		/// Page number
		/// </summary>
		[XmlAttribute("page")]
		public int Page { get; set; }

		/// <summary>
		/// Line number
		/// </summary>
		[XmlAttribute("line")]
		public int Line { get; set; }

		/// <summary>
		/// Page:Line key (Ignored when exporting, generated in TranscriptLine property)
		/// </summary>
		[XmlAttribute("pgLN")]
		public string PgLn { get; set; }

		/// <summary> 
		/// Sync score (0 - 100)
		/// </summary>
		[XmlAttribute("syncScore")]
		public string SyncScore { get; set; }

		/// <summary>
		/// VideoId
		/// </summary>
		[XmlAttribute("videoID")]
		public int VideoId { get; set; }

		/// <summary>
		/// Video start for the line
		/// </summary>
		[XmlAttribute("videoStart")]
		public double VideoStart { get; set; }

		/// <summary>
		/// Video stop for the line
		/// </summary>
		[XmlAttribute("videoStop")]
		public double VideoStop { get; set; }

		/// <summary>
		/// Is the line editted?
		/// </summary>
		[XmlAttribute("isEdited")]
		public string IsEdited { get; set; }

		/// <summary>
		/// Is the line synched ?
		/// </summary>
		[XmlAttribute("isSynched")]
		public string IsSynched { get; set; }

		/// <summary>
		/// Is the line redacted ?
		/// </summary>
		[XmlAttribute("isRedacted")]
		public string IsRedacted { get; set; }
	}
}
