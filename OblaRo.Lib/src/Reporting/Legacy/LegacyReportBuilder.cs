/*
 * Provides a base for legacy XML report builders. Subclasses implement Add, and this class
 * supplies helpers that turn case records into report objects. GetXmlDesignation round-trips a
 * clip through a temporary XML file: CreateXmlDesignation writes the clip's attributes, links and
 * transcript, and the file is then loaded back into a COCXmlDesignation and deleted.
 * CreatePresentation passes each scene of a script through CreateScene, which adds durations,
 * lines, deponents and exhibits to the shared CREPresentation, and then builds a times table.
 * GetFileSpec and GetFileSuffix name the output XML file from the owner record and the report
 * settings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.IO;

namespace OblaRo.Reporting.Legacy
{
    public abstract class LegacyReportBuilder
    {
        protected LegacyReportBuilder(IReportContext reportContext)
        {
            ReportContext = reportContext;
        }

        protected IReportContext ReportContext { get; }

        public IReadOnlyArray<string> XmlPaths => XmlPathsInternal.ReadOnly;

        /// <summary>
        /// Subclasses record their output paths here, and callers read them through the read-only
        /// XmlPaths view.
        /// </summary>
        protected IndexedList<string> XmlPathsInternal { get; } = new IndexedList<string>();

        public abstract Task Add(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status);

        protected async Task<COCXmlDesignation> GetXmlDesignation(IClipRecord cxL3Record, bool bCreate, bool bUpdate)
        {
            COCXmlDesignation xmlDesignation = null;
            COCXmlLink cocLink = null;
            string strXmlFileSpec = "";
            bool bSuccessful = false;
            // The loop body runs at most once and uses break as an early exit; bSuccessful becomes
            // true only when every step has passed.
            while (!bSuccessful)
            {
                if (cxL3Record == null) break;
                // GetTempFileName creates an empty file on disk, which is why the file is always
                // deleted below, whether or not the load succeeded.
                strXmlFileSpec = Path.GetTempFileName();
                if (bCreate)
                {
                    if (!await CreateXmlDesignation(cxL3Record, strXmlFileSpec))
                        break;
                }
                xmlDesignation = new COCXmlDesignation();
                if (!(xmlDesignation.XPLoad(strXmlFileSpec, !bUpdate, true)))
                    break;
                if (bUpdate)
                {
                    // Designation attributes are re-applied only when the clip has a Limit.
                    if (cxL3Record.Limit != null)
                        COCHelper.SetAttributes(xmlDesignation, cxL3Record);

                    // update links
                    await cxL3Record.LoadChildren(ReportContext.Repository);
                    // Every child is cast to Link, so a child of another type throws
                    // InvalidCastException, which this method does not catch.
                    foreach (var o in cxL3Record.Children)
                    {
                        cocLink = new COCXmlLink();
                        COCHelper.SetAttributes(cocLink, (Link)o);
                        xmlDesignation.Links.Add(cocLink);
                    }
                }
                bSuccessful = true;
            }
            // A failed delete is only logged, so the loaded designation is still returned.
            if (strXmlFileSpec.Length > 0)
            {
                try
                {
                    File.Delete(strXmlFileSpec);
                }
                catch (IOException e)
                {
                    Log.Handle(e, LogAspect.IO_Export);
                }
            }
            // On failure any partly loaded designation is cleared and null is returned, so callers
            // only need a null check.
            if (!bSuccessful && xmlDesignation != null)
            {
                xmlDesignation.Clear();
                xmlDesignation = null;
            }
            return xmlDesignation;
        }

        protected async Task<bool> CreateXmlDesignation(IClipRecord cxL3Record, string strXmlFileSpec)
        {
            COCXmlLink cocLink = null;
            bool bSuccessful = false;
            COCXmlDesignation xmlDesignation;
            // Any exception is logged and reported as false, which makes GetXmlDesignation stop
            // before loading.
            try
            {
                xmlDesignation = new COCXmlDesignation();
                COCHelper.SetAttributes(xmlDesignation, cxL3Record);

                // update links
                await cxL3Record.LoadChildren(ReportContext.Repository);
                foreach (var o in cxL3Record.Children)
                {
                    cocLink = new COCXmlLink();
                    COCHelper.SetAttributes(cocLink, (Link)o);
                    xmlDesignation.Links.Add(cocLink);
                }

                // Only Designation records contribute transcript text; an empty transcript
                // produces a warning naming the barcode.
                if (cxL3Record is Designation cxDesignation)
                {
                    IReadOnlyArray<TranscriptLine> transcript = cxDesignation.GetDesignationLines();
                    if (transcript.Count > 0)
                    {
                        xmlDesignation.SetText(transcript);
                    }
                    else
                    {
                        Warn("Unable to retrieve transcript for " + cxL3Record.Barcode);
                    }
                }

                // HasText and ScrollText both follow whether the designation ended up with any
                // transcript lines.
                if (xmlDesignation.Transcript != null && xmlDesignation.Transcript.Count > 0)
                {
                    xmlDesignation.HasText = true;
                    xmlDesignation.ScrollText = true;
                }
                else
                {
                    xmlDesignation.HasText = false;
                    xmlDesignation.ScrollText = false;
                }
                bSuccessful = xmlDesignation.Save(strXmlFileSpec);
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
            return bSuccessful;
        }

        protected async Task<CREPresentation> CreatePresentation(CRGPresentationRun prReport, IScriptRecord cxPresentation)
        {
            CREPresentation rePresentation = null;
            CREScene reScene;

            Guard.IsNotNull(prReport, nameof(prReport));
            Guard.IsNotNull(cxPresentation, nameof(cxPresentation));

            try
            {
                // Highlighter durations are reset because CreateScene adds to them, so totals from
                // an earlier presentation would otherwise carry over.
                prReport.Highlighters?.ClearDurations();
                rePresentation = new CREPresentation(cxPresentation);
                await cxPresentation.LoadChildren(ReportContext.Repository);
                foreach (ISceneRecord cxScene in cxPresentation.Children.ReadOnly.ToReadOnly<ISceneRecord>())
                {
                    reScene = await CreateScene(prReport, rePresentation, cxScene);
                    // A scene whose build failed comes back as null and is skipped.
                    if (reScene != null)
                        rePresentation.Scenes.Add(reScene);
                }

                // build times table
                if (rePresentation.Duration > TimeSpan.Zero)
                {
                    foreach (CREHighlighter reHighlighter in prReport.Highlighters)
                    {
                        if (reHighlighter.Duration > TimeSpan.Zero)
                        {
                            rePresentation.Times.Add(new CRETime(reHighlighter.Description,
                                                                 COCHelper.SecondsToString(reHighlighter.Duration.TotalSeconds, 0),
                                                                 reHighlighter.Number));
                        }
                    }
                    rePresentation.Times.Add(new CRETime("Total Time",
                                                         COCHelper.SecondsToString(rePresentation.Duration.TotalSeconds, 0),
                                                         -1));
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }

            return rePresentation;
        }

        protected async Task<CREScene> CreateScene(CRGPresentationRun prReport, CREPresentation rePresentation,
                                                   ISceneRecord cxScene)
        {
            TimeSpan dDuration = default;
            CREScene reScene = null;
            CRELine line;
            CREHighlighter reHighlighter;
            COCXmlDesignation xmlDesigMedia = null;

            Guard.IsNotNull(prReport, nameof(prReport));
            Guard.IsNotNull(rePresentation, nameof(rePresentation));
            Guard.IsNotNull(cxScene, nameof(cxScene));

            try
            {
                reScene = new CREScene(cxScene, ReportContext.Case);
                IMediaRecord media = cxScene.Attachment;
                if (media is Designation designationMedia)
                {
                    // Builds the designation XML with both create and update, so links come from
                    // the freshly written file and are then appended again from the record's
                    // children.
                    xmlDesigMedia = await GetXmlDesignation(designationMedia, true, true);

                    // add image time
                    if ((xmlDesigMedia == null) || xmlDesigMedia.GetSynchronized(false))
                    {
                        dDuration = cxScene.Duration;
                        rePresentation.Duration += dDuration;
                    }

                    // check for highlighter
                    if (designationMedia.Limit != null && (reHighlighter = prReport.Highlighters.Find(-1, designationMedia.Limit.HighlighterId)) != null)
                    {
                        reScene.Highlighter = reHighlighter.Number;
                        reHighlighter.Duration += dDuration;
                    }

                    // add deponent
                    if (!rePresentation.CxDeponents.Contains(designationMedia.Parent.Parent))
                        rePresentation.CxDeponents.Add(designationMedia.Parent.Parent);

                    // add lines?
                    if ((prReport.Style == OblaRo.Settings.DesignationReportType.Standard) && (xmlDesigMedia != null))
                        reScene.AddLines(xmlDesigMedia);

                    await designationMedia.LoadChildren(ReportContext.Repository);
                    // Each link is attached to the scene line whose PgLn matches its page-line.
                    // Links whose attachment is a media record also add their owning exhibit to
                    // the presentation.
                    foreach (Link link in designationMedia.Children)
                    {
                        if (link.Attachment is IMediaRecord cxChild)
                        {
                            // add child to scene
                            if (reScene.Lines != null && reScene.Lines.Count > 0)
                            {
                                if ((line = reScene.Lines.Find(link.PageLine.PgLn)) != null)
                                {
                                    line.Links.Add(link);
                                }
                            }

                            // add exhibit child to Presentation
                            IL1Media cxExhibit = cxChild.FindL1Media();
                            // Exhibits are de-duplicated by comparing existing barcodes with the
                            // exhibit's Id through BarcodeComparer, so the same exhibit linked
                            // from several scenes appears once.
                            if (cxExhibit != null && rePresentation.Exhibits != null && !rePresentation.Exhibits.OfType<CREExhibit>().Any(e => BarcodeComparer.Default.Equals(e.Barcode, cxExhibit.Id)))
                                rePresentation.Exhibits.Add(cxExhibit);
                        }
                        else
                        {
                            if (reScene.Lines != null && reScene.Lines.Count > 0)
                            {
                                if ((line = reScene.Lines.Find(link.PageLine.PgLn)) != null)
                                {
                                    line.Links.Add(link);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A non-designation attachment adds no duration or lines; only its owning
                    // exhibit is recorded.
                    IL1Media cxExhibit = media.FindL1Media();
                    if (cxExhibit != null && rePresentation.Exhibits != null && !rePresentation.Exhibits.OfType<CREExhibit>().Any(e => BarcodeComparer.Default.Equals(e.Barcode, cxExhibit.Id)))
                        rePresentation.Exhibits.Add(cxExhibit);
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
            return reScene;
        }

        protected string GetFileSpec(IL1Media cxOwner)
        {
            string strFilename = "";
            string strFileSpec = "";
            string strFileSuffix = "";

            // Depositions are named by Name, or by Id when the name is null or empty; any other
            // owner uses the configured filename format.
            if (cxOwner is Deposition)
            {
                if (cxOwner.Name?.Length > 0)
                {
                    strFilename = cxOwner.Name;
                }
                else
                {
                    strFilename = cxOwner.Id;
                }
            }
            else
            {
                strFilename = ReportContext.Settings.FilenameFormat.GetFilenameWithoutExtension(cxOwner);
            }

            // append suffix to filename
            strFileSuffix = GetFileSuffix();
            // For example, a deposition named "Doe" with condensed transcript settings and output
            // folder "C:\out" gives "C:\out\Doe - condensed.xml".
            if (strFileSuffix.Length > 0)
                strFilename += " - " + strFileSuffix;

            strFileSpec = ReportContext.OutputFolderPath;
            // An empty output folder yields a bare relative filename; a backslash is appended only
            // when the folder does not already end with one.
            if (strFileSpec.Length > 0 && !strFileSpec.EndsWith(@"\"))
                strFileSpec += @"\";
            // Only the filename part is sanitized; the output folder is used as given.
            strFileSpec += PathHelper.SanitizeFilename(strFilename);
            strFileSpec += ".xml";

            return strFileSpec;
        }

        protected string GetFileSuffix()
        {
            var reportType = ReportContext.Settings;

            // Summary designation reports get "summary", condensed or condensed-vertical
            // transcripts get "condensed", and standard transcripts get "transcript"; any other
            // setting gives an empty suffix and no " - " part.
            if ((reportType is LegacyDesignationReportSettings desigReportSettings)
                && (desigReportSettings.ReportType == DesignationReportType.Summary))
            {
                return "summary";
            }
            else if ((reportType is LegacyTranscriptReportSettings transReportSettings) 
                     && transReportSettings.ReportType.EqualsAny(TranscriptReportType.Condensed, TranscriptReportType.CondensedVertical))
            {
                return "condensed";
            }
            else if ((reportType is LegacyTranscriptReportSettings transReportSettings2)
                     && transReportSettings2.ReportType == TranscriptReportType.Standard)
            {
                return "transcript";
            }

            return string.Empty;
        }

        [ExcludeFromCodeCoverage]
        protected void Warn(string message)
        {
        }
    }
}
