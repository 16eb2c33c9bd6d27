using System;
using System.Xml;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    /// <summary>
    /// A highlighter as listed in a legacy report: its number, description and color, and the
    /// designated time added up under it while the report is built.
    /// </summary>
    public class CREHighlighter : COCXmlBase
    {
        public const string XML_ELEMENT_HIGHLIGHTER = "Highlighter";
        private const string XML_ATTRIBUTE_HIGHLIGHTER_NUMBER = "number";
        private const string XML_ATTRIBUTE_HIGHLIGHTER_NAME = "name";
        private const string XML_ATTRIBUTE_HIGHLIGHTER_COLOR = "color";

        public CREHighlighter(Highlighter highlighter)
        {
            Number = highlighter.Id;
            Description = highlighter.Description ?? "";
            Color = highlighter.Color.Hex;
        }

        public int Number { get; }

        public string Description { get; }

        /// <summary>
        /// The color as #RRGGBB.
        /// </summary>
        public string Color { get; }

        /// <summary>
        /// The designated time under this highlighter.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Ordered by number.
        /// </summary>
        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return Number.CompareTo(((CREHighlighter)xmlBase).Number);
        }

        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            var xmlElement = xmlDocument.CreateElement(string.IsNullOrEmpty(strName) ? XML_ELEMENT_HIGHLIGHTER : strName);
            if (!AddAttribute(xmlElement, XML_ATTRIBUTE_HIGHLIGHTER_NUMBER, Number) ||
                !AddAttribute(xmlElement, XML_ATTRIBUTE_HIGHLIGHTER_NAME, Description) ||
                !AddAttribute(xmlElement, XML_ATTRIBUTE_HIGHLIGHTER_COLOR, Color))
            {
                return null;
            }

            return xmlElement;
        }
    }
}
