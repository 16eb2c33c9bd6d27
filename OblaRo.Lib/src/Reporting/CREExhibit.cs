using System.Xml;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    /// <summary>
    /// A top-level media record (document, deposition...) shown or linked in a presentation,
    /// listed by its media ID in the legacy report.
    /// </summary>
    public class CREExhibit : COCXmlBase
    {
        public const string XML_ELEMENT_EXHIBIT = "Exhibit";
        private const string XML_ATTRIBUTE_EXHIBIT_BARCODE = "barcode";

        public CREExhibit(IL1Media media)
        {
            Media = media;
            Barcode = media.Id ?? "";
        }

        public IL1Media Media { get; }

        /// <summary>
        /// The media ID.
        /// </summary>
        public string Barcode { get; }

        /// <summary>
        /// Ordered by media ID.
        /// </summary>
        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return string.Compare(Barcode, ((CREExhibit)xmlBase).Barcode, System.StringComparison.OrdinalIgnoreCase);
        }

        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            var xmlElement = xmlDocument.CreateElement(string.IsNullOrEmpty(strName) ? XML_ELEMENT_EXHIBIT : strName);
            return AddAttribute(xmlElement, XML_ATTRIBUTE_EXHIBIT_BARCODE, Barcode) ? xmlElement : null;
        }
    }
}
