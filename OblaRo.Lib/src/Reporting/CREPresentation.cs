/*
 * Builds the XML element for one presentation in a report. The element's attributes come from the
 * attached script record and from the transcript of the presentation's single deponent, and its
 * child elements come from the scene, timing and exhibit collections. Callers fill Scenes, Times,
 * Exhibits and CxDeponents through the properties, then call ToXmlNode. The maxLineLength
 * attribute is worked out from the scene lines present at that moment. The transcript is looked up
 * lazily and cached. Clear empties every collection and drops both records, so the same object can
 * be filled again.
 */
using System;
using System.Xml;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Report node for one presentation, holding its scenes, timing rows and exhibits.
    /// </summary>
    public class CREPresentation : COCXmlBase
    {
        /// <summary>
        /// Element and attribute names used by ToXmlNode; XML_ELEMENT_PRESENTATION is used as the
        /// element name whenever the caller passes a null or empty name.
        /// </summary>
        private const string XML_ELEMENT_PRESENTATION = "Presentation";
        private const string XML_ATTRIBUTE_PRESENTATION_MEDIA_ID = "mediaId";
        private const string XML_ATTRIBUTE_PRESENTATION_NAME = "name";
        private const string XML_ATTRIBUTE_PRESENTATION_DEPONENT = "deponent";
        private const string XML_ATTRIBUTE_PRESENTATION_DEPOSITION_DATE = "date";
        private const string XML_ATTRIBUTE_PRESENTATION_MAX_LINE_LENGTH = "maxLineLength";

        private IScriptRecord m_cxPresentation;
        /// <summary>
        /// Filled by callers through CxDeponents; it feeds the deponent and date attributes only
        /// while it holds exactly one entry.
        /// </summary>
        private IndexedList<Deposition> m_cxDeponents = new IndexedList<Deposition>();
        private CREScenes m_reScenes = new CREScenes();
        private CRETimes m_reTimes = new CRETimes();
        private CREExhibits m_reExhibits = new CREExhibits();
        /// <summary>
        /// Kept only for callers through Duration; ToXmlNode does not write it.
        /// </summary>
        private TimeSpan m_dDuration;
        /// <summary>
        /// Stays null while the deponent list does not hold exactly one entry, or while that entry
        /// has no transcript.
        /// </summary>
        private Transcript m_cxTranscript;

        public CREPresentation() : base()
        {
            // Sets up the comparers and sort modes before any record is attached, so items added
            // later are placed by the right rule.
            Constructor();
        }

        public CREPresentation(IScriptRecord cxPresentation) : base()
        {
            Constructor();
            SetCxPresentation(cxPresentation);
        }

        /// <summary>
        /// Always returns -1, so presentations carry no meaningful order of their own.
        /// </summary>
        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return -1;
        }

        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlElement = null;
            XmlNode childNode = null;
            bool bSuccess = false;
            string strElementName = "";
            string strDeponent = "";

            if (strName != null && strName.Length > 0)
            {
                strElementName = strName;
            }
            else
            {
                strElementName = XML_ELEMENT_PRESENTATION;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // Runs at most once: a failed required attribute breaks out with bSuccess still
                // false, and the method returns null.
                for (bSuccess = false; !bSuccess;)
                {
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_PRESENTATION_MEDIA_ID, MediaId)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_PRESENTATION_NAME, Name)) break;
                    // The deponent is taken from the Deponent property.
                    strDeponent = Deponent;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_PRESENTATION_DEPONENT, strDeponent)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_PRESENTATION_DEPOSITION_DATE, DepositionDate)) break;
                    // Written before the child lists, so the width reflects scene lines as they
                    // are when the XML is built.
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_PRESENTATION_MAX_LINE_LENGTH, GetMaxLineLength())) break;

                    // A null or empty collection adds no child element; the children that are
                    // written appear in the order scenes, times, exhibits.
                    if (m_reScenes != null && m_reScenes.Count > 0)
                    {
                        // A child that fails to build is skipped, and the presentation element is
                        // still returned.
                        if ((childNode = m_reScenes.ToXmlNode(xmlDocument, "")) != null)
                        {
                            xmlElement.AppendChild(childNode);
                        }
                    }

                    if (m_reTimes != null && m_reTimes.Count > 0)
                    {
                        if ((childNode = m_reTimes.ToXmlNode(xmlDocument, "")) != null)
                        {
                            xmlElement.AppendChild(childNode);
                        }
                    }

                    if (m_reExhibits != null && m_reExhibits.Count > 0)
                    {
                        if ((childNode = m_reExhibits.ToXmlNode(xmlDocument, "")) != null)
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
        /// Empties the child collections but keeps the objects, so references from Scenes, Times
        /// and Exhibits stay valid.
        /// </summary>
        public void Clear()
        {
            if (m_reScenes != null)
            {
                m_reScenes.Clear();
            }

            if (m_reTimes != null)
            {
                m_reTimes.Clear();
            }

            if (m_reExhibits != null)
            {
                m_reExhibits.Clear();
            }

            if (m_cxDeponents != null)
            {
                m_cxDeponents.Clear();
            }

            // Dropping the cached transcript lets a later GetCxTranscript call read the deponent
            // list again.
            m_cxPresentation = null;
            m_cxTranscript = null;
        }

        public void SetCxPresentation(IScriptRecord cxPresentation)
        {
            m_cxPresentation = cxPresentation;
        }

        /// <summary>
        /// Gives an empty string when no transcript is found, so the deponent attribute is still
        /// written, just empty.
        /// </summary>
        public string GetDeponent()
        {
            Transcript cxTranscript = null;
            string strValue = "";

            if ((cxTranscript = GetCxTranscript()) != null)
            {
                strValue = cxTranscript.Deponent;
            }

            return strValue;
        }

        /// <summary>
        /// Gives an empty string when no transcript is found; otherwise the date is formatted by
        /// COCHelper.FormatReportDate.
        /// </summary>
        public string GetDepositionDate()
        {
            Transcript cxTranscript = null;
            string strValue = "";

            if ((cxTranscript = GetCxTranscript()) != null)
            {
                strValue = COCHelper.FormatReportDate(cxTranscript.Date);
            }

            return strValue;
        }

        /// <summary>
        /// Longest line text across all scene lines, or 80 when there are none or an error is
        /// swallowed.
        /// </summary>
        public int GetMaxLineLength()
        {
            int iMaxChars = 0;

            // An exception from any line stops the whole scan. The longest length seen before it
            // is kept, and only a result of zero becomes 80.
            try
            {
                if (m_reScenes != null && m_reScenes.Count > 0)
                {
                    foreach (CREScene xmlScene in m_reScenes)
                    {
                        if (xmlScene.Lines != null && xmlScene.Lines.Count > 0)
                        {
                            foreach (CRELine xmlLine in xmlScene.Lines)
                            {
                                // For example, scene lines of 12, 64 and 40 characters give 64; a
                                // line with no deposition line counts as 0.
                                if (xmlLine.Text.Length > iMaxChars)
                                {
                                    iMaxChars = xmlLine.Text.Length;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            if (iMaxChars <= 0)
            {
                iMaxChars = 80;
            }

            return iMaxChars;
        }

        /// <summary>
        /// Scenes and times keep insertion order; only exhibits are kept sorted as they are added.
        /// </summary>
        private void Constructor()
        {
            m_reScenes.Comparer = new COCXmlComparer();
            m_reScenes.KeepSorted = false;
            m_reTimes.Comparer = new COCXmlComparer();
            m_reTimes.KeepSorted = false;
            m_reExhibits.Comparer = new COCXmlComparer();
            m_reExhibits.KeepSorted = true;
        }

        /// <summary>
        /// A transcript is taken only when exactly one deponent is attached; with none or several,
        /// Deponent and DepositionDate are empty. Once found it is cached until Clear.
        /// </summary>
        private Transcript GetCxTranscript()
        {
            // While the cache is null, the lookup is tried again on every call. Once the cache is
            // set, later changes to the deponent list have no effect until Clear.
            if (m_cxTranscript == null && m_cxDeponents != null && m_cxDeponents.Count == 1)
            {
                m_cxTranscript = m_cxDeponents[0].Transcript;
            }

            return m_cxTranscript;
        }

        public IScriptRecord CxPresentation
        {
            get { return m_cxPresentation; }
            // Setting a new record does not clear the cached transcript, so the deponent and date
            // still come from the earlier lookup until Clear.
            set { SetCxPresentation(value); }
        }

        public IndexedList<Deposition> CxDeponents
        {
            get { return m_cxDeponents; }
        }

        public CREScenes Scenes
        {
            get { return m_reScenes; }
        }

        public CRETimes Times
        {
            get { return m_reTimes; }
        }

        public CREExhibits Exhibits
        {
            get { return m_reExhibits; }
        }

        public string MediaId
        {
            get
            {
                // MediaId and Name both give an empty string when no record is attached, so the
                // required attributes can still be written.
                if (m_cxPresentation == null)
                    return "";
                return m_cxPresentation.Id;
            }
        }

        public string Name
        {
            get { return m_cxPresentation?.Name ?? string.Empty; }
        }

        public TimeSpan Duration
        {
            get { return m_dDuration; }
            set { m_dDuration = value; }
        }

        public string Deponent
        {
            get { return GetDeponent(); }
        }

        public string DepositionDate
        {
            get { return GetDepositionDate(); }
        }
    }
}
