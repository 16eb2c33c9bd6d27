/*
 * Builds the XML form of one scene from an ISceneRecord, copying its timing, auto-advance flag,
 * attachment type and id and its barcode, and links it to its attachment by position. Index holds
 * the zero-based position of the entry whose AutoId matches the attachment's. For a treatment
 * attachment the search is in the treatments array, and for a designation or clip attachment it is
 * in the clip records.
 */
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Models;
using OblaRo.Extensions;

namespace OblaRo.Dto
{
    public class SceneDto : DataTransferObject
    {
        public SceneDto()
        {
        }

        public SceneDto(ISceneRecord source, SceneTreatmentDto[] treatments, ClipRecordDto[] clipRecords)
        {
            WaitSeconds = source.WaitSeconds;
            var autoNext = source.Attributes?.IsAutoAdvance ?? false;
            // Designation scenes store the flag inverted. A designation scene whose attributes say
            // auto-advance gets the false form, and one with no attributes at all gets the true
            // form.
            AutoAdvance = (source is DesignationScene ? !autoNext : autoNext).ToYesNo();
            AttachmentType = source.SourceType.ToString();
            AttachmentMediaId = source.Attachment?.MediaId.ToString();
            BarcodeId = source.BarcodeId;
            IsHidden = false.ToYesNo();

            if (treatments != null && AttachmentType == MediaType.Treatment.ToString())
            {
                var match = treatments.FirstOrDefault(i => i.AutoId == source.Attachment?.AutoId);

                if (match != null)
                    Index = Array.IndexOf(treatments, match).ToString();

                // Treatment scenes stop here, so an unmatched treatment leaves Index null instead
                // of falling through to the clip search.
                return;
            }

            if (clipRecords != null && (AttachmentType == MediaType.Designation.ToString() || AttachmentType == MediaType.Clip.ToString()))
            {
                var match = clipRecords.FirstOrDefault(i => i.AutoId == source.Attachment?.AutoId);

                if (match != null)
                    Index = Array.IndexOf(clipRecords, match).ToString();
            }
        }

        [XmlAttribute("sourceXmlIndex")]
        public string Index { get; set; }
        [XmlAttribute("waitSeconds")]
        public double WaitSeconds { get; set; }
        [XmlAttribute("autoAdvance")]
        public string AutoAdvance { get; set; }
        [XmlAttribute("sourceType")]
        public string AttachmentType { get; set; }
        [XmlAttribute("sourceId")]
        public string AttachmentMediaId { get; set; }
        [XmlAttribute("barcodeId")]
        public int BarcodeId { get; set; }
        [XmlAttribute("isHidden")]
        public string IsHidden { get; set; }
    }
}
