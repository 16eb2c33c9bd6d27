/*
 * Builds objection, designation and transcript report objects from case records, picking the
 * report kind from the settings type held in the report context. Create runs the work inside a
 * repository read and hands that read context down to every builder, so all loads share it. Each
 * kind walks the record list: a script record yields one report, a deposition (transcripts only)
 * yields an unhighlighted transcript report, and a notebook is followed through its attached
 * record or, failing that, through its child notebooks. Each per-script builder loads the script's
 * scenes, derives cover page and header from id and name, then totals designation durations per
 * highlighter into highlighter summaries. The static CreateFactory chooses between this class and
 * the legacy factory by settings type.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.Reporting
{
    public class ReportFactory : IReportFactory
    {
        /// <summary>
        /// Every builder reads settings, paths, repository and transcript toolkit through this
        /// stored context, so it must be fully set up before any report is created.
        /// </summary>
        public ReportFactory(IReportContext reportContext)
        {
            ReportContext = reportContext;
        }

        #region Members

        #region IReportFactory

        /// <summary>
        /// Determines whether the specified records has any valid records.
        /// </summary>
        /// <param name="records">The records.</param>
        public bool HasValidRecords(IReadOnlyArray<IRecord> records)
        {
            // The switch is on the context's settings, not on the records, so the same record list
            // can be valid for one report kind and not for another. Combined settings, and any
            // other type, fall to the default branch and report false.
            switch (ReportContext.Settings)
            {
                case DesignationReportSettings:
                case ObjectionReportSettings:
                    // Only script records count here; notebooks and depositions in the list do not
                    // make it valid.
                    return records.OfType<IScriptRecord>().Any();

                case TranscriptReportSettings:
                    // Transcript reports also accept a bare deposition, matching the deposition
                    // branch in CreateTranscriptReports.
                    return records.OfType<IScriptRecord>().Any()
                        || records.OfType<Deposition>().Any();

                default:
                    return false;
            }
        }

        /// <inheritdoc/>
        public Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records)
        {
            // The lambda receives the repository's read context, which is passed unchanged into
            // every builder and notebook walk below, so all child loading happens inside this one
            // read call.
            return ReportContext.Repository.Read(
                r => Create(records, Settings, r));
        }

        /// <summary>
        /// Dispatches on the settings parameter rather than the Settings property, so the combined
        /// case can call back in with each nested settings object.
        /// </summary>
        private async Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records, ReportTypeSettings settings, IRepositoryReadContext repo)
        {
            switch (settings)
            {
                case DesignationReportSettings d:
                    return await CreateDesignationReports(records, d, repo);

                case TranscriptReportSettings tr:
                    return await CreateTranscriptReports(records, tr, repo);

                case ObjectionReportSettings o:
                    return await CreateObjectionReports(records, o, repo);

                case CombinedReportSettings cm:
                    var combined = new List<Report>();

                    // Nested settings are processed in list order and their reports appended in
                    // that order; a nested combined setting recurses again through this method.
                    foreach (var report in cm.Reports)
                    {
                        combined.AddRange(
                            await Create(records, report, repo));
                    }

                    return combined.AsReadOnlyArray();

                default:
                    // Reached for any settings type not listed above, including null.
                    throw new InvalidOperationException($"Unknown report type: {Settings?.GetType()}");
            }
        }

        #endregion

        #region Objections

        /// <summary>
        /// Records that are neither scripts nor notebooks fall through the switch and produce
        /// nothing.
        /// </summary>
        private async Task<IReadOnlyArray<Report>> CreateObjectionReports(
            IReadOnlyArray<ICaseRecord> records,
            ObjectionReportSettings settings,
            IRepositoryReadContext repo)
        {
            var reports = new List<ObjectionReport>();

            foreach (var record in records)
            {
                switch (record)
                {
                    case IScriptRecord script:
                        reports.Add(
                            await CreateObjectionReport(script, settings, repo));
                        break;

                    // A notebook can expand to zero, one or many reports, depending on its
                    // attachment and children.
                    case Notebook notebook:
                        reports.AddRange(
                            await CreateObjectionReports(notebook, settings, repo));
                        break;
                }
            }

            // Null entries, which the nullable single-report builders allow, are dropped before
            // returning.
            return reports.WhereNotNull().ToReadOnly();
        }

        private async Task<ObjectionReport?> CreateObjectionReport(IScriptRecord script, ObjectionReportSettings settings, IRepositoryReadContext repo)
        {
            // Children must be loaded first because script.Children is read below to find the
            // designation scenes.
            await script.LoadChildren(repo);

            // The configured filename format gets a fixed suffix; for example, a format result of
            // "S12" gives "S12 Objection Report", which is sanitized when assigned below.
            var filename = $"{settings.FilenameFormat.GetFilenameWithoutExtension(script)} Objection Report";
            // A null, empty or whitespace-only name counts as missing, so the title falls back to
            // the id and the header becomes "S12" instead of "S12 - Smith".
            var hasName = !string.IsNullOrWhiteSpace(script.Name);

            var coverPageOptions = new ReportCoverPageOptions
            {
                Title = hasName ? script.Name : script.Id,
                Id = script.Id
            };

            var report = new ObjectionReport(ReportContext.Paths)
            {
                FilenameWithoutExtension = filename.SanitizeFilename(),
                CoverPage = coverPageOptions,
                PageHeader = hasName ? $"{script.Id} - {script.Name}" : script.Id,
                Script = script,
                DesignationArrangement = settings.DesignationArrangement,
                MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness
            };

            // The report keeps the same column list that the root elements below are built
            // against.
            report.Columns.AddRange(settings.Columns);

            // Deposition root elements are built by the helper from the script, columns,
            // arrangement and the toolkit's highlighters; the result is appended to the report's
            // elements in the order returned.
            var depositions = await ObjectionReportHelper.CreateRootElements(
                script,
                settings.Columns,
                settings.DesignationArrangement,
                ReportContext.TranscriptToolkit.Highlighters,
                ReportContext.Repository,
                ReportContext.TranscriptToolkit);

            report.Elements.AddRange(depositions);

            // Highlighters.

            var scenesWithDesignations = script.Children.Cast<ISceneRecord>()
                .Where(c => c.Attachment is Designation)
                .ToReadOnly();

            // The filter above keeps only scenes whose attachment is a Designation, so this cast
            // holds for every remaining scene.
            var designations = scenesWithDesignations
                .SelectToReadOnlyWhereNotNull(c => (Designation)c.Attachment!);

            var highlighters = ReportContext.TranscriptToolkit.Highlighters;

            // Durations are summed per highlighter id. Example: designations on highlighter 2
            // lasting 30 and 15 and one on highlighter 5 lasting 10 give {2: 45, 5: 10}.
            var highlighterTimes = designations
                .GroupBy(d => d.Limit.HighlighterId)
                .OrderBy(i => i.Key)
                .ToDictionary(
                    g => g.Key,
                    g => g.Sum(d => d.Duration));

            // The index passed to each summary is its rank among the highlighter ids actually
            // used, so ids 2 and 5 above become indices 0 and 1.
            var sortedHighlighterIds = highlighterTimes.Keys
                .OrderBy(i => i)
                .ToArray();

            foreach (var item in highlighterTimes)
            {
                // An id with no matching highlighter in the toolkit gets no summary, and its time
                // is left out of the report.
                var highlighter = highlighters.FirstOrDefault(i => i.Id == item.Key);
                if (highlighter != null)
                {
                    report.Highlighters.Add(
                        new ReportHighlighterSummary(
                            highlighter,
                            item.Value,
                            sortedHighlighterIds.IndexOf(highlighter.Id)));
                }
            }

            return report;
        }

        #endregion

        #region Designations

        /// <summary>
        /// Same walk as for objections: scripts give one report each, notebooks are expanded, other
        /// records are skipped.
        /// </summary>
        private async Task<IReadOnlyArray<DesignationReport>> CreateDesignationReports(IReadOnlyArray<ICaseRecord> records, DesignationReportSettings settings, IRepositoryReadContext repo)
        {
            var reports = new List<DesignationReport>();

            foreach (var record in records)
            {
                switch (record)
                {
                    case IScriptRecord script:
                        reports.Add(
                            await CreateDesignationReport(script, settings, repo));
                        break;

                    case Notebook notebook:
                        reports.AddRange(
                            await CreateDesignationReports(notebook, settings, repo));
                        break;
                }
            }

            return reports.WhereNotNull().ToReadOnly();
        }

        private async Task<DesignationReport?> CreateDesignationReport(IScriptRecord script, DesignationReportSettings settings, IRepositoryReadContext repo)
        {
            // Loads the scene children that the designation filter below reads.
            await script.LoadChildren(repo);

            var hasName = !string.IsNullOrWhiteSpace(script.Name);

            ReportCoverPageOptions? cover = null;
            // Without IncludeCoverPage the cover stays null; with it, the date is the local
            // current date as yyyy-MM-dd only when IncludeDateOnCover is set.
            if (settings.IncludeCoverPage)
            {
                cover = new ReportCoverPageOptions
                {
                    Id = script.Id,
                    Title = hasName ? script.Name : script.Id,
                    Subtitle = settings.CoverSubtitle,
                    Date = settings.IncludeDateOnCover
                        ? DateTime.Now.ToString("yyyy-MM-dd")
                        : null
                };
            }

            var report = new DesignationReport(ReportContext.Paths)
            {
                FilenameWithoutExtension = settings.FilenameFormat.GetFilenameWithoutExtension(script),
                CoverPage = cover,
                Style = settings.Style,
                PageHeader = hasName ? $"{script.Id} - {script.Name}" : script.Id,
                ShowEditedLineLabels = settings.ShowEditedLineLabels,
                ShowOnlyPageLines = settings.ShowOnlyPageLines,
                PrintColorKey = settings.PrintColorKey,
                Script = script,
                MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness
            };

            // Kept as scenes, not just designations, because each report scene below is built from
            // the scene record itself.
            var designationScenes = script.Children.Cast<ISceneRecord>()
                .Where(c => c.Attachment is Designation)
                .ToReadOnly();

            var designations = designationScenes
                .SelectToReadOnlyWhereNotNull(c => (Designation)c.Attachment!);

            // Loads each designation's children before the scenes and the link section read
            // d.Children.
            await repo.LoadChildren(designations);

            var includeLinks = settings.IncludeLinks;

            // One report scene per designation scene, in the script's child order; includeLinks is
            // passed so each scene can carry its own link data.
            foreach (var ds in designationScenes)
            {
                var scene = await DesignationReportScene.Create(ds, includeLinks, ReportContext);
                report.Scenes.Add(scene);
            }

            // A designation's grandparent is taken as its deposition; designations without one are
            // dropped and repeats are merged by equivalence, so each deposition appears once.
            var depositions = designations
                .Select(d => d.Parent?.Parent)
                .WhereNotNull()
                .DistinctByEquivalence()
                .Select(d => new DesignationReportDeposition(d));

            report.Depositions.AddRange(depositions.ToReadOnly());

            // HIGHLIGHTERS
            var highlighters = ReportContext.TranscriptToolkit.Highlighters;
            // Limit may be null here, so null highlighter ids form their own group, and
            // GetValueOrDefault turns that null key into the id type's default value.
            var highlighterTimes = designations
                .GroupBy(d => d.Limit?.HighlighterId)
                .OrderBy(d => d.Key)
                .ToDictionary(g => g.Key!.GetValueOrDefault(), g => g.Sum(d => d.Duration));

            foreach (var item in highlighterTimes)
            {
                var highlighter = highlighters.FirstOrDefault(i => i.Id == item.Key);
                if (highlighter != null)
                {
                    // Unlike the objection and transcript builders, the index here is the
                    // highlighter's position in the toolkit's full list, not its rank among the
                    // ids in use.
                    var index = highlighters.IndexOf(highlighter);
                    report.Highlighters.Add(new ReportHighlighterSummary(highlighter, item.Value, index));
                }
            }

            // LINKS
            if (includeLinks)
            {
                // Collects the non-null attachments of every designation's children; these are
                // then sorted by type into documents, pages and treatments.
                var linkResources = designations.SelectMany(d => d.Children.Select(c => c.Attachment).WhereNotNull());

                var docs = linkResources.OfType<Document>();
                var pages = linkResources.OfType<Page>();
                var treatments = linkResources.OfType<Treatment>();
                var docAnnots = treatments.SelectMany(t => t.SharedAnnotations);

                // Linked media combines directly linked documents, the parent of each linked page
                // and the level-one media found for each treatment's shared annotations; nulls are
                // dropped, equivalent items merged and the result sorted by barcode.
                var documents = docs
                    .Concat(pages.Select(p => p.Parent))
                    .Concat(docAnnots.Select(t => t.FindL1Media()))
                    .WhereNotNull()
                    .DistinctByEquivalence()
                    .OrderBy(m => m, RecordComparison.GetComparer(MediaSortField.Barcode))
                    .ToReadOnly();

                report.LinkedMedia.AddRange(documents);
            }

            return report;
        }

        #endregion

        #region Transcripts

        /// <summary>
        /// Unlike the other kinds, a bare deposition in the list also yields a report, built
        /// without highlighting.
        /// </summary>
        private async Task<IReadOnlyArray<TranscriptReport>> CreateTranscriptReports(
            IReadOnlyArray<ICaseRecord> records,
            TranscriptReportSettings settings,
            IRepositoryReadContext repo)
        {
            var reports = new List<TranscriptReport>();

            foreach (var record in records)
            {
                switch (record)
                {
                    case IScriptRecord script:
                        reports.Add(
                            await CreateTranscriptReport(script, settings, repo));
                        break;

                    case Deposition deposition:
                        // Null when the deposition has no transcript lines, in which case nothing
                        // is added.
                        var report = CreateTranscriptReport(deposition, settings);
                        if (report != null)
                        {
                            reports.Add(report);
                        }
                        break;

                    case Notebook notebook:
                        reports.AddRange(
                            await CreateTranscriptReports(notebook, settings, repo));
                        break;
                }
            }

            return reports.WhereNotNull().ToReadOnly();
        }

        private async Task<TranscriptReport> CreateTranscriptReport(
            IScriptRecord script,
            TranscriptReportSettings settings,
            IRepositoryReadContext repo)
        {
            // The scenes come from GetChildren's return value and are used directly below instead
            // of script.Children.
            var scenes = await script.GetChildren(repo);

            var filenameWithoutExtension = settings.FilenameFormat.GetFilenameWithoutExtension(script);
            // The report-type suffix is added to the formatted name before sanitizing, for example
            // "S12 - condensed".
            var reportFilenameWithoutExtension = GetReportFilenameWithoutExtension(filenameWithoutExtension, settings);

            var hasName = !string.IsNullOrWhiteSpace(script.Name);

            ReportCoverPageOptions? cover = null;
            if (settings.IncludeCoverPage)
            {
                cover = new ReportCoverPageOptions
                {
                    Id = script.Id,
                    Title = hasName ? script.Name : script.Id,
                    Subtitle = settings.CoverSubtitle,
                    Date = settings.IncludeDateOnCover
                        ? DateTime.Now.ToString("yyyy-MM-dd")
                        : null
                };
            }

            var report = new TranscriptReport(ReportContext.Paths)
            {
                FilenameWithoutExtension = reportFilenameWithoutExtension.SanitizeFilename(),
                CoverPage = cover,
                Style = settings.Style,
                HighlightDesignationText = settings.HighlightTranscriptText,
                MinHighlightLightness = settings.MinHighlightLightness,
                IsFirstPageFull = settings.IsFirstPageFull,
                PrintColorKey = settings.PrintColorKey,
                ReportType = settings.ReportType,
                DesignationOverlapPriority = settings.DesignationOverlapPriority,
                MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness
            };

            // Scenes are filtered to designation attachments and the designations taken out in one
            // chain, keeping scene order.
            var designations = scenes.Cast<ISceneRecord>()
                .Where(c => c.Attachment is Designation)
                .ToReadOnly()
                .SelectToReadOnlyWhereNotNull(c => (Designation)c.Attachment!);

            // Each distinct deposition (designation grandparent, merged by equivalence) later gets
            // its own section of transcript lines.
            var depositions = designations
                .Select(d => d.Parent?.Parent)
                .WhereNotNull()
                .DistinctByEquivalence()
                .ToReadOnly();

            // HIGHLIGHTERS
            var highlighters = ReportContext.TranscriptToolkit.Highlighters;
            // Same per-highlighter duration totals as the designation report, with a null
            // highlighter id mapped to the id type's default value.
            var highlighterTimes = designations
                .GroupBy(i => i.Limit?.HighlighterId)
                .OrderBy(i => i.Key)
                .ToDictionary(
                    g => g.Key!.GetValueOrDefault(),
                    g => g.Sum(d => d.Duration));

            // Summaries are indexed by rank among the used ids, as in the objection report.
            var sortedHighlighterIds = highlighterTimes.Keys
                .OrderBy(i => i)
                .ToArray();

            foreach (var item in highlighterTimes)
            {
                var highlighter = highlighters.FirstOrDefault(i => i.Id == item.Key);
                if (highlighter != null)
                {
                    report.Highlighters.Add(
                        new ReportHighlighterSummary(
                            highlighter,
                            item.Value,
                            sortedHighlighterIds.IndexOf(highlighter.Id)));
                }
            }

            // A deposition whose transcript lines cannot be obtained gets no section in the
            // report.
            foreach (var depo in depositions)
            {
                if (depo.TryGetTranscriptLines(out var depoLines))
                {
                    // Get all the designations for this depo.
                    var depoDesignations = designations
                        .Where(i => i.FindL1Media()?.IsEquivalent(depo) ?? false)
                        .ToReadOnly();

                    // Create all the report lines for this depo.
                    var reportLines = depoLines.SelectToReadOnly(l => new TranscriptReportLine(l));

                    // Sort the designations by highlighter ID, so that the highlighters are applied
                    // in the order indicated by the user.
                    if (settings.DesignationOverlapPriority == TranscriptReportDesignationOverlapPriority.HighlighterId)
                    {
                        // Descending order applies lower ids last; since the last applied
                        // highlighter becomes primary, a line covered by ids 3 and 1 ends with 1
                        // as primary. Without this setting the script's scene order decides.
                        depoDesignations = depoDesignations
                            .OrderByDescending(i => i.Limit.HighlighterId)
                            .ToReadOnly();
                    }

                    foreach (var designation in depoDesignations)
                    {
                        // Find the line index range.
                        var beginLine = depoLines.FindLineIndex(designation.Limit.PageLineRange.Begin);
                        // FindLineIndex returns -1 when a page-line is not in the transcript; if
                        // either end is missing, the whole designation is skipped, not clipped.
                        var endLine = depoLines.FindLineIndex(designation.Limit.PageLineRange.End);

                        if (beginLine != -1 && endLine != -1)
                        {
                            // Get the matching highlighter summary, if any.
                            var highlighter = report.Highlighters
                                .FirstOrDefault(h => h.Id == designation.Limit.HighlighterId);

                            // Designations whose highlighter had no toolkit match have no summary
                            // and so leave the lines unhighlighted.
                            if (highlighter != null)
                            {
                                // Apply the highlighter to intervening lines.
                                for (int i = beginLine; i <= endLine; i++)
                                {
                                    // The loop is inclusive of endLine, so a range from index 4 to
                                    // 6 marks three lines.
                                    var reportLine = reportLines[i];

                                    // The containment check stops a highlighter from being listed
                                    // twice on a line when two designations with the same
                                    // highlighter overlap; the list is re-sorted after each add
                                    // using the summary's own ordering.
                                    if (reportLine.Highlighters?.Contains(highlighter) != true)
                                    {
                                        // Add (and sort).
                                        reportLine.Highlighters ??= new List<ReportHighlighterSummary>();
                                        reportLine.Highlighters.Add(highlighter);
                                        reportLine.Highlighters.Sort();
                                    }

                                    // The primary highlighter is the last one that was
                                    // applied (i.e. tag order overrides page line
                                    // ascending order).
                                    reportLine.PrimaryHighlighter = highlighter;
                                }
                            }
                        }
                    }

                    // The deposition section gets its lines plus the number of highlighter
                    // summaries on the report.
                    var deposition = new TranscriptReportDeposition(depo, reportLines, report.Highlighters.Count);
                    report.Depositions.Add(deposition);
                }
            }

            return report;
        }

        /// <summary>
        /// Builds a transcript report for a deposition with no designations: every line has no
        /// primary highlighter and an empty highlighter list, and the highlighter count is zero.
        /// </summary>
        private TranscriptReport? CreateTranscriptReport(Deposition deposition, TranscriptReportSettings settings)
        {
            if (!deposition.TryGetTranscriptLines(out var transcriptLines))
            {
                // Without transcript lines there is nothing to print, so no report is produced and
                // callers drop the null.
                return null;
            }

            var reportLines = transcriptLines.SelectToArray(l => new TranscriptReportLine(l, null, ReadOnlyArray<ReportHighlighterSummary>.Empty));
            var reportDeposition = new TranscriptReportDeposition(deposition, reportLines.AsReadOnlyArray(), 0);

            ReportCoverPageOptions? cover = null;
            if (settings.IncludeCoverPage)
            {
                // With no script name available, both id and title on the cover are the deposition
                // id.
                cover = new ReportCoverPageOptions
                {
                    Id = deposition.Id,
                    Title = deposition.Id,
                    Subtitle = settings.CoverSubtitle,
                    Date = settings.IncludeDateOnCover
                        ? DateTime.Now.ToString("yyyy-MM-dd")
                        : null
                };
            }

            return new TranscriptReport(ReportContext.Paths)
            {
                FilenameWithoutExtension = GetReportFilenameWithoutExtension(deposition.Id, settings),
                Style = settings.Style,
                CoverPage = cover,
                HighlightDesignationText = settings.HighlightTranscriptText,
                IsFirstPageFull = settings.IsFirstPageFull,
                MinHighlightLightness = settings.MinHighlightLightness,
                PrintColorKey = settings.PrintColorKey,
                ReportType = settings.ReportType,
                Depositions = { reportDeposition }, // Empty collection, initialized by class.
                DesignationOverlapPriority = settings.DesignationOverlapPriority,
                MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness
            };
        }

        /// <summary>
        /// Standard reports get " - standard", both condensed layouts share " - condensed", and any
        /// other type keeps the prefix unchanged; for example "D7" and Condensed give "D7 -
        /// condensed".
        /// </summary>
        private string GetReportFilenameWithoutExtension(string prefix, TranscriptReportSettings settings)
        {
            // Append status to the filename.
            switch (settings.ReportType)
            {
                case TranscriptReportType.Standard:
                    return $"{prefix} - standard";

                case TranscriptReportType.Condensed:
                case TranscriptReportType.CondensedVertical:
                    return $"{prefix} - condensed";

                default:
                    return prefix;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A notebook's attached script takes priority over its children; without one, child
        /// notebooks are walked depth first in order, and a notebook with neither yields an empty
        /// result.
        /// </summary>
        private async Task<IReadOnlyArray<ObjectionReport>> CreateObjectionReports(Notebook notebook, ObjectionReportSettings settings, IRepositoryReadContext repo)
        {
            if (notebook.Attachment is IScriptRecord script)
            {
                var report = await CreateObjectionReport(script, settings, repo);
                // Wraps the single report in a one-item array; a null report is removed later by
                // the caller's WhereNotNull.
                return ReadOnlyArray.AsReadOnlyArrayOf(report);
            }
            else if (notebook.HasChildren)
            {
                var subBooks = await notebook.GetChildren(repo);
                var reports = new List<ObjectionReport>();

                foreach (var child in subBooks)
                {
                    reports.AddRange(
                        await CreateObjectionReports(child, settings, repo));
                }

                return reports.AsReadOnlyArray();
            }
            else
            {
                return ReadOnlyArray<ObjectionReport>.Empty;
            }
        }

        /// <summary>
        /// Same notebook walk as for objection reports: attached script first, then child notebooks
        /// depth first, else empty.
        /// </summary>
        private async Task<IReadOnlyArray<DesignationReport>> CreateDesignationReports(Notebook notebook, DesignationReportSettings settings, IRepositoryReadContext repo)
        {
            if (notebook.Attachment is IScriptRecord script)
            {
                var report = await CreateDesignationReport(script, settings, repo);
                return ReadOnlyArray.AsReadOnlyArrayOf(report);
            }
            else if (notebook.HasChildren)
            {
                var subBooks = await notebook.GetChildren(repo);
                var reports = new List<DesignationReport>();

                foreach (var child in subBooks)
                {
                    reports.AddRange(
                        await CreateDesignationReports(child, settings, repo));
                }

                return reports.AsReadOnlyArray();
            }
            else
            {
                return ReadOnlyArray<DesignationReport>.Empty;
            }
        }

        /// <summary>
        /// Checks an attached script first, then an attached deposition, then child notebooks; a
        /// notebook with none of these yields no reports.
        /// </summary>
        private async Task<IReadOnlyArray<TranscriptReport>> CreateTranscriptReports(Notebook notebook, TranscriptReportSettings settings, IRepositoryReadContext repo)
        {
            if (notebook.Attachment is IScriptRecord script)
            {
                var report = await CreateTranscriptReport(script, settings, repo);
                return ReadOnlyArray.AsReadOnlyArrayOf(report);
            }
            else if (notebook.Attachment is Deposition deposition)
            {
                var report = CreateTranscriptReport(deposition, settings);
                // A deposition with no transcript lines gives a null report, which becomes an
                // empty array here.
                return ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(report);
            }
            else if (notebook.HasChildren)
            {
                var subBooks = await notebook.GetChildren(repo);
                var reports = new List<TranscriptReport>();

                foreach (var child in subBooks)
                {
                    reports.AddRange(
                        await CreateTranscriptReports(child, settings, repo));
                }

                return reports.AsReadOnlyArray();
            }
            else
            {
                return ReadOnlyArray<TranscriptReport>.Empty;
            }
        }
        #endregion

        #endregion

        #region Static helpers

        /// <summary>
        /// Creates a new <see cref="IReportFactory"/> using the value of
        /// <see cref="IReportContext.Settings"/>.
        /// </summary>
        public static IReportFactory CreateFactory(IReportContext reportContext)
        {
            // Current settings types share this class, the two legacy types go to the legacy
            // factory, and anything else, including null settings, throws.
            switch (reportContext.Settings)
            {
                case DesignationReportSettings:
                case TranscriptReportSettings:
                case ObjectionReportSettings:
                case CombinedReportSettings:
                    return new ReportFactory(reportContext);

                case LegacyDesignationReportSettings:
                case LegacyTranscriptReportSettings:
                    return new Legacy.LegacyReportFactory(reportContext);

                default:
                    throw new ArgumentOutOfRangeException(nameof(reportContext), "Report settings are of unknown type.");
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Reads straight through to the context, so it reflects whatever settings the context
        /// currently holds rather than a copy taken at construction.
        /// </summary>
        protected ReportTypeSettings Settings => ReportContext.Settings;

        protected IReportContext ReportContext { get; }

        #endregion
    }
}
