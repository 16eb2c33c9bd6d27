/*
 * Collects exhibits built from media records and writes them as one Exhibits element, each exhibit
 * as a child element carrying its barcode.
 */
using System.Xml;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    /// <summary>
    /// The exhibits of a presentation in a legacy report, written as an Exhibits element.
    /// </summary>
    public class CREExhibits : COCSortedCollection
    {
        public const string XML_ELEMENT_EXHIBITS = "Exhibits";

        /// <summary>
        /// Returns the new exhibit so the caller can keep a reference to it.
        /// </summary>
        public CREExhibit Add(IL1Media media)
        {
            var exhibit = new CREExhibit(media);
            base.Add(exhibit);
            return exhibit;
        }

        public XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            var xmlElement = xmlDocument.CreateElement(string.IsNullOrEmpty(strName) ? XML_ELEMENT_EXHIBITS : strName);
            // An exhibit whose ToXmlNode returns null is left out; an empty collection still gives
            // an empty element.
            foreach (CREExhibit exhibit in this)
            {
                if (exhibit.ToXmlNode(xmlDocument) is XmlNode node)
                {
                    xmlElement.AppendChild(node);
                }
            }

            return xmlElement;
        }
    }
}
