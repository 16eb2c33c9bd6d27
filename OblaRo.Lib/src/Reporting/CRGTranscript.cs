/*
 * Holds one transcript report and serializes it as the Report element that CRGFile.Save writes.
 * The element carries the base attributes, a format name derived from Style, cover title and id,
 * font and highlighting options from LegacyTranscriptReportSettings, and the logo path.
 * Transcripts and times follow as child elements. The condensed font attributes and firstPageFull
 * appear only for the two condensed styles. Defaults filled in for blank fonts are stored back
 * into the settings object, so they remain after the call.
 */
using OblaRo.IO;
using System.Xml;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Reporting
{
    public class CRGTranscript : CRGFile
    {
        // Members
        protected OblaRo.Settings.TranscriptReportType m_eStyle;
        protected string m_strCoverTitle = "";
        protected string m_strCoverId = "";
        protected CRETranscripts m_reTranscripts = new CRETranscripts();
        protected CRETimes m_reTimes = new CRETimes();

        // Constants
        private const string XML_ATTRIBUTE_REPORT_STYLE = "format";
        private const string XML_ATTRIBUTE_LOGO_FILESPEC = "imageurl";
        private const string XML_ATTRIBUTE_COVER_TITLE = "coverTitle";
        private const string XML_ATTRIBUTE_COVER_ID = "coverId";
        private const string XML_ATTRIBUTE_FIRST_PAGE_FULL = "firstPageFull";
        private const string XML_ATTRIBUTE_FONT_NAME = "fontName";
        private const string XML_ATTRIBUTE_FONT_SIZE = "fontSize";
        private const string XML_ATTRIBUTE_CONDENSED_FONT_NAME = "condensedFontName";
        private const string XML_ATTRIBUTE_CONDENSED_FONT_SIZE = "condensedFontSize";
        private const string XML_ATTRIBUTE_WORD_WRAP_ENABLED = "wordWrapEnabled";
        private const string XML_ATTRIBUTE_HIGHLIGHT_TRANSCRIPT_TEXT = "highlightTranscriptText";
        private const string XML_ATTRIBUTE_MIN_HIGHLIGHT_LIGHTNESS = "minHighlightLightness";

        /// <summary>
        /// Sets the report type that the base ToXmlNode writes and gives transcripts a
        /// COCXmlComparer. Unlike CRGPresentationRun, KeepSorted is left unchanged here.
        /// </summary>
        public CRGTranscript( IFileManager fileManager ) : base( fileManager )
        {
            m_eReportType = EOCReportTypes.Transcript;
            m_reTranscripts.Comparer = new COCXmlComparer();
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

        public CRETranscripts Transcripts { get { return m_reTranscripts; } }

        public CRETimes Times { get { return m_reTimes; } }

        public OblaRo.Settings.TranscriptReportType Style
        {
            get { return m_eStyle; }
            set { m_eStyle = value; }
        }

        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return -1;
        }

        /// <summary>
        /// Empties the transcripts and then, through the base Clear, the highlighters. Close(true)
        /// reaches this override.
        /// </summary>
        public override void Clear()
        {
            if (m_reTranscripts != null)
                m_reTranscripts.Clear();
            base.Clear();
        }

        /// <summary>
        /// Returns null on the first failed attribute, or when non-empty transcripts serialize to
        /// null. Times are optional and never cause a null result.
        /// </summary>
        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            // Null when ReportSettings is absent or of another type. In that case every font and
            // highlight attribute below is skipped.
            var reportSettings = ReportSettings as LegacyTranscriptReportSettings;
            XmlElement xfReportElement = null;
            XmlNode xfChildNode = null;
            string strStyle = "";
            bool bSuccessful = false;

            if (ReportSettings != null)
                reportSettings = ReportSettings as LegacyTranscriptReportSettings;

            // Maps Style to the format attribute: Condensed gives "condensed", CondensedVertical
            // gives "condensedProperLayout" and Standard gives "standard". Any other value leaves
            // the string empty.
            if (Style == TranscriptReportType.Condensed)
                strStyle = "condensed";
            else if (Style == TranscriptReportType.CondensedVertical)
                strStyle = "condensedProperLayout";
            else if (Style == TranscriptReportType.Standard)
                strStyle = "standard";
            // Each path breaks or reaches bSuccessful = true at the end, so the body runs once.
            while( !bSuccessful )
            {
                if( ( xfReportElement = (XmlElement)base.ToXmlNode( xmlDocument, strName ) ) == null )
                    break;
                if( !AddAttribute( xfReportElement, XML_ATTRIBUTE_REPORT_STYLE, strStyle ) ||
                    !AddAttribute( xfReportElement, XML_ATTRIBUTE_COVER_TITLE, CoverTitle ) ||
                    !AddAttribute( xfReportElement, XML_ATTRIBUTE_COVER_ID, CoverId ) )
                    break;

                if (reportSettings != null)
                {
                    // A blank font family or a non-positive size is replaced before writing; for
                    // example, size 0 becomes 12 and an empty family becomes Arial. The
                    // replacements are assigned into the shared settings, not just written to the
                    // XML.
                    if (reportSettings.NormalTextStyle.Format.FontFamily.Length == 0)
                        reportSettings.NormalTextStyle.Format.FontFamily = "Arial";

                    if (reportSettings.NormalTextStyle.Format.FontSize <= 0)
                        reportSettings.NormalTextStyle.Format.FontSize = 12;

                    if( !AddAttribute( xfReportElement, XML_ATTRIBUTE_FONT_NAME, reportSettings.NormalTextStyle.Format.FontFamily ) ||
                        !AddAttribute( xfReportElement, XML_ATTRIBUTE_FONT_SIZE, reportSettings.NormalTextStyle.Format.FontSize ) ||
                        !AddAttribute( xfReportElement, XML_ATTRIBUTE_WORD_WRAP_ENABLED, reportSettings.IsWordWrapEnabled ) ||
                        !AddAttribute( xfReportElement, XML_ATTRIBUTE_HIGHLIGHT_TRANSCRIPT_TEXT, reportSettings.HighlightTranscriptText ) ||
                        !AddAttribute( xfReportElement, XML_ATTRIBUTE_MIN_HIGHLIGHT_LIGHTNESS, reportSettings.MinHighlightLightness ) )
                        break;
                }

                // The condensed styles also carry a second font, defaulting to Arial 10, and the
                // firstPageFull flag. The standard style writes neither.
                if( Style == TranscriptReportType.Condensed ||
                    Style == TranscriptReportType.CondensedVertical )
                {
                    if (reportSettings != null)
                    {
                        if (reportSettings.CondensedTextStyle.Format.FontFamily.Length == 0)
                            reportSettings.CondensedTextStyle.Format.FontFamily = "Arial";

                        if (reportSettings.CondensedTextStyle.Format.FontSize <= 0)
                            reportSettings.CondensedTextStyle.Format.FontSize = 10;

                        if ( !AddAttribute( xfReportElement, XML_ATTRIBUTE_CONDENSED_FONT_NAME, reportSettings.CondensedTextStyle.Format.FontFamily ) ||
                            !AddAttribute( xfReportElement, XML_ATTRIBUTE_CONDENSED_FONT_SIZE, reportSettings.CondensedTextStyle.Format.FontSize ) ||
                            !AddAttribute( xfReportElement, XML_ATTRIBUTE_FIRST_PAGE_FULL, reportSettings.IsFirstPageFull ) )
                            break;
                    }
                }
                // imageurl is written after the style-specific attributes. It comes from the
                // overridable GetLogoFileSpec.
                if( !AddAttribute( xfReportElement, XML_ATTRIBUTE_LOGO_FILESPEC, GetLogoFileSpec() ) )
                    break;
                // A null transcripts node fails the whole element, while a null times node is
                // simply left out.
                if( m_reTranscripts != null && m_reTranscripts.Count > 0 )
                {
                    if( ( xfChildNode = m_reTranscripts.ToXmlNode( xmlDocument, "" ) ) == null )
                        break;
                    xfReportElement.AppendChild( xfChildNode );
                }
                if( m_reTimes != null && m_reTimes.Count > 0 )
                {
                    if( ( xfChildNode = m_reTimes.ToXmlNode( xmlDocument, "" ) ) != null )
                        xfReportElement.AppendChild( xfChildNode );
                }
                bSuccessful = true;
            }
            return ( !bSuccessful ? null : xfReportElement );
        }
    }
}
