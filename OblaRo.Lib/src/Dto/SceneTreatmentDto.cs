/*
 * Holds one treatment entry of a script in XML, with its flags, display order and media id as
 * attributes and the full treatment as a nested element. CopyTo only forwards to the nested
 * Treatment and does nothing when that is absent.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Models;

namespace OblaRo.Dto
{
    public class SceneTreatmentDto : DataTransferObject<IAnnotationRecord>
    {
        public SceneTreatmentDto()
        { }

        public override void CopyTo(IAnnotationRecord destination, bool deepCopy = false) =>
            Treatment?.CopyTo(destination);

        [XmlAttribute("flags")]
        public int Flags { get; set; }
        [XmlAttribute("displayOrder")]
        public int DisplayOrder { get; set; }
        [XmlAttribute("barcode")]
        public string MediaId { get; set; }

        [Obsolete("this info is now contained in the Treatment property; here for backward compatibility with v3")]
        [XmlAttribute("splitScreenCaseId")]
        public string SplitScreenCaseId { get; set; }

        [Obsolete("this info has been removed; here for backward compatibility with v3")]
        [XmlAttribute("caseId")]
        public string CaseId { get; set; }

        /// <summary>
        /// Kept out of the XML, this is the in-memory key that SceneDto compares with a scene's
        /// attachment to compute its index.
        /// </summary>
        [XmlIgnore]
        public int AutoId { get; set; }

        [XmlElement("data")]
        public string Ocz { get; set; }

        [XmlElement("OblaRoMediaTreatment")]
        public TreatmentDto Treatment { get; set; }
    }
}
