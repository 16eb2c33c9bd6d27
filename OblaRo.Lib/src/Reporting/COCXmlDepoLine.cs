/*
 * Represents one transcript line and moves it between a TranscriptLine, another instance and an
 * XML element. A line holds a prefix, text, page, line, a combined page-line number, a video span,
 * and edit, sync and redaction flags. SetProperties clears the object and then reads each
 * attribute that is present, ToXmlNode writes all eleven attributes back, and Compare orders lines
 * by the combined page-line number. The PGLN property ties page and line together: setting it
 * derives page and line, and reading it recomputes it from them when both are positive.
 * CheckVideoPosition measures how far a playback time lies from the line's video span.
 */
namespace OblaRo.Reporting
{
    using OblaRo.Models;
    using System;
    using System.Xml;
    using System.Xml.XPath;

    public class COCXmlDepoLine : COCXmlBase {
        public const string XML_ELEMENT_DEPO_LINE = "depoLine";
        public const string XML_ATTRIBUTE_DEPO_LINE_PREFIX = "prefix";
        public const string XML_ATTRIBUTE_DEPO_LINE_TEXT = "text";
        public const string XML_ATTRIBUTE_DEPO_LINE_PAGE = "page";
        public const string XML_ATTRIBUTE_DEPO_LINE_LINE = "line";
        public const string XML_ATTRIBUTE_DEPO_LINE_PGLN = "pgLN";
        public const string XML_ATTRIBUTE_DEPO_LINE_VIDEO = "videoID";
        public const string XML_ATTRIBUTE_DEPO_LINE_VIDEO_START = "videoStart";
        public const string XML_ATTRIBUTE_DEPO_LINE_VIDEO_STOP = "videoStop";
        public const string XML_ATTRIBUTE_DEPO_LINE_IS_EDITED = "isEdited";
        public const string XML_ATTRIBUTE_DEPO_LINE_IS_SYNCHED = "isSynched";
        public const string XML_ATTRIBUTE_DEPO_LINE_IS_REDACTED = "isRedacted";

        protected string m_strPrefix = "";
        protected string m_strText = "";
        protected long m_lPage = 0;
        protected int m_iLine = 0;
        /// <summary>
        /// Cached combined page-line number. It is kept in step with m_lPage and m_iLine only
        /// through SetPGLN and GetPGLN, because the Page and Line setters and SetProperties write
        /// these fields directly.
        /// </summary>
        protected long m_lPGLN = 0;
        /// <summary>
        /// The video ID defaults to the string "0", both here and in Clear.
        /// </summary>
        protected string m_strVideoID = "0";
        protected double m_dVideoStart = 0.00;
        protected double m_dVideoStop = 0.00;
        protected bool m_bIsEdited = false;
        protected bool m_bIsSynched = false;
        protected bool m_bIsRedacted = false;


        public COCXmlDepoLine()
        {
        }

        public COCXmlDepoLine(COCXmlDepoLine sourceLine)
        {
            if (sourceLine != null)
            {
                Copy(sourceLine);
            }
        }

        /// <summary>
        /// Page and Line are assigned before PGLN, and the PGLN setter then rederives them from
        /// line.PgLn. If PgLn is not positive, both are reset to zero, so PgLn decides the final
        /// page and line. VideoId is stored as its string form.
        /// </summary>
        public COCXmlDepoLine(TranscriptLine line)
        {
            Prefix = line.Prefix;
            Text = line.Text;
            Line = line.Line;
            Page = line.Page;
            PGLN = line.PgLn;
            VideoID = line.VideoId.ToString();
            VideoStart = line.VideoStart;
            VideoStop = line.VideoStop;
            IsEdited = line.IsEdited;
            IsSynched = line.IsSynced;
            IsRedacted = line.IsRedacted;
        }

        /// <summary>
        /// Follows the same order as the constructor above. Reading sourceLine.PGLN may first
        /// recompute the source's value from its page and line, and this line's page and line are
        /// then derived from that value.
        /// </summary>
        public void Copy(COCXmlDepoLine sourceLine)
        {
            base.Copy(sourceLine);
            Prefix = sourceLine.Prefix;
            Text = sourceLine.Text;
            Line = sourceLine.Line;
            Page = sourceLine.Page;
            PGLN = sourceLine.PGLN;
            VideoID = sourceLine.VideoID;
            VideoStart = sourceLine.VideoStart;
            VideoStop = sourceLine.VideoStop;
            IsEdited = sourceLine.IsEdited;
            IsSynched = sourceLine.IsSynched;
            IsRedacted = sourceLine.IsRedacted;
        }

        /// <summary>
        /// Restores the same defaults as the field initializers and leaves base-class state alone.
        /// SetProperties relies on this so that attributes absent from the XML read as defaults
        /// rather than leftovers.
        /// </summary>
        public void Clear()
        {
            m_strPrefix = "";
            m_strText = "";
            m_lPage = 0;
            m_iLine = 0;
            m_lPGLN = 0;
            m_strVideoID = "0";
            m_dVideoStart = 0.00;
            m_dVideoStop = 0.00;
            m_bIsEdited = false;
            m_bIsSynched = false;
            m_bIsRedacted = false;
        }

        /// <summary>
        /// Orders lines by PGLN ascending: 0 when equal, 1 when this line's PGLN is greater, -1
        /// when it is smaller. Any exception, such as xmlBase being null or not a COCXmlDepoLine,
        /// yields -1. Each PGLN read goes through GetPGLN, which may update the cached value on
        /// either line.
        /// </summary>
        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            try
            {
                if (PGLN == ((COCXmlDepoLine)xmlBase).PGLN)
                {
                    return 0;
                }
                else if (PGLN > ((COCXmlDepoLine)xmlBase).PGLN)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Clears first, so each missing or empty attribute keeps its default. A non-numeric value
        /// makes Convert throw; the error is logged, the method returns false, and the object keeps
        /// only what was read before it. The doubles use the invariant culture, so "12.5" parses as
        /// 12.5 on any machine locale. Page, line and pgLN go straight into the fields, so a later
        /// PGLN read recomputes from page and line when both are positive.
        /// </summary>
        public bool SetProperties(XPathNavigator xpNavigator)
        {
            string strTmp = "";

            try
            {
                Clear();
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_PREFIX, "")) != null && strTmp.Length > 0)
                {
                    m_strPrefix = strTmp;
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_TEXT, "")) != null && strTmp.Length > 0)
                {
                    m_strText = strTmp;
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_PAGE, "")) != null && strTmp.Length > 0)
                {
                    m_lPage = Convert.ToInt64(strTmp);
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_LINE, "")) != null && strTmp.Length > 0)
                {
                    m_iLine = Convert.ToInt32(strTmp);
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_PGLN, "")) != null && strTmp.Length > 0)
                {
                    m_lPGLN = Convert.ToInt64(strTmp);
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_VIDEO, "")) != null && strTmp.Length > 0)
                {
                    m_strVideoID = strTmp;
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_VIDEO_START, "")) != null && strTmp.Length > 0)
                {
                    m_dVideoStart = Convert.ToDouble(strTmp, System.Globalization.CultureInfo.InvariantCulture);
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_VIDEO_STOP, "")) != null && strTmp.Length > 0)
                {
                    m_dVideoStop = Convert.ToDouble(strTmp, System.Globalization.CultureInfo.InvariantCulture);
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_IS_EDITED, "")) != null && strTmp.Length > 0)
                {
                    m_bIsEdited = AsBool(strTmp);
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_IS_SYNCHED, "")) != null && strTmp.Length > 0)
                {
                    m_bIsSynched = AsBool(strTmp);
                }
                if ((strTmp = xpNavigator.GetAttribute(XML_ATTRIBUTE_DEPO_LINE_IS_REDACTED, "")) != null && strTmp.Length > 0)
                {
                    m_bIsRedacted = AsBool(strTmp);
                }
                return (true);
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, memberName: "SetProperties");
                return (false);
            }
        }

        /// <summary>
        /// A null node makes CreateNavigator throw inside the try, which is logged and returned as
        /// false.
        /// </summary>
        public bool SetProperties(XmlNode xmlNode)
        {
            System.Xml.XPath.XPathNavigator Nav = null;
            try
            {
                if ((Nav = xmlNode.CreateNavigator()) != null)
                {
                    return SetProperties(Nav);
                }
                return (false);
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export, memberName: "SetProperties");
                return (false);
            }
        }

        /// <summary>
        /// The element is named strName, or "depoLine" when strName is null or empty. The loop runs
        /// once: the first failed AddAttribute breaks out and null is returned, so the caller gets
        /// either a complete element or nothing, and must append it itself. pgLN is written from
        /// the stored field, which GetPGLN refreshes only when it is called.
        /// </summary>
        public override System.Xml.XmlNode ToXmlNode(System.Xml.XmlDocument xmlDocument, string strName)
        {
            XmlElement xmlLineTmp = null;
            string strTag = "";
            bool bSuccess = false;

            if (strName != null && strName.Length > 0)
            {
                strTag = strName;
            }
            else
            {
                strTag = XML_ELEMENT_DEPO_LINE;
            }
            if ((xmlLineTmp = xmlDocument.CreateElement(strTag)) != null)
            {
                while (!bSuccess)
                {
                    if (!AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_PREFIX, m_strPrefix) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_TEXT, m_strText) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_PAGE, m_lPage) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_LINE, m_iLine) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_PGLN, m_lPGLN) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_VIDEO, m_strVideoID) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_VIDEO_START, XmlConvert(m_dVideoStart)) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_VIDEO_STOP, XmlConvert(m_dVideoStop)) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_IS_EDITED, XmlConvert(m_bIsEdited)) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_IS_SYNCHED, XmlConvert(m_bIsSynched)) ||
                        !AddAttribute(xmlLineTmp, XML_ATTRIBUTE_DEPO_LINE_IS_REDACTED, XmlConvert(m_bIsRedacted)))
                    {
                        break;
                    }
                    else
                    {
                        bSuccess = true;
                    }
                }
            }
            if (!bSuccess)
            {
                return (null);
            }
            return (xmlLineTmp);
        }

        /// <summary>
        /// Joins prefix and text as "prefix. text". A period is added if the prefix lacks one, and
        /// a space only if the text does not already start with one. For example, prefix "Q" with
        /// text "Where?" gives "Q. Where?", and "A." with " Yes" gives "A. Yes". An empty prefix
        /// returns the text alone.
        /// </summary>
        public string GetFullText()
        {
            string strRet = "";
            if (m_strPrefix != null && m_strPrefix.Length > 0)
            {
                strRet = m_strPrefix;
                if (!strRet.EndsWith("."))
                {
                    strRet += ".";
                }
                if (m_strText.Length > 0)
                {
                    if (!m_strText.StartsWith(" "))
                    {
                        strRet += " " + m_strText;
                    }
                    else
                    {
                        strRet += m_strText;
                    }
                }
            }
            else
            {
                strRet = m_strText;
            }
            return (strRet);
        }

        /// <summary>
        /// Returns 0 when dPosition falls inside the video span widened by dTolerance on both
        /// sides. Otherwise it returns the signed distance to the nearest unwidened edge: negative
        /// before the start, positive after the stop. With start 10, stop 15 and tolerance 0.5, a
        /// position of 9.7 gives 0, 9 gives -1, and 16 gives 1.
        /// </summary>
        public double CheckVideoPosition(double dPosition, double dTolerance)
        {
            if (dPosition >= (m_dVideoStart - dTolerance) && dPosition <= (m_dVideoStop + dTolerance))
            {
                return (0.00);
            }
            else if (dPosition < m_dVideoStart)
            {
                return (dPosition - m_dVideoStart);
            }
            return (dPosition - m_dVideoStop);
        }

        /// <summary>
        /// Exact check with no tolerance, so only positions from start to stop inclusive return 0.
        /// </summary>
        public double CheckVideoPosition(double dPosition)
        {
            return (CheckVideoPosition(dPosition, 0.00));
        }

        /// <summary>
        /// A positive value derives page and line through COCHelper. Zero or a negative value
        /// clears both to 0, so assigning PGLN can wipe a page and line set earlier.
        /// </summary>
        public void SetPGLN(long lPGLN)
        {
            m_lPGLN = lPGLN;
            if (m_lPGLN > 0)
            {
                m_lPage = COCHelper.PGLNToPage(m_lPGLN);
                m_iLine = COCHelper.PGLNToLine(m_lPGLN);
            }
            else
            {
                m_lPage = 0;
                m_iLine = 0;
            }
        }

        /// <summary>
        /// When page and line are both positive they take precedence: PGLN is recomputed from them
        /// and cached. Otherwise the stored value, possibly 0, is returned. As a result, reading
        /// PGLN can change m_lPGLN.
        /// </summary>
        public long GetPGLN()
        {
            if (m_lPage > 0 && m_iLine > 0)
            {
                m_lPGLN = COCHelper.GetPGLN(m_lPage, m_iLine);
            }
            return (m_lPGLN);
        }

        public string Prefix
        {
            get { return m_strPrefix; }
            set { m_strPrefix = value; }
        }

        public string Text
        {
            get { return m_strText; }
            set { m_strText = value; }
        }

        public long Page
        {
            get { return m_lPage; }
            set { m_lPage = value; }
        }

        public int Line
        {
            get { return m_iLine; }
            set { m_iLine = value; }
        }

        public long PGLN
        {
            get { return GetPGLN(); }
            set { SetPGLN(value); }
        }

        public string VideoID
        {
            get { return m_strVideoID; }
            set { m_strVideoID = value; }
        }

        public double VideoStart
        {
            get { return m_dVideoStart; }
            set { m_dVideoStart = value; }
        }

        public double VideoStop
        {
            get { return m_dVideoStop; }
            set { m_dVideoStop = value; }
        }

        public bool IsEdited
        {
            get { return m_bIsEdited; }
            set { m_bIsEdited = value; }
        }

        public bool IsSynched
        {
            get { return m_bIsSynched; }
            set { m_bIsSynched = value; }
        }

        public bool IsRedacted
        {
            get { return m_bIsRedacted; }
            set { m_bIsRedacted = value; }
        }
    }
}
