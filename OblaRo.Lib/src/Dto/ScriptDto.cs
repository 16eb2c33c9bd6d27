/*
 * Describes one presentation in XML: its name and media id, then its scenes, designations,
 * treatments and highlighters, each array written as repeated elements with no wrapping element.
 */
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    public class ScriptDto : DataTransferObject
    {
        public ScriptDto()
        { }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("mediaID")]
        public string MediaId { get; set; }

        [XmlElement("scene")]
        public SceneDto[] Scenes { get; set; }

        [XmlElement("designation")]
        public ClipRecordDto[] ClipRecords { get; set; }

        [XmlElement("treatment")]
        public SceneTreatmentDto[] Treatments { get; set; }

        [XmlElement("highlighter")]
        public DesignationHighlighterDto[] Highlighters { get; set; }
    }
}
