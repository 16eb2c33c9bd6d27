/*
 * Builds a PDF file from one legacy report's XML, and is registered as the single-instance
 * ILegacyPdfReportingEngine service. Generate checks its input, gives the XML path and output path
 * to a new nested DynamicPdfReport, and runs its CreateReport, recording any exception in the
 * execution status. The nested class keeps all layout state in fields. setFontsizeAndLineLength
 * works out font sizes and table cell widths for each PDF type from the user font settings and a
 * maximum line length, and measures text through GetTextSize. Base64ToImage turns the logoB64 data
 * into a System.Drawing image.
 */
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Reporting;
using OblaRo.Threading;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Windows.Media;
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.IO;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using SD = System.Drawing;
using WM = System.Windows.Media;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILegacyPdfReportingEngine))]
    public partial class DynamicPdfReportingEngine : ServiceBase, ILegacyPdfReportingEngine
    {
        #region Internal Classes

        private partial class DynamicPdfReport
        {
            #region Constant Declarations

            private const
            int COVER_TITLE_FONT_SIZE = 30;
            private const
            int COVER_TRANSCRIPTS_LIST_Y_POSTION = 170;
            private const
            int WORD_WRAP_OVERRUN = 50;
            private const
            float MIN_HIGHLIGHT_LUMINANCE = 0.85f; // lighten text highlight to improve legibility

            #endregion Constant Declarations

            #region Private Declarations

            private DpiScale dpiScale;
            private float m_lineFontSize;
            private float m_linrFontSize_C;
            private float m_rowHeight;
            private float m_rowHeight_C;
            private float m_UFontSize;
            /// <summary>
            /// Starts at 40, and setFontsizeAndLineLength resets it to 40 on each call before
            /// trying to parse m_maxLineLength.
            /// </summary>
            private int maxLen = 40;
            private string m_UserFontSize;
            private string m_UserwordWrapEnabled;
            private Font m_UserFontName;
            private Font m_UserBFontName;
            /// <summary>
            /// Page/line column width and text column width for the standard layout, with the _C
            /// fields for the condensed layout. setFontsizeAndLineLength sets each pair so the two
            /// widths add up to 396 (standard) or 200 (condensed).
            /// </summary>
            private int m_pageLineCellWidth;
            private int m_textCellWidth;
            private int m_pageLineCellWidth_C;
            private int m_textCellWidth_C;
            private float m_UFontSize_C;
            private Font m_UserFontName_C;
            private Font m_UserBFontName_C;
            private double m_dUserMinHighlightLightness;
            private bool m_bUserHighlightTranscriptText;
            private string m_TranscriptName;
            private SD.Image img = null;
            private SD.Graphics grp = null;
            private string transcriptName = "";
            private string transcriptDate = "";
            private int prLines;
            private int prPageNo;
            private int curTable;
            private int pageNo;
            private int lineNo;
            private int intLevel;
            private string presentationName;
            private string presentationMediaId;
            private string presentationDate;
            private string presentationDeponent;
            private string seneDuration;
            private string seneBarcode;
            private string seneSource;
            private string seneHighlighter;
            private string seneDesignation;
            private string firstSeneDesignation;
            private string lastSeneDesignation;
            private string[] hColor;
            private string linePage;
            private string lineNumber;
            private string lineText;
            private string linePrefix;
            private string lineLinks;
            private string m_reportType;
            private string m_reportFormat;
            private Table2 tblMain;
            private Table2 tblInner;
            private Table2 tblInner2;
            private Row2 rowM;
            private bool isFirstPage = true;
            private string m_xmlFileName;
            private string m_pdfFileName;
            private PDFType m_pdfType;
            private PDFBorderStyle m_pdfBorderType;
            private Page page;
            private RgbColor rgbColorPR;
            private Row2 rowScene;
            private int coverSheetPageIndex;
            private int coverSheetPageYPos;
            private int transcriptPageIndex;
            private string coverTitle;
            private string coverID;
            private bool isFirstSheetCovered = false;
            private bool isFirstPageFull = false;
            private string m_ImageUrl;
            private DataTable tblTranscriptList;
            private DataTable tblTranscriptLists;
            private int coverPageCount;
            private int noCoverSheet;
            private int noPresentation;
            private string m_PresentationName;
            private string m_printColorKey;
            private string m_firstPageFull;
            private string m_linePerPage;
            private string m_maxLineLength;
            private bool m_includeCoverPage = false;

            #endregion Private Declarations

            #region Private Methods

            private SD.Image Base64ToImage()
            {
                // Decodes the logoB64 text into raw image bytes; text that is not valid base64
                // makes this call throw.
                var b = Convert.FromBase64String(logoB64);
                var strm = new MemoryStream(b, 0, b.Length);
                strm.Write(b, 0, b.Length);
                // The stream is not disposed here, and a System.Drawing image loaded from a stream
                // needs that stream to stay open for as long as the image is in use.
                var img1 = SD.Image.FromStream(strm, true);
                return img1;
            }

            #endregion Private Methods

            #region Public Properties

            public string XMLFilename { get { return m_xmlFileName; } set { m_xmlFileName = value; } }
            public string PDFFilename { get { return m_pdfFileName; } set { m_pdfFileName = value; } }
            public PDFType PdfType { get { return m_pdfType; } set { m_pdfType = value; } }
            public PDFBorderStyle PdfBorderStyle { get { return m_pdfBorderType; } set { m_pdfBorderType = value; } }

            #endregion Public Properties

            #region Public Methods

            /// <summary>
            /// Reads the user font fields, so m_UserFontName, m_UFontSize and, for condensed types,
            /// the _C font fields must be set before this runs.
            /// </summary>
            void setFontsizeAndLineLength(PDFType pdfTyp)
            {
                maxLen = 40;

                // 60 characters in all: 26 letters, 10 digits, then 24 more letters.
                string testString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "1234567890" + "ABCDEFGHIJKLMNOPQRSTUVWX";
                SD.SizeF textSize = SD.SizeF.Empty;

                if (pdfTyp == PDFType.TRANSCRIPT_STANDARD ||
                   pdfTyp == PDFType.TRANSCRIPT_CONDENSED ||
                   pdfTyp == PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                {
                    // A value that is not numeric or that overflows an int lands in the catch, so
                    // maxLen stays 40.
                    if (m_maxLineLength != null && m_maxLineLength != String.Empty)
                    {
                        try
                        {
                            maxLen = int.Parse(m_maxLineLength.ToString());
                        }
                        catch
                        {
                            maxLen = 40;
                        }
                    }

                    // For example, a maxLen of 30 keeps the first 30 characters. A negative value
                    // makes Substring throw ArgumentOutOfRangeException.
                    if (maxLen < 40)
                    {
                        testString = testString.Substring(0, maxLen);
                    }
                    else if (maxLen > 40)
                    {
                        // The do-while appends at least one W, so for 41 to 59 the string reaches
                        // 61 characters and the trim below cuts the W off again. For 70 it grows
                        // to 71 and is trimmed to 70, which ends with ten W characters.
                        do
                        {
                            testString = testString + "W";
                        } while (testString.Length <= maxLen);

                        testString = testString.Substring(0, maxLen);
                    }
                }

                // For example, if "888" measures 17.3 wide, the page/line cell is 18 and the text
                // cell is 396 - 18 = 378.
                if (pdfTyp == PDFType.TRANSCRIPT_STANDARD)
                {
                    m_lineFontSize = m_UFontSize;

                    // measure the approximate glyph bounds for our widest page/line string
                    textSize = GetTextSize("888", m_UserFontName.Name, m_UFontSize);

                    // compute the cell sizes to fit max line length on a row
                    m_pageLineCellWidth = (int)Math.Ceiling(textSize.Width);
                    m_textCellWidth = 396 - m_pageLineCellWidth;
                }
                else if (pdfTyp == PDFType.TRANSCRIPT_CONDENSED ||
                    pdfTyp == PDFType.TRANSCRIPT_CONDENSED_PROPER_LAYOUT)
                {
                    m_lineFontSize = m_UFontSize;

                    // measure the approx. glyph bounds for our widest page/line string
                    textSize = GetTextSize("888", m_UserFontName.Name, m_UFontSize);

                    // compute the cell sizes to fit max line length on a row
                    m_pageLineCellWidth = (int)Math.Ceiling(textSize.Width);
                    m_textCellWidth = 396 - m_pageLineCellWidth;

                    // The condensed layout sizes a second, narrower column pair from the _C font,
                    // the same way as above but with 200 in place of 396.
                    m_linrFontSize_C = m_UFontSize_C;

                    // measure the approx. glyph bounds for our widest page/line string
                    textSize = GetTextSize("888", m_UserFontName_C.Name, m_UFontSize_C);

                    // compute the cell sizes to fit max line length for on a row
                    m_pageLineCellWidth_C = (int)Math.Ceiling(textSize.Width);
                    m_textCellWidth_C = 200 - m_pageLineCellWidth_C;
                }
                else if (pdfTyp == PDFType.PRESENTATION_RUN_STANDARD)
                {
                    // Presentation types skip the maxLen block above, so they measure the full
                    // 60-character string. The run standard type passes the bold font with 1000
                    // and the regular font with 1250 (1000 * 1.25).
                    m_lineFontSize = getFontSize(testString, m_UserBFontName.Name, m_UFontSize, 1000);
                    m_linrFontSize_C = getFontSize(testString, m_UserFontName.Name, m_UFontSize, (int)(1000f * 1.25f));
                }
                else if (pdfTyp == PDFType.PRESENTATION_RUN_SUMMARY)
                {
                    m_lineFontSize = getFontSize(testString, m_UserFontName.Name, m_UFontSize, 1000);
                }
            }

            /// <summary>
            /// Builds a text style from the family and size, asks WpfTextMetrics for the natural
            /// glyph bounds of the text at a factor of 1, and returns that width and height
            /// narrowed to float.
            /// </summary>
            SD.SizeF GetTextSize(string text, string fontFamily, float fontSize)
            {
                var spec = new TextStyle()
                {
                    Format = { FontFamily = fontFamily, FontSize = fontSize }
                };

                var metrics = new WpfTextMetrics(text, spec.Format, 1d);
                var inkBounds = metrics.NaturalGlyphBounds;

                return new SD.SizeF((float)inkBounds.Width, (float)inkBounds.Height);
            }

            #endregion Public Methods
        }

        #endregion Internal Classes

        #region Constructors

        /// <summary>
        /// The lazy context is passed straight to ServiceBase, and the constructor keeps no state
        /// of its own.
        /// </summary>
        public DynamicPdfReportingEngine(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) { }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Extension of the files that Generate writes.
        /// </summary>
        public string OutputFileExtension => ".pdf";

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Requires exactly one report, and it must be a LegacyReport. Failures while building the
        /// PDF are added to status.Exceptions instead of thrown, so the task still completes with
        /// outputPath. Callers must check status.Exceptions to know whether the file is usable.
        /// </summary>
        public Task<string> Generate(
            IReadOnlyArray<Report> reports,
            string outputPath, IExecutionStatus status)
        {
            // Zero reports or more than one report are rejected here, before any work starts.
            Guard.IsCountBetween(1, 1, reports, nameof(reports));

            var legacyReport = reports[0] as LegacyReport;
            // The as-cast gives null for any Report that is not a LegacyReport, so this guard
            // turns away those report types too.
            Guard.IsNotNull(legacyReport, nameof(legacyReport));

            // A new report object is made per call, so its many layout fields are never shared
            // between calls on this single-instance service.
            var gen = new DynamicPdfReport();

            try
            {
                gen.XMLFilename = legacyReport.XmlPath;
                gen.PDFFilename = outputPath;

                // Only the XML and PDF file names are set, so PdfType and PdfBorderStyle keep
                // their default values when CreateReport runs.
                gen.CreateReport(status);
            }
            catch (Exception ex)
            {
                status.Exceptions.Add(ex);
            }

            // Set to complete even when an exception was recorded above.
            status.PercentComplete = 1.0f;

            // All the work above runs synchronously on the caller's thread, and the task is
            // returned already completed.
            return Task.FromResult(outputPath);
        }

        #endregion Public Methods
    }
}
