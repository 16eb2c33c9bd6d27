/*
 * Chooses a report pipeline from the runtime type of ReportContext.Settings. Designation settings
 * go to LegacyDesignationReportBuilder and transcript settings to LegacyTranscriptReportBuilder.
 * The builder gathers records, writes one XML file per report and lists the paths in XmlPaths; the
 * factory wraps each path in the matching report object. HasValidRecords uses the same split to
 * tell whether a selection can produce anything. The designation builder flattens notebooks into
 * unique script records, builds and saves a CRGPresentationRun for each, and reports progress
 * through IExecutionStatus.
 */
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Reporting.Legacy
{
    public class LegacyReportFactory : IReportFactory
    {
        protected IReportContext ReportContext { get; }

        public LegacyReportFactory(IReportContext reportContext)
        {
            ReportContext = reportContext;
        }

        /// <summary>
        /// Designation reports need at least one IScriptRecord; transcript reports also accept a
        /// Deposition. Any other settings type, or null, gives false.
        /// </summary>
        public bool HasValidRecords(IReadOnlyArray<IRecord> records)
        {
            switch (ReportContext.Settings)
            {
                case LegacyDesignationReportSettings _:
                    return records.OfType<IScriptRecord>().Any();

                case LegacyTranscriptReportSettings _:
                    return records.OfType<IScriptRecord>().Any() ||
                           records.OfType<Deposition>().Any();

                default:
                    return false;
            }
        }

        /// <summary>
        /// Overload that reports progress to ExecutionStatus.None.
        /// </summary>
        public Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records) => Create(records, ExecutionStatus.None);

        /// <summary>
        /// Unknown or null settings throw InvalidOperationException naming the settings type, which
        /// is empty for null. Add is awaited before XmlPaths is read, so the result lists only
        /// files already written.
        /// </summary>
        public async Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status)
        {
            switch (ReportContext.Settings)
            {
                case LegacyDesignationReportSettings _:
                    {
                        // Version 3 processing
                        var cOC3Reporting = new LegacyDesignationReportBuilder(ReportContext);
                        await cOC3Reporting.Add(records, status);
                        return cOC3Reporting.XmlPaths.SelectToReadOnly(p => new LegacyDesignationReport(p));
                    }

                case LegacyTranscriptReportSettings _:
                    {
                        // Version 3 processing
                        LegacyTranscriptReportBuilder cOC3Reporting = new LegacyTranscriptReportBuilder(ReportContext);
                        await cOC3Reporting.Add(records, status);
                        return cOC3Reporting.XmlPaths.SelectToReadOnly(p => new LegacyTranscriptReport(p));
                    }

                default:
                    throw new InvalidOperationException("Unknown report type: " + ReportContext.Settings?.GetType());
            }
        }
    }

    public class LegacyDesignationReportBuilder : LegacyReportBuilder
    {
        public LegacyDesignationReportBuilder(IReportContext reportContext) : base(reportContext)
        {
        }

        /// <summary>
        /// Script records gathered during the current Add call. AddPresentation checks
        /// ContainsEquivalent, so equivalent records are kept once.
        /// </summary>
        IndexedList<IScriptRecord> Presentations { get; } = new IndexedList<IScriptRecord>();

        /// <summary>
        /// Gathers records, then writes one file per unique script record. Exceptions are logged
        /// and never rethrown. A record that fails is skipped and the rest continue. A failure
        /// before the loop, such as an empty selection, ends the call with no paths added.
        /// </summary>
        public override async Task Add(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status)
        {
            try
            {
                CRGPresentationRun prReport = null;
                CREPresentation pPresentation;
                string strFileSpec = "";
                var settings = ReportContext.Settings as LegacyDesignationReportSettings;
                Guard.IsNotNull(settings, nameof(settings));

                // Cleared so a reused builder does not carry records over from an earlier call.
                Presentations.Clear();

                // Accumulate all of the records
                foreach (var record in records)
                {
                    // Records that are neither script records nor notebooks are ignored.
                    if (record is IScriptRecord sRecord)
                        AddPresentation(sRecord);
                    else if (record is Notebook nNotebook)
                        await AddNotebook(nNotebook);
                }
                if (Presentations.Count == 0)
                    Guard.Throw(new InvalidOperationException("You must select the records to be included in the report(s)"));
                var cxPresentations = Presentations.ReadOnly;
                Guard.IsNotNullOrEmpty(cxPresentations, nameof(cxPresentations));

                // Each record's share of progress; with 4 records it rises 0.25, 0.5, 0.75, 1.0. A
                // record that throws skips its update, so the final value can stay below 1.
                float progressEach = 1.0f / Presentations.Count;
                float progress = 0f;

                foreach (IScriptRecord pData in cxPresentations)
                {
                    try
                    {
                        // An empty or null file spec skips the report but still advances progress.
                        strFileSpec = GetFileSpec(pData);
                        if (strFileSpec != null && strFileSpec.Length > 0)
                        {
                            var highlighters = ReportContext.TranscriptToolkit.Highlighters;

                            prReport = new CRGPresentationRun(ReportContext.FileManager);
                            prReport.Style = settings.ReportType;
                            prReport.ReportSettings = settings;
                            prReport.Highlighters.Fill(highlighters);

                            // The cover title falls back to the Id when Name is null or empty,
                            // since a null Name makes the length comparison false.
                            if (pData.Name?.Length > 0)
                                prReport.CoverTitle = pData.Name;
                            else
                                prReport.CoverTitle = pData.Id;

                            prReport.CoverId = pData.Id;
                            if ((pPresentation = await CreatePresentation(prReport, pData)) != null)
                                prReport.Presentations.Add(pPresentation);

                            if (prReport != null)
                            {
                                // Only reports holding a presentation are saved, and only paths
                                // whose Save returned true are published.
                                if (prReport.Presentations.Count > 0)
                                {
                                    if (prReport.Save(strFileSpec))
                                        XmlPathsInternal.Add(strFileSpec);
                                }
                            }
                        }
                        progress += progressEach;
                        status.PercentComplete = progress;
                    }
                    catch (Exception e)
                    {
                        Log.Handle(e, LogAspect.IO_Export);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
        }

        bool AddPresentation(IScriptRecord cxPresentation)
        {
            bool bSuccessful = false;

            Guard.IsNotNull(cxPresentation, nameof(cxPresentation));
            try
            {
                if (!Presentations.ContainsEquivalent(cxPresentation))
                    Presentations.Add(cxPresentation);
                bSuccessful = true;
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
            return bSuccessful;
        }

        /// <summary>
        /// Loads each notebook's children from the repository and walks them depth first. A child
        /// that requires an attachment and has a script record attached is added; every other child
        /// is descended into as a notebook. A failure is logged and returns false, which Add
        /// ignores, and records found before it stay collected.
        /// </summary>
        async Task<bool> AddNotebook(Notebook cxNotebook)
        {
            bool bSuccessful = false;

            Guard.IsNotNull(cxNotebook, nameof(cxNotebook));
            try
            {
                await cxNotebook.LoadChildren(ReportContext.Repository);
                foreach (var item in cxNotebook.Children)
                {
                    if (item.IsAttachmentRequired)
                    {
                        if (item.Attachment is IScriptRecord r)
                        {
                            AddPresentation(r);
                            continue;
                        }
                    }
                    await AddNotebook(item);
                }
                bSuccessful = true;
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
            return bSuccessful;
        }
    }
}
