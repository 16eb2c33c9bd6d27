/*
 * Builds legacy transcript reports from a mix of selected case records, writing one transcript XML
 * file per presentation or standalone deposition. Add first walks the records, expanding notebooks
 * recursively and presentations into their scenes, and files the depositions it reaches into
 * SourcePairs and Depositions. CreateReportGroups then gathers the pairs by presentation, and
 * SaveGroup turns each group into a CRGTranscript whose transcripts come from CreateTranscript,
 * with highlighted line ranges and time rows. These steps share the instance's collections and
 * TotalDuration, so they depend on Add's order: clear, collect, group, save. Add catches and logs
 * exceptions from every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Services;



namespace OblaRo.Reporting.Legacy
{
    public class LegacyTranscriptReportBuilder : LegacyReportBuilder
    {
        /* Public ----------------------------------------------------------------------------- */


        public LegacyTranscriptReportBuilder(IReportContext reportContext) : base(reportContext) { }

        /// <summary>
        /// Progress is split into two phases: collecting records gets 1 - 0.8 = 0.2 of the caller's
        /// range and saving groups gets 0.8. The lists are cleared first so a reused builder starts
        /// empty. With zero records the per-record share is 1/0, which in float is infinity rather
        /// than an exception; the loop does nothing and the empty Depositions check ends the call
        /// through the logged exception.
        /// </summary>
        public async override Task Add(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status)
        { 
            try
            {
                Depositions.Clear();
                Presentations.Clear();
                SourcePairs.Clear(); 

                float groupRange = 0.8f;
                IExecutionStatus recordStatus = status.ToRange(1.0f - groupRange);
                float recordProgress = 0.0f;
                float recordProgressEach = 1.0f / records.Count;

                foreach (var record in records)
                {
                    // The first matching case wins; records of any other type are skipped but
                    // still advance progress, so with 4 records PercentComplete steps 0.25, 0.5,
                    // 0.75, 1.0 of the record phase.
                    switch (record)
                    {
                        case IScriptRecord cxPresentation:
                            await AddPresentation(cxPresentation, recordStatus.ToRange(recordProgressEach));
                            break;

                        case Deposition cxDeposition:
                            AddDeposition(cxDeposition, recordStatus.ToRange(recordProgressEach));
                            break;

                        case Notebook cxNotebook:
                            await AddNotebook(cxNotebook, recordStatus.ToRange(recordProgressEach));
                            break;
                    }

                    recordProgress += recordProgressEach;
                    recordStatus.PercentComplete = recordProgress;
                }

                // Without a deposition there is nothing to print; this exception is caught and
                // logged below, so no groups are built or saved.
                if (Depositions.Count == 0)
                    Guard.Throw(new InvalidOperationException("The media you selected for this report does not reference a transcript"));

                // ----------------------------------------------

                var reportGroups = CreateReportGroups();
                IExecutionStatus groupStatus = status.ToRange(groupRange);
                float groupProgress = 0.0f;
                float groupProgressEach = 1.0f / reportGroups.Count;

                foreach (var reportGroup in reportGroups)
                {
                    await SaveGroup(reportGroup, groupStatus.ToRange(groupProgressEach));
                    groupProgress += groupProgressEach;
                    groupStatus.PercentComplete = groupProgress;
                }

                status.PercentComplete = 1.0f;
            }
            catch (Exception e) { Log.Handle(e, LogAspect.IO_Export); }
        }

        /* Private ---------------------------------------------------------------------------- */


        private async Task<IReadOnlyArray<string>> SaveGroup(SourceRecord reportGroup, IExecutionStatus status)
        {
            // Writes one report file for a group whose MediaRecord is a presentation or a
            // standalone deposition and whose Sources are its pairs. The guards sit outside the
            // try, so a failure there reaches Add's handler and skips the remaining groups, while
            // failures inside are logged here. Saved paths go to XmlPathsInternal; the returned
            // array is empty.
            CRGTranscript transcriptReport = null;
            IL1Media l1 = reportGroup?.MediaRecord?.FindL1Media();
            Guard.IsNotNull(l1, nameof(l1));
            Guard.IsNotNull(reportGroup, nameof(reportGroup));
            Guard.IsCountBetween<SourceRecord>(1, int.MaxValue, reportGroup.Sources, nameof(reportGroup.Sources));

            try
            { 
                if (reportGroup != null && l1 != null && reportGroup.Sources.Count > 0)
                {
                    // CreateTranscript adds to TotalDuration for every scene, so it is reset per
                    // group to keep one file's times out of the next.
                    TotalDuration = TimeSpan.Zero;
                    var settings = ReportContext.Settings as LegacyTranscriptReportSettings;
                    Guard.IsNotNull(settings, nameof(settings));

                    transcriptReport = new CRGTranscript(ReportContext.FileManager);
                    transcriptReport.Style = settings.ReportType;
                    transcriptReport.ReportSettings = settings;

                    // Only a presentation gets a cover title, falling back to its Id when unnamed;
                    // other L1 media, such as a deposition group's, get an empty title but keep
                    // the Id.
                    if (l1 is IScriptRecord)
                    {
                        transcriptReport.CoverTitle = string.IsNullOrEmpty(l1.Name) ? l1.Id : l1.Name;
                        transcriptReport.CoverId = l1.Id;
                    } else {

                        transcriptReport.CoverTitle = "";
                        transcriptReport.CoverId = l1.Id;
                    }
                    
                    var highlighters = ReportContext.TranscriptToolkit.Highlighters;
                    // Highlighters are filled before CreateTranscript runs, because it finds them
                    // by id on this report to mark lines and total their durations.
                    transcriptReport.Highlighters.Fill(highlighters);

                    // Source data
                    foreach (var sourceRecord in reportGroup.Sources)
                    {
                        // A null result, when the owner is not a Deposition or gives no XML
                        // deposition, is left out.
                        var cxTranscript = CreateTranscript(transcriptReport, sourceRecord);
                        if (cxTranscript != null)
                            transcriptReport.Transcripts.Add(cxTranscript);
                    }

                    if (transcriptReport != null && transcriptReport.Transcripts.Count > 0)
                    {
                        // Times
                        if (TotalDuration > TimeSpan.Zero)
                        {
                            // Rows go only to highlighters that covered some scene time, then a
                            // Total Time row numbered -1; scenes of 30 s and 90 s under two
                            // highlighters give two rows and a total of 120 s.
                            foreach (CREHighlighter highlighter in transcriptReport.Highlighters)
                            {
                                if (highlighter.Duration > TimeSpan.Zero)
                                    transcriptReport.Times.Add(new CRETime (highlighter.Description, COCHelper.SecondsToString(highlighter.Duration.TotalSeconds), highlighter.Number));
                            }

                            transcriptReport.Times.Add(new CRETime ("Total Time", COCHelper.SecondsToString(TotalDuration.TotalSeconds), -1));
                        }
                        
                        string xmlPath = GetFileSpec(l1);
                        
                        if (transcriptReport.Save(xmlPath))
                            XmlPathsInternal.Add(xmlPath);
                    }
                }
            }
            catch (Exception e) { Log.Handle(e, LogAspect.IO_Export); }
            
            return ReadOnlyArray<string>.Empty;
        }

        /// <summary>
        /// For each scene whose attachment is a Designation, takes the designation's grandparent as
        /// the deposition and appends the scene to the pair for this presentation and that
        /// deposition. Scenes without one are ignored but still advance progress.
        /// </summary>
        private async Task<bool> AddPresentation(IScriptRecord cxPresentation, IExecutionStatus status)
        {
            SourceRecord sourcePair = null;
            Deposition cxDeposition = null;
            IReadOnlyArray<ISceneRecord> cxScenes = null;
            bool bAddedScene = true;
            bool bSuccessful = false;

            Guard.IsNotNull(cxPresentation, nameof(cxPresentation));

            try
            {
                await cxPresentation.LoadChildren(ReportContext.Repository);

                if ((cxScenes = cxPresentation.Children.ReadOnly.ToReadOnly<ISceneRecord>()) is not null) {

                    float progressEach = 1.0f / cxScenes.Count;
                
                    foreach (ISceneRecord cxScene in cxScenes)
                    {
                        if((cxDeposition = (cxScene.Attachment as Designation)?.Parent?.Parent) != null)
                        {
                            // The last pair is reused while consecutive scenes share a deposition,
                            // sparing a scan of SourcePairs; scenes from D1, D1, D2, D1 fill P/D1
                            // twice, create P/D2, and then GetSourcePair finds P/D1 again for the
                            // fourth.
                            if (sourcePair == null || !sourcePair.Owner1.IsEquivalent(cxDeposition))
                                sourcePair = GetSourcePair(cxPresentation, cxDeposition);
                        
                            if (sourcePair == null)
                            {
                                // Setting the presentation as MediaRecord is what lets
                                // GetSourcePair and CreateReportGroups tell this pair from a
                                // deposition-only one.
                                sourcePair = new SourceRecord(cxPresentation);
                                sourcePair.Owner1 = cxDeposition;
                                SourcePairs.Add(sourcePair);
                            }

                            sourcePair.Sources.Add(new SourceRecord(cxScene));

                            bAddedScene = true;

                            if (!Depositions.ReadOnly.ContainsEquivalent(cxDeposition))
                                Depositions.Add(cxDeposition);
                        }

                        status.PercentComplete += progressEach;
                    }
                }

                if (bAddedScene && !Presentations.ReadOnly.ContainsEquivalent(cxPresentation))
                    Presentations.Add(cxPresentation);

                bSuccessful = true;
            }
            catch (Exception e) { Log.Handle(e, LogAspect.IO_Export); }

            return bSuccessful;
        }

        /// <summary>
        /// Registers a directly selected deposition as a pair with no MediaRecord and no scenes, so
        /// its transcript prints without highlighting. A repeated deposition finds its existing
        /// pair and changes nothing.
        /// </summary>
        private bool AddDeposition(Deposition cxDeposition, IExecutionStatus status)
        {
            SourceRecord sourcePair = null;
            bool bSuccessful = false;

            Guard.IsNotNull(cxDeposition, nameof(cxDeposition));

            try
            { 
                // Deposition
                if ((sourcePair = GetSourcePair(null, cxDeposition)) == null) {

                    sourcePair = new SourceRecord();
                    sourcePair.Owner1 = cxDeposition;

                    SourcePairs.Add(sourcePair);

                    if (!Depositions.ReadOnly.ContainsEquivalent(cxDeposition))
                        Depositions.Add(cxDeposition);
                }

                bSuccessful = true;
            }
            catch (Exception e) { Log.Handle(e, LogAspect.IO_Export); }

            return bSuccessful;
        }

        /// <summary>
        /// Walks a notebook tree depth-first: a child that requires and has an attachment is
        /// dispatched by the attachment's type, and any other child, including one whose required
        /// attachment is missing, is recursed into as a notebook. Each child gets 1/ChildCount of
        /// this call's progress.
        /// </summary>
        private async Task<bool> AddNotebook(Notebook cxNotebook, IExecutionStatus status)
        {
            bool bSuccessful = false;

            Guard.IsNotNull(cxNotebook, nameof(cxNotebook));

            try
            { 
                await cxNotebook.LoadChildren(ReportContext.Repository);

                float progress = 0.0f;
                float progressEach = 1.0f / cxNotebook.ChildCount;

                foreach (Notebook cxChild in cxNotebook.Children)
                {
                    if (cxChild.IsAttachmentRequired && cxChild.Attachment != null) {
                        switch (cxChild.Attachment)
                        {
                            case IScriptRecord cxPresentation:
                                await AddPresentation(cxPresentation, status.ToRange(progressEach));
                                break;

                            case Deposition cxDeposition:
                                AddDeposition(cxDeposition, status.ToRange(progressEach));
                                break;
                        }
                    }
                    else {
                        await AddNotebook(cxChild, status.ToRange(progressEach));
                    }

                    progress += progressEach;
                    status.PercentComplete = progress;
                }

                bSuccessful = true;
            }
            catch (Exception e) { Log.Handle(e, LogAspect.IO_Export); }

            return bSuccessful;
        }

        /// <summary>
        /// Builds the transcript element for one pair, taking the ID from the owner and the
        /// deponent name when the owner has one. Only presentation pairs carry scenes, so a
        /// deposition-only pair yields the transcript with no highlighted lines.
        /// </summary>
        private CRETranscript CreateTranscript(CRGTranscript transcriptReport, SourceRecord sourcePair)
        {
            CRETranscript cxTranscript = null;
            COCXmlDeposition cocDeposition;
            TimeSpan duration = TimeSpan.Zero;
            CREHighlighter highlighter = null;
            ISceneRecord cxScene = null;
            
            Guard.IsNotNull(transcriptReport, nameof(transcriptReport));
            Guard.IsNotNull(sourcePair, nameof(sourcePair));
            Guard.IsNotNull(sourcePair.Owner1, nameof(sourcePair.Owner1));

            try
            {
                cocDeposition = (sourcePair.Owner1 as Deposition)?.ToXmlDeposition(false, true, ReportContext.Case);
                
                if (cocDeposition != null)
                {
                    cocDeposition.ID = sourcePair.Owner1.Id;

                    if (!string.IsNullOrEmpty(sourcePair.Owner1.Name))
                        cocDeposition.SetDeponentName(sourcePair.Owner1.Name);

                    cxTranscript = new CRETranscript(cocDeposition);
                }

                if (cxTranscript != null) {

                    if (sourcePair.MediaRecord.FindL1Media() != null)
                    {
                        foreach (var pair in sourcePair.Sources)
                        {
                            if ((cxScene = (pair.MediaRecord.FindL2Media() as ISceneRecord)) != null)
                            {
                                // The highlighter number (legacy)
                                Designation cxDesignation = cxScene.Attachment as Designation;

                                if (cxDesignation is not null)
                                {
                                    // Total duration
                                    duration = cxScene.Duration;
                                    // A scene's time counts toward the total even when no
                                    // highlighter is found below, so Total Time can exceed the sum
                                    // of highlighter rows.
                                    TotalDuration += duration;

                                    // Transcript lines
                                    highlighter = transcriptReport.Highlighters.Find(-1, cxDesignation.Limit.HighlighterId);

                                    // The designation's first-to-last page-line range takes the
                                    // highlighter's number, and the scene time is added to that
                                    // highlighter, which SaveGroup checks before printing its time
                                    // row.
                                    if (highlighter != null) {

                                        // Set highlighter
                                        cxTranscript.Lines.SetHighlighter(cxDesignation.Limit.FirstPageLine.PgLn, cxDesignation.Limit.LastPageLine.PgLn, highlighter.Number);

                                        // Add to the highlighter duration
                                        highlighter.Duration += duration;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Log.Handle(e, LogAspect.IO_Export); }

            // After a logged exception a partly highlighted transcript may still be returned, and
            // SaveGroup adds it.
            return cxTranscript;
        }

        /// <summary>
        /// Returns the first equivalent pair, or null. With a presentation, both its L1 media and
        /// its deposition must match; without one, only pairs lacking L1 media are considered, so a
        /// deposition both shown in a presentation and selected alone gets two pairs.
        /// </summary>
        private SourceRecord GetSourcePair(IScriptRecord cxPresentation, Deposition cxDeposition)
        {
            SourceRecord sourceRecord = null;

            Guard.IsNotNull(cxDeposition, nameof(cxDeposition));

            foreach (var cxSourcePair in SourcePairs)
            {
                var l1 = cxSourcePair.MediaRecord.FindL1Media();

                if (cxPresentation != null)
                { 
                    if ((cxPresentation?.IsEquivalent(l1) ?? false) && cxDeposition.IsEquivalent(cxSourcePair.Owner1))
                        sourceRecord = cxSourcePair;
                }
                else if (l1 == null)
                {
                    if (cxDeposition.IsEquivalent(cxSourcePair.Owner1))
                        sourceRecord = cxSourcePair;
                }

                if (sourceRecord != null)
                    break;
            }

            return sourceRecord;
        }

        /// <summary>
        /// Makes one group per presentation, holding all its pairs, and one group per
        /// deposition-only pair keyed by the deposition. Pairs P/D1, P/D2 and a standalone D3 give
        /// two groups, P with two sources and D3 with one, hence two files. The guards are outside
        /// the try, so empty lists throw to Add's handler.
        /// </summary>
        private IReadOnlyArray<SourceRecord> CreateReportGroups()
        {
            var cxDepositions = new List<Deposition>();
            SourceRecord reportGroup = null;
            List<SourceRecord> reportGroups = new List<SourceRecord>();

            Guard.IsCountBetween(1, Int32.MaxValue, SourcePairs.ReadOnly, nameof(SourcePairs));
            Guard.IsCountBetween(1, Int32.MaxValue, Depositions.ReadOnly, nameof(Depositions));

            try
            { 
                cxDepositions = Depositions.ToList();

                if (cxDepositions.Count > 0) {

                    foreach (var cxSourcePair in SourcePairs)
                    {
                        if(cxDepositions.ContainsEquivalent<IL1Media>(cxSourcePair.Owner1))
                        {
                            var cxTimelapsed = cxSourcePair.MediaRecord.FindL1Media();

                            if (cxTimelapsed is not null) {

                                // Matching on equivalent L1 media joins pairs of one presentation
                                // even when they are not adjacent in SourcePairs.
                                reportGroup = reportGroups.FirstOrDefault(g => g.MediaRecord.FindL1Media()?.IsEquivalent(cxTimelapsed) ?? false);
                                
                                if (reportGroup != null) {
                                    reportGroup.Sources.Add(cxSourcePair);
                                }
                                else {

                                    reportGroup = new SourceRecord(cxTimelapsed);
                                    reportGroups.Add(reportGroup);
                                    reportGroup.Sources.Add(cxSourcePair);
                                }
                            }
                            else {

                                reportGroup = new SourceRecord(cxSourcePair.Owner1);
                                reportGroups.Add(reportGroup);
                                reportGroup.Sources.Add(cxSourcePair);
                            }
                        }
                    }

                    if (reportGroups.Count == 0)
                        Warn("No data available for the report");
                }
                else
                    Warn("You must select at least one transcript for this report");
            }
            catch (Exception e) { Log.Handle(e, LogAspect.IO_Export); }
            finally {

                // Only the working copy is cleared; Depositions itself is kept.
                if (cxDepositions != null)
                    cxDepositions.Clear();
            }
            
            return reportGroups.AsReadOnlyArray();
        }


        /// <summary>
        /// Pairs from the Add methods: MediaRecord is the presentation or null, Owner1 the
        /// deposition, Sources the scenes.
        /// </summary>
        private IndexedList<SourceRecord> SourcePairs { get; } = new IndexedList<SourceRecord>();
        private IndexedList<IScriptRecord> Presentations { get; } = new IndexedList<IScriptRecord>();
        private IndexedList<Deposition> Depositions { get; } = new IndexedList<Deposition>();

        /// <summary>
        /// Scene time summed by CreateTranscript for the group being saved.
        /// </summary>
        private TimeSpan TotalDuration { get; set; }

        /// <summary>
        /// Serves at three levels: a scene leaf (MediaRecord is the scene), a pair (Owner1 set,
        /// Sources are scenes) and a report group (Sources are pairs).
        /// </summary>
        private class SourceRecord {

            public SourceRecord() { }
            public SourceRecord (IMediaRecord record) {
                MediaRecord = record;
            }

            public IL1Media Owner1 { get; set; }
            public IMediaRecord MediaRecord { get; set; }
            public List<SourceRecord> Sources { get; } = new List<SourceRecord>();
        }
    }
}
