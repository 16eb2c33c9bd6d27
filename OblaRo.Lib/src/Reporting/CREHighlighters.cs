using System;
using System.Collections.Generic;
using System.Xml;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    /// <summary>
    /// The highlighters of a legacy report, written as a Highlighters element.
    /// </summary>
    public class CREHighlighters : COCSortedCollection
    {
        public const string XML_ELEMENT_HIGHLIGHTERS = "Highlighters";

        public CREHighlighters()
        {
            Comparer = new COCXmlComparer();
            KeepSorted = false;
        }

        /// <summary>
        /// Replaces the list with one entry for each highlighter, in number order.
        /// </summary>
        public void Fill(IEnumerable<Highlighter> highlighters)
        {
            Clear();
            foreach (var highlighter in highlighters)
            {
                Add(new CREHighlighter(highlighter));
            }

            Sort();
        }

        /// <summary>
        /// Sets every highlighter's added-up time back to zero.
        /// </summary>
        public void ClearDurations()
        {
            foreach (CREHighlighter highlighter in this)
            {
                highlighter.Duration = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// The entry at <paramref name="lIndex"/> or, when the index is negative, the entry with the
        /// highlighter number <paramref name="iNumber"/>; null when there is none.
        /// </summary>
        public CREHighlighter Find(long lIndex, int iNumber)
        {
            if (lIndex >= 0)
            {
                return GetAt((int)lIndex) as CREHighlighter;
            }

            foreach (CREHighlighter highlighter in this)
            {
                if (highlighter.Number == iNumber)
                {
                    return highlighter;
                }
            }

            return null;
        }

        public XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            var xmlElement = xmlDocument.CreateElement(string.IsNullOrEmpty(strName) ? XML_ELEMENT_HIGHLIGHTERS : strName);
            foreach (CREHighlighter highlighter in this)
            {
                if (highlighter.ToXmlNode(xmlDocument) is XmlNode node)
                {
                    xmlElement.AppendChild(node);
                }
            }

            return xmlElement;
        }
    }
}
