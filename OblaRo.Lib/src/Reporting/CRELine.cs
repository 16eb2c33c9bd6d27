/*
 * Wraps one deposition transcript line for a report. It reads page, line number, PGLN, prefix and
 * text through the attached COCXmlDepoLine, and adds up to eight highlighter flags and a list of
 * links. ToXmlNode writes the line as an element whose attributes hold those values, a short
 * summary of the links and one hN attribute for each flag that is set. Each read-only property
 * returns 0 or an empty string when no depo line is attached, so a bare line still serialises.
 * Compare orders lines by page and then by line number.
 */
using System.Xml;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class CRELine : COCXmlBase
    {
        /// <summary>
        /// SetHighlighterFlag accepts highlighter numbers from 1 up to this value; they map to
        /// array slots 0 to 7.
        /// </summary>
        public const int RELINE_MAX_HIGHLIGHTERS = 8;

        private const string XML_ELEMENT_LINE = "Line";
        private const string XML_ATTRIBUTE_LINE_PAGE = "page";
        private const string XML_ATTRIBUTE_LINE_NUMBER = "number";
        private const string XML_ATTRIBUTE_LINE_PREFIX = "prefix";
        private const string XML_ATTRIBUTE_LINE_TEXT = "text";
        private const string XML_ATTRIBUTE_LINE_LINKS = "links";

        /// <summary>
        /// Supplies every positional and text value. It may be null, in which case the properties
        /// return 0 or "".
        /// </summary>
        private COCXmlDepoLine m_depoLine;
        /// <summary>
        /// Created lazily by GetLinks, so it stays null until a caller asks for links; ToXmlNode
        /// and GetLinksAttribute check for null before using it.
        /// </summary>
        private IndexedList<Link> m_aLinks;
        /// <summary>
        /// Slot i holds the state of highlighter i+1.
        /// </summary>
        private bool[] m_highlighterFlags = new bool[RELINE_MAX_HIGHLIGHTERS];

        public CRELine() : base()
        {
            ClearHighlighterFlags();
        }

        /// <summary>
        /// Keeps a reference to the given depo line rather than a copy of it.
        /// </summary>
        public CRELine(COCXmlDepoLine depoLine) : base()
        {
            m_depoLine = depoLine;
            ClearHighlighterFlags();
        }

        /// <summary>
        /// With a null source, the new line keeps its freshly created all-false flag array and has
        /// no depo line.
        /// </summary>
        public CRELine(CRELine O)
        {
            if (O != null)
            {
                Copy(O);
            }
        }

        /// <summary>
        /// The DepoLine reference is shared between the two lines, and this line's m_aLinks is left
        /// as it was.
        /// </summary>
        public void Copy(CRELine O)
        {
            DepoLine = O.DepoLine;
            // Copies the flag array, so setting a highlighter on either line leaves the other as
            // it was.
            HighlighterFlags = (bool[])O.HighlighterFlags.Clone();
        }

        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            CRELine xmlLine = (CRELine)xmlBase;

            long lPage = xmlLine.Page;
            int iLineNumber = xmlLine.Number;

            if (Page == lPage)
            {
                if (Number == iLineNumber)
                {
                    return 0;
                }
                else if (Number >= iLineNumber)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            else if (Page >= lPage)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }

        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlElement = null;
            bool bSuccess = false;
            string strElementName = "";
            string highlighterId;

            if (strName != null && strName.Length > 0)
            {
                strElementName = strName;
            }
            else
            {
                strElementName = XML_ELEMENT_LINE;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // The loop body runs at most once and acts as a block that break can leave. If a
                // required attribute fails, bSuccess is never set, so the method returns null
                // instead of a partial element.
                for (bSuccess = false; !bSuccess;)
                {
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_LINE_PAGE, Page)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_LINE_NUMBER, Number)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_LINE_PREFIX, Prefix)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_LINE_TEXT, Text)) break;

                    // The links attribute is written only when there is at least one link, and its
                    // return value is not checked.
                    if (m_aLinks != null && m_aLinks.Count > 0)
                    {
                        AddAttribute(xmlElement, XML_ATTRIBUTE_LINE_LINKS, GetLinksAttribute());
                    }

                    // Flag slot i becomes attribute "h{i+1}". A line with highlighters 1 and 3 set
                    // gets h1="true" and h3="true"; flags that are not set write nothing.
                    for (int i = 0; i < RELINE_MAX_HIGHLIGHTERS; ++i)
                    {
                        if (m_highlighterFlags[i])
                        {
                            highlighterId = string.Format("h{0}", i + 1);
                            AddAttribute(xmlElement, highlighterId, "true");
                        }
                    }

                    bSuccess = true;
                }

            }

            if (!bSuccess)
            {
                return null;
            }

            return xmlElement;
        }

        /// <summary>
        /// Numbers outside 1 to RELINE_MAX_HIGHLIGHTERS are ignored without error. For example, 0
        /// or 9 changes nothing, and 3 sets slot 2.
        /// </summary>
        public void SetHighlighterFlag(long lNumber, bool bState)
        {
            if (lNumber >= 1 && lNumber <= RELINE_MAX_HIGHLIGHTERS)
            {
                m_highlighterFlags[lNumber - 1] = bState;
            }
        }

        public void ClearHighlighterFlags()
        {
            for (int i = 0; i < RELINE_MAX_HIGHLIGHTERS; ++i)
            {
                m_highlighterFlags[i] = false;
            }
        }

        /// <summary>
        /// Creates the list on the first call, so the result is never null and later additions are
        /// seen by ToXmlNode.
        /// </summary>
        public IndexedList<Link> GetLinks()
        {
            if (m_aLinks == null)
            {
                m_aLinks = new IndexedList<Link>();
            }

            return m_aLinks;
        }

        /// <summary>
        /// Builds one summary string from the links. It starts with the first link's barcode, then
        /// adds " - " and the second barcode for exactly two links, or " ... " and the last barcode
        /// for three or more. A link without an attachment shows as "clear". Example: barcodes B1,
        /// B2, B3 give "B1 ... B3", B1 plus a link without an attachment gives "B1 - clear", and no
        /// links give "".
        /// </summary>
        private string GetLinksAttribute()
        {
            string strValue = "";

            if (m_aLinks != null && m_aLinks.Count > 0)
            {
                if (m_aLinks[0].Attachment != null)
                {
                    strValue = m_aLinks[0].Attachment.Barcode;
                }
                else
                {
                    strValue = "clear";
                }

                if (m_aLinks.Count > 1)
                {
                    if (m_aLinks.Count == 2)
                    {
                        if (m_aLinks[1].Attachment != null)
                        {
                            strValue = strValue + " - " + m_aLinks[1].Attachment.Barcode;
                        }
                        else
                        {
                            strValue = strValue + " - clear";
                        }
                    }
                    else
                    {
                        if (m_aLinks[m_aLinks.Count - 1].Attachment != null)
                        {
                            strValue = strValue + " ... " + m_aLinks[m_aLinks.Count - 1].Attachment.Barcode;
                        }
                        else
                        {
                            strValue = strValue + " ... clear";
                        }
                    }
                }
            }

            return strValue;
        }

        public COCXmlDepoLine DepoLine
        {
            get { return m_depoLine; }
            set { m_depoLine = value; }
        }

        public long Page
        {
            get
            {
                if (m_depoLine == null)
                    return 0;
                return m_depoLine.Page;
            }
        }

        public int Number
        {
            get
            {
                if (m_depoLine == null)
                    return 0;
                return m_depoLine.Line;
            }
        }

        /// <summary>
        /// Read through from the depo line; CRELines.Find and CRELines.SetHighlighter match lines
        /// on this value.
        /// </summary>
        public long PGLN
        {
            get
            {
                if (m_depoLine == null)
                    return 0;
                return m_depoLine.PGLN;
            }
        }

        public string Prefix
        {
            get
            {
                if (m_depoLine == null)
                    return "";
                return m_depoLine.Prefix;
            }
        }

        public string Text
        {
            get
            {
                if (m_depoLine == null)
                    return "";
                return m_depoLine.Text;
            }
        }

        /// <summary>
        /// The setter replaces the array itself. ToXmlNode and SetHighlighterFlag index up to
        /// RELINE_MAX_HIGHLIGHTERS, so an assigned array needs at least that many elements.
        /// </summary>
        public bool[] HighlighterFlags
        {
            get { return m_highlighterFlags; }
            set { m_highlighterFlags = value; }
        }

        /// <summary>
        /// Goes through GetLinks, so reading it creates the list if it does not exist yet.
        /// </summary>
        public IndexedList<Link> Links
        {
            get { return GetLinks(); }
        }
    }
}
