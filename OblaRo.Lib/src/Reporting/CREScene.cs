/*
 * Builds the XML element for one scene in a presentation report. The barcode and duration come
 * from the scene record. The source label and the designated range come from the scene's
 * attachment, which is handled differently when it is a designation, a clip or neither. AddLines
 * wraps a designation's transcript lines in CRELine objects and orders them, and ToXmlNode nests
 * them under the scene. The Case given to the constructor is used only when GetSource converts the
 * deposition. Replacing the scene record resets the highlighter.
 */
using System;
using System.Xml;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Report node for one scene: its barcode, source, designated range, duration, highlighter and
    /// transcript lines.
    /// </summary>
    public class CREScene : COCXmlBase
    {
        private const string XML_ELEMENT_SCENE = "Scene";
        private const string XML_ATTRIBUTE_SCENE_BARCODE = "barcode";
        private const string XML_ATTRIBUTE_SCENE_DESIGNATION = "designation";
        private const string XML_ATTRIBUTE_SCENE_SOURCE = "source";
        private const string XML_ATTRIBUTE_SCENE_DURATION = "duration";
        private const string XML_ATTRIBUTE_SCENE_HIGHLIGHTER = "highlighter";

        /// <summary>
        /// m_reLines stays null until AddLines gets a designation with lines, so Lines can return
        /// null. An m_iHighlighter of 0 means no highlighter attribute is written.
        /// </summary>
        private ISceneRecord m_cxScene;
        private CRELines m_reLines;
        private int m_iHighlighter;

        public CREScene() : base()
        {
        }

        /// <summary>
        /// Case is get-only, so it can be set only here; the parameterless constructor leaves it
        /// null for GetSource's deposition conversion.
        /// </summary>
        public CREScene(ISceneRecord cxScene, Case c) : base()
        {
            Case = c;
            SetCxScene(cxScene);
        }

        /// <summary>
        /// Always returns -1, so scenes carry no meaningful order of their own.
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

            if (strName != null && strName.Length > 0)
            {
                strElementName = strName;
            }
            else
            {
                strElementName = XML_ELEMENT_SCENE;
            }

            if ((xmlElement = xmlDocument.CreateElement(strElementName)) != null)
            {
                for (bSuccess = false; !bSuccess;)
                {
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_SCENE_BARCODE, Barcode)) break;
                    if (!AddAttribute(xmlElement, XML_ATTRIBUTE_SCENE_SOURCE, GetSource())) break;

                    // Computed twice; the attribute is left out when the source is neither a
                    // designation nor a clip.
                    if (GetDesignatedRange().Length > 0)
                    {
                        AddAttribute(xmlElement, XML_ATTRIBUTE_SCENE_DESIGNATION, GetDesignatedRange());
                    }
                    // Duration is -1 when there is no scene, so the attribute is then left out
                    // along with zero-length scenes.
                    if (Duration > 0)
                    {
                        AddAttribute(xmlElement, XML_ATTRIBUTE_SCENE_DURATION, COCHelper.SecondsToString(Duration, 0));
                    }
                    // Callers set Highlighter after the scene record; a value of 0 or below leaves
                    // the attribute out.
                    if (Highlighter > 0)
                    {
                        AddAttribute(xmlElement, XML_ATTRIBUTE_SCENE_HIGHLIGHTER, Highlighter);
                    }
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
        /// Resets the highlighter to 0, so a highlighter must be set again after the scene changes.
        /// </summary>
        public void SetCxScene(ISceneRecord cxScene)
        {
            m_cxScene = cxScene;
            m_iHighlighter = 0;
        }

        /// <summary>
        /// Replaces any earlier lines with the designation's lines and sorts them by page and line.
        /// A null or empty designation leaves the current lines untouched.
        /// </summary>
        public void AddLines(COCXmlDesignation xmlDesignation)
        {
            if (xmlDesignation != null && xmlDesignation.Transcript != null && xmlDesignation.Transcript.Count > 0)
            {
                if (m_reLines == null)
                {
                    // The list is built unsorted, so each Add only appends; the single Sort at the
                    // end orders the lines once.
                    m_reLines = new CRELines();
                    m_reLines.Comparer = new COCXmlComparer();
                    m_reLines.KeepSorted = false;
                }
                else
                {
                    m_reLines.Clear();
                }

                foreach (COCXmlDepoLine xmlLine in xmlDesignation.Transcript)
                {
                    m_reLines.Add(new CRELine(xmlLine));
                }

                m_reLines.Sort();

            }
        }

        private string GetDesignatedRange()
        {
            string strText = string.Empty;

            // Designation is tested first, so a source that matches both cases gets the page-line
            // range. A source that matches neither gives an empty string, and no designation
            // attribute is written.
            switch (CxSource)
            {
                case Designation cxDesignation:
                {
                    strText = $"{cxDesignation.Limit.FirstPageLine.PageLineText} - {cxDesignation.Limit.LastPageLine.PageLineText}";
                    break;
                }

                case IClipRecord cxClip:
                {
                    // A clip range joins the limit's start and stop times in their default string
                    // form.
                    strText = $"{cxClip.Limit.StartTime} - {cxClip.Limit.StopTime}";
                    break;
                }
            }

            return strText;
        }

        /// <summary>
        /// Defaults to the source barcode. A clip that is not a designation shows the deposition
        /// id; a designation shows deponent name and date, first from the deposition XML and else
        /// from the transcript. A formatting error keeps the barcode.
        /// </summary>
        private string GetSource()
        {
            COCXmlDeposition xmlDeposition = null;
            string strSource = "";
            IL2Media cxL2Media = null;
            Deposition cxDeposition = null;

            // With no scene or no attachment, the source stays an empty string, which is still
            // written as the required source attribute.
            if (CxSource != null)
            {
                strSource = CxSource.Barcode;

                if (CxSource is Designation || CxSource is IClipRecord)
                {
                    // If either media lookup returns nothing, or the top-level media is not a
                    // Deposition, the barcode stays as the source.
                    if ((cxL2Media = CxSource.FindL2Media()) != null)
                    {
                        if ((cxDeposition = cxL2Media.FindL1Media() as Deposition) != null)
                        {
                            if (CxSource is IClipRecord && !(CxSource is Designation))
                            {
                                strSource = cxDeposition.Id;
                            }
                            else if ((xmlDeposition = COCHelper.ToXmlDeposition(cxDeposition, false, false, Case)) != null)
                            {
                                try
                                {
                                    strSource = string.Format("{0} {1}", xmlDeposition.DeponentName, COCHelper.FormatReportDate(xmlDeposition.Date));
                                }
                                catch
                                {
                                }
                                xmlDeposition = null;
                            }
                            else if(cxDeposition.Transcript != null)
                            {
                                try
                                {
                                    strSource = string.Format("{0} {1}", cxDeposition.Transcript.Deponent, COCHelper.FormatReportDate(cxDeposition.Transcript.Date));
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            return strSource;
        }

        public ISceneRecord CxScene
        {
            get { return m_cxScene; }
            set { SetCxScene(value); }
        }

        public string Barcode
        {
            get
            {
                if (CxScene == null)
                    return "";
                return CxScene.Barcode;
            }
        }

        public IMediaRecord CxSource
        {
            // Null when there is no scene or the scene has no attachment.
            get { return CxScene?.Attachment; }
        }

        public double Duration
        {
            get
            {
                if (CxScene == null)
                    return -1;
                // TotalSeconds keeps fractions, so a scene of one and a half minutes gives 90.5.
                return CxScene.Duration.TotalSeconds;
            }
        }

        public CRELines Lines
        {
            get { return m_reLines; }
        }

        public int Highlighter
        {
            get { return m_iHighlighter; }
            set { m_iHighlighter = value; }
        }

        /// <summary>
        /// Set only by the two-argument constructor and read by GetSource.
        /// </summary>
        public Case Case { get; }
    }
}
