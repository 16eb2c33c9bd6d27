/*
 * Root of an export document: an oblaRo element holding repeated presentation and deposition
 * elements, constructed with a null version.
 */
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    [XmlRoot("oblaRo")]
    public class ScriptExportDto : RootDto
    {
        public ScriptExportDto() : base(null)
        { }

        [XmlElement("presentation")]
        public ScriptDto[] Scripts { get; set; }

        [XmlElement("deposition")]
        public DepositionDto[] Depositions { get; set; }
    }
}
