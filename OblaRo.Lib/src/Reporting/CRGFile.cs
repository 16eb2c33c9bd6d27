/*
 * Reads and writes report XML files. Open loads the document through the base class and requires a
 * Report element under the oblaRo root unless it is creating one. Save deletes any existing file,
 * reopens in create mode, appends the element built by ToXmlNode and writes it indented.
 * Subclasses extend ToXmlNode with their own attributes and children on top of the type,
 * colour-key, cover-page and highlighter data produced here. Highlighters persist across saves and
 * are emptied only by Clear or Close(true), which Open also calls on failure.
 */
using OblaRo.IO;
using System;
using MvvmCross;
using System.Xml;
using System.IO;
using System.Collections;
using System.Threading;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Reporting
{
    public class CRGFile : COCXmlFile
    {
        // Members
        protected EOCReportTypes m_eReportType;
        /// <summary>
        /// Highlighter collection written as a child of the Report element. Close(false) leaves it
        /// filled, so the same report can be saved more than once with the same highlighters.
        /// </summary>
        protected CREHighlighters m_reHighlighters = new CREHighlighters();

        // Constants
        public const string REPORT_DEFAULT_FILE_EXTENSION = "xml";
        public const string XML_ROOT_NAME_REPORT = "oblaRo";
        public const string XML_ELEMENT_REPORT = "Report";
        public const string XML_ATTRIBUTE_REPORT_TYPE = "type";
        public const string XML_ATTRIBUTE_PRINT_COLOR_KEY = "printColorKey";
        public const string XML_ATTRIBUTE_INCLUDE_COVER_PAGE = "includeCoverPage";
        /// <summary>
        /// Settings object the report was built from. PrintColorKey and IncludeCoverPage read it,
        /// and CRGTranscript writes font defaults back into it.
        /// </summary>
        protected OblaRo.Settings.ReportTypeSettings m_reportSettings;

        protected IFileManager FileManager { get; }

        /// <summary>
        /// Error codes passed to m_errFormatter.Message. FillFormatter appends one message string
        /// per code, in the order 8 to 15, so adding or reordering a code or a string shifts every
        /// later message.
        /// </summary>
        private const int EF_REPORT_NODE_MISSING = 8;
        private const int EF_RGFILE_UNUSED_2 = 9;
        private const int EF_RGFILE_UNUSED_3 = 10;
        private const int EF_RGFILE_UNUSED_4 = 11;
        private const int EF_RGFILE_UNUSED_5 = 12;
        private const int EF_RGFILE_UNUSED_6 = 13;
        private const int EF_RGFILE_UNUSED_7 = 14;
        private const int EF_RGFILE_UNUSED_8 = 15;
        private const int EF_RGFILE_LAST = EF_RGFILE_UNUSED_8;

        /// <summary>
        /// Every report file uses the oblaRo root element and the xml extension. FillFormatter runs
        /// here so the EF_ messages exist before Open can log them.
        /// </summary>
        public CRGFile(IFileManager fileManager) : base()
        {
            FileManager = fileManager;
            m_strRootName = XML_ROOT_NAME_REPORT;
            m_strExtension = CRGFile.REPORT_DEFAULT_FILE_EXTENSION;
            FillFormatter();
        }

        // Methods
        public OblaRo.Settings.ReportTypeSettings ReportSettings
        {
            get { return m_reportSettings; }
            set { m_reportSettings = value; }
        }

        public EOCReportTypes ReportType
        {
            get { return m_eReportType; }
            set { m_eReportType = value; }
        }

        public CREHighlighters Highlighters { get { return m_reHighlighters; } }

        // Legacy to preserve backwards compat with saved xml files
        public bool PrintColorKey => (ReportSettings as LegacyTranscriptReportSettings)?.PrintColorKey ?? (ReportSettings as LegacyDesignationReportSettings)?.PrintColorKey ?? false;

        // Legacy to preserve backwards compat with saved xml files
        public bool IncludeCoverPage => (ReportSettings as LegacyTranscriptReportSettings)?.IncludeCoverPage ?? (ReportSettings as LegacyDesignationReportSettings)?.IncludeCoverPage ?? false;

        /// <summary>
        /// Closes the document through the base class. When bClear is true it also runs the virtual
        /// Clear, which empties highlighters and any subclass collections. Save passes false so
        /// they are kept.
        /// </summary>
        public void Close(bool bClear)
        {
            base.Close();
            if (bClear)
                Clear();
        }

        public override int Compare(COCXmlBase xmlBase, long lSortOn)
        {
            return -1;
        }

        public virtual void Clear()
        {
            if (m_reHighlighters != null)
                m_reHighlighters.Clear();
        }

        /// <summary>
        /// Opens through the base class, then looks for the Report element under the root. With
        /// bCreate, a missing element counts as success, so Save can build into the document.
        /// Without it, the missing node is logged as EF_REPORT_NODE_MISSING and the open fails. Any
        /// failure after the base open, including a caught exception, runs Close(true), so no
        /// half-loaded data stays behind.
        /// </summary>
        public override bool Open(bool bCreate)
        {
            bool bSuccessful = false;
            XmlNode xfReportNode = null;

            if (!base.Open(bCreate))
                return false;
            try
            {
                // Runs the body at most once. A break leaves bSuccessful false; reaching the end
                // sets it to true through the loop's increment clause.
                for (; !bSuccessful; bSuccessful = true)
                {
                    if ((xfReportNode = XmlRoot.SelectSingleNode(XML_ELEMENT_REPORT)) == null)
                    {
                        if (bCreate)
                        {
                            bSuccessful = true;
                            break;
                        }
                        Log.Error(m_errFormatter.Message(EF_REPORT_NODE_MISSING, FileSpec), LogAspect.IO_Export);
                        break;
                    }
                    // SetProperties returns true for every node, so once the Report element is
                    // found the open succeeds.
                    if (!SetProperties(xfReportNode))
                        break;
                }
            }
            catch (Exception xeEx)
            {
                Log.Handle(xeEx, LogAspect.IO_Export);
            }
            if (!bSuccessful)
                Close(true);
            return bSuccessful;
        }

        public bool SetProperties(XmlNode xmlNode)
        {
            return true;
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory state. It returns false when the file spec is
        /// empty, when reopening or building the node fails, or when no writer can be created.
        /// Exceptions are logged, not thrown.
        /// </summary>
        public override bool Save()
        {
            XmlTextWriter xwWriter = null;
            XmlNode xfReportNode = null;
            bool bSuccessful = false;

            try
            {
                for (; !bSuccessful; bSuccessful = true)
                {
                    if (GetFileSpec().Length == 0)
                        break;
                    // A failed delete is swallowed and the save carries on. If the file is still
                    // locked, the writer retry loop below handles the resulting IOException.
                    if (File.Exists(FileSpec))
                    {
                        try
                        {
                            File.Delete(FileSpec);
                        }
                        catch
                        {
                        }
                    }
                    if (!Open(true) || XmlDocument == null || XmlRoot == null)
                        break;
                    if ((xfReportNode = ToXmlNode(XmlDocument)) == null)
                        break;
                    XmlRoot.AppendChild(xfReportNode);
                    // Tries up to EF_RGFILE_UNUSED_3 (10) times to create the writer, sleeping 100
                    // ms times the attempt number after each IOException: 100, 200, … 1000 ms,
                    // about 5.5 s in total if every attempt fails. Other exception types are not
                    // retried and go to the outer catch.
                    int iMaxTries = EF_RGFILE_UNUSED_3;
                    int iSleepMs = 100;
                    bool bFound = false;

                    for (int i = 0; i < iMaxTries; i++)
                    {
                        try
                        {
                            if( ( xwWriter = new XmlTextWriter( FileSpec, null ) ) == null )
                                break;
                            bFound = true;
                            break;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(iSleepMs * (i + 1));
                        }
                    }
                    // Every attempt failed, so bSuccessful stays false and Save returns false.
                    if (!bFound)
                        break;
                    xwWriter.Formatting = Formatting.Indented;
                    xwWriter.Indentation = 4;
                    XmlDocument.Save(xwWriter);
                    xwWriter.Close();
                    Close(false);
                }
            }
            catch (Exception xeEx)
            {
                Log.Handle(xeEx, LogAspect.IO_Export);
            }
            return bSuccessful;
        }

        /// <summary>
        /// Builds the Report element, or an element named strName when that is non-empty, with the
        /// type, printColorKey and includeCoverPage attributes. Any failed AddAttribute makes it
        /// return null. The highlighters child is added only when the collection is non-empty; if
        /// it serializes to null, the element is returned without it. Subclasses call this first
        /// and add their own data to the result.
        /// </summary>
        public override XmlNode ToXmlNode(XmlDocument xmlDocument, string strName)
        {
            string strReportNode = "";
            XmlElement xfReportElement = null;
            XmlNode xfChildNode = null;
            bool bSuccessful = false;

            if (strName != null && strName.Length > 0)
                strReportNode = strName;
            else
                strReportNode = XML_ELEMENT_REPORT;
            // Every path through the body either breaks or sets bSuccessful, so this loop runs
            // once.
            while (!bSuccessful)
            {
                // Create a new element
                XmlElement xeReport = xmlDocument.CreateElement(strReportNode);
                xfReportElement = xeReport;
                if (xeReport == null)
                    break;

                if (!AddAttribute(xfReportElement, XML_ATTRIBUTE_REPORT_TYPE, ToAttribute(ReportType)) ||
                    !AddAttribute(xfReportElement, XML_ATTRIBUTE_PRINT_COLOR_KEY, PrintColorKey) ||
                    !AddAttribute(xfReportElement, XML_ATTRIBUTE_INCLUDE_COVER_PAGE, IncludeCoverPage))
                    break;

                // Add the highlighters
                if (m_reHighlighters != null && m_reHighlighters.Count > 0)
                {
                    if ((xfChildNode = m_reHighlighters.ToXmlNode(xmlDocument, "")) != null)
                        xfReportElement.AppendChild(xfChildNode);
                }
                bSuccessful = true;
            }
            return !bSuccessful ? null : xfReportElement;
        }

        // Legacy to preserve backwards compat with saved xml files
        public virtual string GetLogoFileSpec()
        {
            // Resolves to assets/oblaro_reports_logo.png under the application folder. Subclasses
            // write it as the imageurl attribute, and it can be overridden.
            string logoFilename = "oblaro_reports_logo.png";
            return Path.Combine(COCHelper.GetApplicationFolder(), "assets", logoFilename);
        }

        /// <summary>
        /// Two types get fixed names: PresentationRun gives "presentation_run" and Transcript gives
        /// "transcript". Any other value falls back to its own enum name, unchanged in case.
        /// </summary>
        protected virtual string ToAttribute(EOCReportTypes eReportType)
        {
            string strType = "";

            if (eReportType == EOCReportTypes.PresentationRun)
                strType = "presentation_run";
            else if (eReportType == EOCReportTypes.Transcript)
                strType = "transcript";
            else
                strType = eReportType.ToString();
            return strType;
        }

        /// <summary>
        /// Adds this class's messages after those the base class adds. If the formatter or its list
        /// is null, nothing is appended.
        /// </summary>
        protected override void FillFormatter()
        {
            ArrayList arrFormat = null;

            base.FillFormatter();
            if (m_errFormatter != null)
                arrFormat = m_errFormatter.FormatStrings;
            if (arrFormat != null)
            {
                arrFormat.Add("The file is not a valid XML transcript report. Unable to find the Report node: filename = %1");
                arrFormat.Add("Unused error 2");
                arrFormat.Add("Unused error 3");
                arrFormat.Add("Unused error 4");
                arrFormat.Add("Unused error 5");
                arrFormat.Add("Unused error 6");
                arrFormat.Add("Unused error 7");
                arrFormat.Add("Unused error 8");
            }
        }

    }
}
