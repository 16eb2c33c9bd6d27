/*
 * Maps a designation read from XML attributes and child elements onto a Designation model. CopyTo
 * writes the name, the scroll-text flag and any edited transcript lines into the destination's
 * Attributes. It then creates a Limit if there is none, and fills in its tuning flags, page-line
 * range, segment id, start and stop times and highlighter. Yes/no strings are lowercased and
 * compared with true.ToYesNo(), so a null string reads as false.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    public class DesignationDto : DataTransferObject<Designation>
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// XmlIgnore keeps MediaId and AutoId out of XML; the "mediaID" attribute binds to
        /// DepositionMediaId instead.
        /// </summary>
        [XmlIgnore]
        public string MediaId { get; set; }

        [XmlIgnore]
        public int AutoId { get; set; }

        [XmlAttribute("mediaID")]
        public string DepositionMediaId { get; set; }

        [XmlAttribute("modifiedOn")]
        public string ModifiedOn { get; set; }

        [XmlAttribute("modifiedBy")]
        public string ModifiedBy { get; set; }

        [XmlAttribute("createdOn")]
        public string CreatedOn { get; set; }

        [XmlAttribute("createdBy")]
        public string CreatedBy { get; set; }

        [XmlAttribute("highlighter")]
        public int HighlighterId { get; set; }

        [XmlAttribute("noScene")]
        public string NoScene { get; set; }

        [XmlAttribute("scrollText")]
        public string ScrollText { get; set; }

        [XmlAttribute("hasText")]
        public string HasText { get; set; }

        [XmlAttribute("lastPGLN")]
        public int LastPgLn { get; set; }

        [XmlAttribute("firstPGLN")]
        public int FirstPgLn { get; set; }

        [XmlAttribute("stopTuned")]
        public string StopTuned { get; set; }

        [XmlAttribute("startTuned")]
        public string StartTuned { get; set; }

        [XmlAttribute("stopTime")]
        public float StopTime { get; set; }

        [XmlAttribute("startTime")]
        public float StartTime { get; set; }

        [XmlAttribute("videoID")]
        public int VideoId { get; set; }
        
        [XmlElement("depoLine")]
        public TranscriptLineDto[] TranscriptLines { get; set; }

        [XmlElement("link")]
        public LinkDto[] Links { get; set; }

        public DesignationDto() { }

        public override void CopyTo(Designation destination, bool deepCopy = false)
        {
            destination.Name = Name;

            var designationOptions = destination.Attributes;
            // ScrollText?.ToLower() is null when ScrollText is null, and null never equals the yes
            // string, so the flag becomes false.
            designationOptions.ScrollText = ScrollText?.ToLower() == true.ToYesNo();

            // EditedLines is replaced only when TryCreateEach returns true; otherwise the
            // destination keeps the lines it already had.
            if (TranscriptLines.TryCreateEach(out var transcriptLines))
            {
                designationOptions.EditedLines = transcriptLines.ToList();
            }

            // A missing Limit is created with the destination's DataContext so the assignments
            // below have a target; an existing Limit is updated in place.
            if (destination.Limit == null)
            {
                destination.Limit = new Limit(destination.DataContext);
            }

            destination.Limit.IsStartTuned = StartTuned?.ToLower() == true.ToYesNo();
            destination.Limit.IsStopTuned = StopTuned?.ToLower() == true.ToYesNo();
            // FirstPgLn and LastPgLn are passed in that order, so the range runs from the first
            // page-line to the last.
            destination.Limit.PageLineRange = new PageLineRange(FirstPgLn, LastPgLn);
            destination.Limit.SegmentBarcodeId = VideoId;
            destination.Limit.Start = StartTime;
            destination.Limit.Stop = StopTime;
            destination.Limit.HighlighterId = HighlighterId;
        }
    }

}
