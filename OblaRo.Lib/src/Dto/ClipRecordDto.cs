/*
 * Reads a clip record from XML attributes and child elements and applies it to an IClipRecord. The
 * clip's name and time limit are always written. Designation-only data is applied only when the
 * destination is a Designation: scroll text, hidden video, tuned flags, page-line range,
 * highlighter and edited transcript lines. Yes/no flags arrive as strings that are lowercased and
 * compared with true.ToYesNo().
 */
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto;

public class ClipRecordDto : DataTransferObject<IClipRecord>
{

        public ClipRecordDto() { }

        public override void CopyTo( IClipRecord destination, bool deepCopy = false )
        {
			destination.Name = Name;

			// Video Info

			destination.Limit ??= destination.CreateLimit();
			// The limit is created just above when it is absent. Times are in seconds, so a
			// startTime of 12.5 becomes TimeSpan.FromSeconds(12.5).
			destination.Limit.SegmentBarcodeId = VideoId;
			destination.Limit.SetBeginTime( TimeSpan.FromSeconds( StartTime ) );
			destination.Limit.SetEndTime( TimeSpan.FromSeconds( StopTime ) );

			if (destination is Designation designation)
			{
				var designationAttributes = designation.GetAttributes();

                // A flag is true only when the lowercased attribute equals true.ToYesNo(); a
                // missing attribute gives false.
                designationAttributes.ScrollText = ScrollText?.ToLower() == true.ToYesNo();

				// Edited lines are replaced only when the transcript line elements convert;
				// otherwise the designation keeps its current lines.
				if ( TranscriptLines.TryCreateEach( out var trLines ) )
					designationAttributes.EditedLines = trLines.ToList();

				designationAttributes.HideVideo = IsVideoHidden?.ToLower() == true.ToYesNo();

				designation.Limit.IsStartTuned = StartTuned?.ToLower() == true.ToYesNo();
				designation.Limit.IsStopTuned = StopTuned?.ToLower() == true.ToYesNo();
                // The range is built from the raw firstPGLN and lastPGLN attributes, which are 0
                // when absent.
                designation.Limit.PageLineRange = new PageLineRange( FirstPgLn, LastPgLn );
                designation.Limit.HighlighterId = HighlighterId;
			}
        }

		[XmlAttribute("name")] public string? Name { get; set; }

		/// <summary>
		/// MediaId and AutoId are not serialized; the mediaID attribute binds to L1MediaId.
		/// </summary>
		[XmlIgnore] public string MediaId { get; set; }
		[XmlIgnore] public int AutoId { get; set; }
		[XmlAttribute("mediaID")] public string? L1MediaId { get; set; }

		[XmlAttribute("modifiedOn")] public string? ModifiedOn { get; set; }
		[XmlAttribute("modifiedBy")] public string? ModifiedBy { get; set; }
		[XmlAttribute("createdOn")] public string? CreatedOn { get; set; }

		[XmlAttribute("createdBy")] public string? CreatedBy { get; set; }

		[XmlAttribute("admittedOn")] public string? AdmittedOn { get; set; }

		[XmlAttribute("highlighter")] public int HighlighterId { get; set; }
		[XmlAttribute( "noScene" )] public string? NoScene { get; set; }
		[XmlAttribute("scrollText")] public string? ScrollText { get; set; }
		[XmlAttribute("hideVideo")] public string? IsVideoHidden { get; set; }
		[XmlAttribute("hasText")] public string? HasText { get; set; }

        [XmlAttribute("lastPGLN")] public int LastPgLn { get; set; }

        [XmlAttribute("firstPGLN")] public int FirstPgLn { get; set; }

        [XmlAttribute("stopTuned")] public string? StopTuned { get; set; }

        [XmlAttribute("startTuned")] public string? StartTuned { get; set; }

        [XmlAttribute("stopTime")] public double StopTime { get; set; }

        [XmlAttribute("startTime")] public double StartTime { get; set; }

        [XmlAttribute("videoID")] public int VideoId { get; set; }

        [XmlElement("depoLine")] public TranscriptLineDto[]? TranscriptLines { get; set; }

		[XmlElement("link")] public LinkDto[]? Links { get; set; }

} // class ClipRecordDto
