/*
 * Builds the report view of one deposition. From a COCXmlDeposition it creates a CRELine for every
 * transcript line and records the length of the longest line text. Deponent names, date and lines
 * per page are read through the deposition on each access and fall back to empty or zero values
 * when none is set. ToXmlNode writes a Transcript element with those values as attributes and the
 * lines as a nested Lines element. Compare orders transcripts by date.
 */
using System;
using System.Xml;

namespace OblaRo.Reporting
{
    public class CRETranscript : COCXmlBase
    {
        private const string XML_ELEMENT_TRANSCRIPT = "Transcript";
        private const string XML_ATTRIBUTE_TRANSCRIPT_NAME = "name";
        private const string XML_ATTRIBUTE_TRANSCRIPT_DATE = "date";
        private const string XML_ATTRIBUTE_TRANSCRIPT_LINES_PER_PAGE = "linesPerPage";
        private const string XML_ATTRIBUTE_TRANSCRIPT_MAX_LINE_LENGTH = "maxLineLength";

        /// <summary>
        /// Replacing it through XmlDeposition or SetXmlDeposition rebuilds m_reLines and
        /// m_iMaxLineLength, keeping them in step with the deposition.
        /// </summary>
        private COCXmlDeposition m_xmlDeposition;
        private CRELines m_reLines = new CRELines();
        private int m_iMaxLineLength;

        public CRETranscript() : base()
        {
            // The lines get a comparer but stay unsorted, so they keep the deposition's line
            // order, which CRELines.SetHighlighter relies on.
            m_reLines.Comparer = new COCXmlComparer();
            m_reLines.KeepSorted = false;
        }

        public CRETranscript(COCXmlDeposition xmlDeposition) : base()
        {
            m_reLines.Comparer = new COCXmlComparer();
            m_reLines.KeepSorted = false;
            // Runs after the comparer is set, so the lines are added to an already configured
            // collection.
            SetXmlDeposition(xmlDeposition);
        }

        /// <summary>
        /// Parses both formatted Date strings as dates and compares the time values. If either
        /// string fails to parse, it compares the Date strings themselves instead. lSortOn is
        /// ignored, and the argument must be a CRETranscript.
        /// </summary>
        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            CRETranscript xmlTranscript = (CRETranscript)xmlBase;

            try
            {
                DateTime dThis = Convert.ToDateTime(Date);
                DateTime dThat = Convert.ToDateTime(xmlTranscript.Date);

                if (dThis == dThat)
                {
                    return 0;
                }
                else
                {
                    return dThis < dThat ? -1 : 1;
                }
            }
            catch
            {
                return Date.CompareTo(xmlTranscript.Date);
            }
        }

        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlElement = null;
            XmlNode childNode = null;
            bool bSuccess = false;
            string strElementName = "";

            if (strName != null && strName.Length > 0)
            {
                strElementName = strName;
            }
            else
            {
                strElementName = XML_ELEMENT_TRANSCRIPT;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // A one-pass loop. If any header attribute fails, it exits before the lines are
                // added and the method returns null.
                for (bSuccess = false; !bSuccess;)
                {
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_TRANSCRIPT_NAME, DeponentName)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_TRANSCRIPT_DATE, Date)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_TRANSCRIPT_LINES_PER_PAGE, LinesPerPage)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_TRANSCRIPT_MAX_LINE_LENGTH, MaxLineLength)) break;
                    
                    // The Lines child is omitted when there are no lines; passing "" selects the
                    // default Lines element name.
                    if (m_reLines != null && m_reLines.Count > 0)
                    {
                        if ((childNode = m_reLines.ToXmlNode(xmlDocument, "")) != null)
                        {
                            xmlElement.AppendChild(childNode);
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
        /// Always clears the lines and resets the maximum first, so a null deposition, or one
        /// without a transcript, leaves the transcript empty. Each depo line is wrapped by
        /// reference, not copied. Example: line texts of lengths 12, 40 and 7 give a MaxLineLength
        /// of 40.
        /// </summary>
        public void SetXmlDeposition(COCXmlDeposition xmlDeposition)
        {
            m_xmlDeposition = xmlDeposition;

            if (m_reLines != null)
            {
                m_reLines.Clear();
                m_iMaxLineLength = 0;

                if (m_xmlDeposition != null && m_xmlDeposition.Transcript != null)
                {
                    foreach (COCXmlDepoLine O in m_xmlDeposition.Transcript)
                    {
                        m_reLines.Add(new CRELine(O));
                        if (O.Text.Length > m_iMaxLineLength)
                        {
                            m_iMaxLineLength = O.Text.Length;
                        }
                    }
                }
            }
        }

        public COCXmlDeposition XmlDeposition
        {
            get { return m_xmlDeposition; }
            set { SetXmlDeposition(value); }
        }

        /// <summary>
        /// Returns the collection itself, so callers highlight or clear these same line objects.
        /// </summary>
        public CRELines Lines
        {
            get { return m_reLines; }
        }

        /// <summary>
        /// Set only by SetXmlDeposition; lines added to Lines afterwards do not change it.
        /// </summary>
        public int MaxLineLength
        {
            get { return m_iMaxLineLength; }
        }

        public string DeponentName
        {
            get
            {
                if (m_xmlDeposition == null)
                    return "";
                return m_xmlDeposition.DeponentName;
            }
        }

        public string DeponentFirstName
        {
            get
            {
                if (m_xmlDeposition == null)
                    return "";
                return m_xmlDeposition.DeponentFirstName;
            }
        }

        public string DeponentLastName
        {
            get
            {
                if (m_xmlDeposition == null)
                    return "";
                return m_xmlDeposition.DeponentLastName;
            }
        }

        public string Date
        {
            get
            {
                if (m_xmlDeposition == null)
                    return "";
                // The date goes through COCHelper.FormatReportDate on each read, and Compare
                // parses this formatted string.
                return COCHelper.FormatReportDate(m_xmlDeposition.Date);
            }
        }

        public int LinesPerPage
        {
            get
            {
                if (m_xmlDeposition == null)
                    return 0;
                return m_xmlDeposition.LinesPerPage;
            }
        }
    }
}
