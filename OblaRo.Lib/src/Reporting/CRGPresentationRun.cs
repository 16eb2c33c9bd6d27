/*
 * Holds one presentation-run report and turns it into the Report element that CRGFile.Save writes.
 * The report carries a cover title and id, a format style, the presentations and times, plus the
 * base report data. LegacyDesignationReportBuilder fills one instance per script record, then
 * saves it.
 */
using OblaRo.IO;
using System;
using System.Xml;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Reporting
{
    public class CRGPresentationRun : CRGFile
    {
        // Members
        protected OblaRo.Settings.DesignationReportType m_eStyle;
        protected string m_strCoverTitle = "";
        protected string m_strCoverId = "";
        protected CREPresentations m_rePresentations = new CREPresentations();
        protected CRETimes m_reTimes = new CRETimes();

        // Constants
        private const string XML_ATTRIBUTE_REPORT_STYLE = "format";
        private const string XML_ATTRIBUTE_LOGO_FILESPEC = "imageurl";
        private const string XML_ATTRIBUTE_COVER_TITLE = "coverTitle";
        private const string XML_ATTRIBUTE_COVER_ID = "coverId";

        /// <summary>
        /// Sets the report type that the base ToXmlNode writes. Gives the presentations a
        /// COCXmlComparer with KeepSorted turned off.
        /// </summary>
        public CRGPresentationRun( IFileManager fileManager ) : base( fileManager )
        {
            m_eReportType = EOCReportTypes.PresentationRun;
            m_rePresentations.Comparer = new COCXmlComparer();
            m_rePresentations.KeepSorted = false;
        }

        // Methods

        public string CoverTitle
        {
            get { return m_strCoverTitle; }
            set { m_strCoverTitle = value; }
        }

        public string CoverId
        {
            get { return m_strCoverId; }
            set { m_strCoverId = value; }
        }

        public CREPresentations Presentations { get { return m_rePresentations; } }

        public CRETimes Times { get { return m_reTimes; } }

        public OblaRo.Settings.DesignationReportType Style
        {
            get { return m_eStyle; }
            set { m_eStyle = value; }
        }

        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return -1;
        }

        /// <summary>
        /// Presentations are emptied first, then the base Clear empties the highlighters.
        /// Close(true) reaches this override.
        /// </summary>
        public override void Clear()
        {
            if (m_rePresentations != null)
                m_rePresentations.Clear();
            base.Clear();
        }

        /// <summary>
        /// Extends the base element with the format, coverTitle, coverId and imageurl attributes.
        /// The presentations child is required: if the collection is non-empty but serializes to
        /// null, the whole method returns null. The times child is optional and is left out when it
        /// serializes to null. The loop header runs the body once, as in CRGFile.Open.
        /// </summary>
        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            XmlElement xfReportElement = null;
            XmlNode xfChildNode = null;
            bool bSuccessful = false;

            for (; !bSuccessful; bSuccessful = true)
            {
                if ((xfReportElement = (XmlElement)base.ToXmlNode(xmlDocument, strName)) == null)
                    break;

                // The format value is the style's enum name in lower case.
                if (!AddAttribute( xfReportElement, XML_ATTRIBUTE_REPORT_STYLE, Style.ToString().ToLower() ) ||
                    !AddAttribute( xfReportElement, XML_ATTRIBUTE_COVER_TITLE, CoverTitle ) ||
                    !AddAttribute( xfReportElement, XML_ATTRIBUTE_COVER_ID, CoverId ) ||
                    !AddAttribute( xfReportElement, XML_ATTRIBUTE_LOGO_FILESPEC, GetLogoFileSpec() ) )
                    break;

                // Add the presentation(s)
                if( m_rePresentations != null && m_rePresentations.Count > 0 )
                {
                    if( ( xfChildNode = m_rePresentations.ToXmlNode( xmlDocument, "" ) ) == null )
                        break;
                    xfReportElement.AppendChild( xfChildNode );
                }
                // Add the times
                if( m_reTimes != null && m_reTimes.Count > 0 )
                {
                    if( ( xfChildNode = m_reTimes.ToXmlNode( xmlDocument, "" ) ) != null )
                        xfReportElement.AppendChild( xfChildNode );
                }
            }
            return ( !bSuccessful ? null : xfReportElement );
        }
    }
}
