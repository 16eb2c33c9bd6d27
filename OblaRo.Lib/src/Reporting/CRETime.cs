/*
 * Holds one labelled duration entry with an optional highlighter number. It is written as a Time
 * element whose label and duration attributes are always present and whose highlighter attribute
 * appears only when the number is positive. Entries are built through the three-value constructor
 * or the setters and collected by CRETimes.
 */
using System.Xml;

namespace OblaRo.Reporting
{
    public class CRETime : COCXmlBase
    {
        private const string XML_ELEMENT_TIME = "Time";
        private const string XML_ATTRIBUTE_TIME_LABEL = "label";
        private const string XML_ATTRIBUTE_TIME_DURATION = "duration";
        private const string XML_ATTRIBUTE_SCENE_HIGHLIGHTER = "highlighter";

        /// <summary>
        /// Label and duration start empty, so a default-constructed entry still writes both
        /// attributes.
        /// </summary>
        private string m_strLabel = "";
        private string m_strDuration = "";
        /// <summary>
        /// Defaults to 0, which means no highlighter attribute is written.
        /// </summary>
        private int m_iHighlighter;

        public CRETime() : base()
        {
        }

        public CRETime(string strLabel, string strDuration, int iHighlighter) : base()
        {
            m_strLabel = strLabel;
            m_strDuration = strDuration;
            m_iHighlighter = iHighlighter;
        }

        /// <summary>
        /// Returns -1 for every argument and ignores lSortOn, so no two entries ever compare as
        /// equal.
        /// </summary>
        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return -1;
        }

        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlElement = null;
            bool bSuccess = false;
            string strElementName = "";

            if (strName != null && strName.Length > 0)
            {
                strElementName = strName;
            }
            else
            {
                strElementName = XML_ELEMENT_TIME;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                // A one-pass loop that break leaves when a required attribute cannot be added;
                // bSuccess then stays false and null is returned.
                for (bSuccess = false; !bSuccess;)
                {
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_TIME_LABEL, Label)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_TIME_DURATION, Duration)) break;
                    // Zero or negative values leave the attribute out. The result of adding it is
                    // not checked, so a failure here still yields the element.
                    if (Highlighter > 0)
                    {
                        AddAttribute(xmlElement, XML_ATTRIBUTE_SCENE_HIGHLIGHTER, Highlighter);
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

        public string Label
        {
            get { return m_strLabel; }
            set { m_strLabel = value; }
        }

        public string Duration
        {
            get { return m_strDuration; }
            set { m_strDuration = value; }
        }

        public int Highlighter
        {
            get { return m_iHighlighter; }
            set { m_iHighlighter = value; }
        }
    }
}
