/*
 * Builds the flat list of elements for an objection report from a script's designation scenes:
 * designation groups, deposition headers and undesignated transcript text, each tied to the
 * designations column it belongs to. CreateRootElements is the entry point. It resets objection
 * usage counts, then either emits one element per scene and matching column, or hands off to the
 * transcript arrangement. That arrangement sorts and merges overlapping designations per
 * deposition and interleaves the transcript lines between them. Every designations element is
 * built by CreateDesignationsElement, which splits overlapping designation lines and attaches
 * objections, responses and rulings from the columns that point at it by column index. UsageCount
 * on column content is shared across the whole run, so an objection normally attaches only to the
 * first element it matches.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static OblaRo.Reporting.ObjectionReportHelper;
using IRepository = OblaRo.Services.IRepository;

namespace OblaRo.Reporting
{
    public static class ObjectionReportHelper
    {
        /// <summary>
        /// Requires at least one DesignationsColumn. The script's children are loaded before its
        /// scenes are read, and only scenes attached to a Designation are considered.
        /// </summary>
        public static async Task<IReadOnlyArray<ObjectionReportDeposition>> CreateRootElements(IScriptRecord script, IReadOnlyArray<ObjectionReportColumn> columns,
            DesignationArrangement arrangement, IReadOnlyArray<Highlighter> highlighters, IRepository repo, ITranscriptToolkit transcriptToolkit)
        {
            var designationColumns = columns.ToReadOnlyWhereOfType<DesignationsColumn>();

            if (designationColumns.Count == 0)
            {
                throw new Exception("Missing designation column.");
            }

            // Union of highlighter ids across all designation columns; a scene whose designation
            // uses any other highlighter is left out of the non-transcript arrangement.
            var highlighterIds = designationColumns.SelectMany(c => c.HighlighterIds).Distinct().ToArray().AsReadOnlyArray();

            await script.LoadChildren(repo);

            var scenes = script.Children.Cast<ISceneRecord>().Where(s => s.Attachment is Designation).ToReadOnly();

            // This reset must happen before any element is built. LoadObjections skips remarks
            // with a positive UsageCount unless duplicates are allowed, so counts left from an
            // earlier run would drop objections from this one.
            foreach (var objectionsColumn in columns.OfType<ObjectionsColumnBase>())
            {
                foreach (var item in objectionsColumn.Content)
                {
                    item.UsageCount = 0;
                }
            }

            // The transcript arrangement does its own per-column highlighter filtering and
            // ordering, so it receives every designation scene.
            if (arrangement == DesignationArrangement.Transcript)
            {
                return await CreateRootElementsWithTranscript(scenes, columns, highlighters, repo, transcriptToolkit);
            }

            var elements = new List<ObjectionReportDeposition>();
            // Per-column running counters number elements within their own column. With columns A
            // and B both listing highlighter H, three H scenes get indices 0, 1, 2 in A and 0, 1,
            // 2 in B.
            var countsByColumn = new Dictionary<DesignationsColumn, int>();

            foreach (var column in designationColumns)
            {
                countsByColumn.Add(column, 0);
            }

            foreach (var scene in scenes)
            {
                // Scenes keep the script's child order here, and each becomes its own element per
                // matching column, with no merging of overlaps.
                if (scene.Attachment is Designation designation && highlighterIds.Contains(designation.Limit.HighlighterId))
                {
                    var depo = ((Designation)scene.Attachment).Parent.Parent;

                    IReadOnlyArray<DesignationsColumn> dColumns = designationColumns.Where(c => c.HighlighterIds.Contains(designation.Limit.HighlighterId))
                        .ToReadOnly();

                    foreach (var dc in dColumns)
                    {
                        var deEl = await CreateDesignationsElement(depo, scene.AsReadOnlyArrayOf(), dc, columns,
                            highlighters, repo, transcriptToolkit);

                        deEl.Index = countsByColumn[dc];
                        countsByColumn[dc]++;

                        elements.Add(deEl);
                    }
                }
            }

            return elements.AsReadOnlyArray();
        }


        /// <summary>
        /// For each designations column and each deposition, emits a header, then alternates
        /// undesignated transcript text with designation elements in page-line order, ending with
        /// the transcript text after the last designation. A deposition with no designations for
        /// the column, or without transcript lines, adds nothing for that column.
        /// </summary>
        private static async Task<IReadOnlyArray<ObjectionReportDeposition>> CreateRootElementsWithTranscript(IReadOnlyArray<ISceneRecord> scenes,
            IReadOnlyArray<ObjectionReportColumn> columns, IReadOnlyArray<Highlighter> highlighters, IRepository repo, ITranscriptToolkit transcriptToolkit)
        {

            var designationColumns = columns.ToReadOnlyWhereOfType<DesignationsColumn>();


            List<ObjectionReportDeposition> elements = new List<ObjectionReportDeposition>();

            // Depositions are the designations' grandparents, made distinct by equivalence rather
            // than by reference, so different objects for the same deposition yield one entry.
            var depositions = scenes.Select(s => (s.Attachment as Designation)?.Parent?.Parent).WhereNotNull()
                .Distinct(Comparers.EquivalenceComparer<Deposition>.Default).ToReadOnly();





            foreach (var depo in depositions)
            {
                // Children are loaded once here so that GetChildren below can supply the segments
                // for each element.
                await depo.LoadChildren(repo);
            }

            foreach (var column in designationColumns)
            {
                var highlighterIds = column.HighlighterIds;



                foreach (var deposition in depositions)
                {

                    // The overlap merge and the gap calculation only compare each designation with
                    // the one after it or the group before it. Both rely on this order: first page
                    // line, with DisplayOrder breaking ties.
                    var designations = scenes.Where(s => s.Attachment is Designation d && d.Parent?.Parent?.Id == deposition.Id &&
                    highlighterIds.Contains(d.Limit.HighlighterId)).OrderBy(s => ((Designation)s.Attachment).Limit.FirstPageLine)
                        .ThenBy(s => s.DisplayOrder).ToList();


                    if (designations.Count > 0 && deposition.TryGetTranscriptLines(out var depoLines))
                    {
                        var depositionHeader = new ObjectionReportDepositionHeader() { Column = column, Deposition = deposition };

                        depositionHeader.Segments = await deposition.GetChildren(repo);

                        elements.Add(depositionHeader);


                        ObjectionReportDesignations? objectionReportDesignations = null;

                        // i indexes the first designation of the current group. The inner merge
                        // loop moves i to the last designation it consumed, so the outer increment
                        // resumes after the group.
                        for (var i = 0; i < designations.Count; i++)
                        {
                            var scene = designations[i];

                            var designation = scene.Attachment as Designation;

                            var pgLnRange = designation?.Limit.PageLineRange ?? PageLineRange.Empty;

                            ObjectionReportDesignations? designationsEl = null;

                            var nextScene = i < designations.Count - 1 ? designations[i + 1] : null;


                            var nextPgLnRange = (nextScene?.Attachment as Designation)?.Limit.PageLineRange ?? PageLineRange.Empty;

                            // Overlaps chain: 1:1–1:10, 1:5–1:20 and 1:18–2:3 form one group,
                            // because each next range is tested against the union so far
                            // (1:1–1:20, then 1:1–2:3) rather than against its predecessor alone.
                            // Past the last designation, the next range falls back to
                            // PageLineRange.Empty.
                            if (pgLnRange.Overlaps(nextPgLnRange))
                            {
                                var overlaps = new List<ISceneRecord>() { scene };
                                PageLineRange appendPgLnRange = pgLnRange;

                                for (var j = i + 1; appendPgLnRange.Overlaps(nextPgLnRange); j++)
                                {
                                    appendPgLnRange = appendPgLnRange.Union(nextPgLnRange);

                                    if (nextScene != null)
                                    {
                                        overlaps.Add(nextScene);
                                    }

                                    i = j;

                                    nextScene = j + 1 < designations.Count ? designations[j + 1] : null;

                                    nextPgLnRange = (nextScene?.Attachment as Designation)?.Limit.PageLineRange ?? PageLineRange.Empty;

                                }

                                designationsEl = await CreateDesignationsElement(deposition, overlaps.AsReadOnlyArray(),
                                    column, columns, highlighters, repo, transcriptToolkit);

                            }
                            else
                            {

                                designationsEl = await CreateDesignationsElement(deposition, scene.AsReadOnlyArrayOf(),
                                    column, columns, highlighters, repo, transcriptToolkit);

                            }

                            // Gap text covers the transcript lines strictly between the previous
                            // element's end and this group's first line. If the previous element
                            // ended at index 9 and this one starts at 15, the start is 10, lineIx
                            // is 14 and count is 5 (indices 10 to 14). A count of zero or less
                            // adds no text.
                            int prevTranscriptEndIx = depoLines.FindLineIndex(objectionReportDesignations?.PageLineRange.End) + 1;

                            // designation belongs to the group's first scene, which after sorting
                            // has the lowest first page line.
                            var lineIx = depoLines.FindLineIndex(designation.Limit.FirstPageLine) - 1;
                            var count = lineIx - prevTranscriptEndIx + 1;

                            if (count > 0)
                            {
                                var objReportTranscriptText = new ObjectionReportTranscriptText() { Column = column, Deposition = deposition };

                                objReportTranscriptText.Segments = await deposition.GetChildren(repo);

                                objReportTranscriptText.Lines.AddRange(depoLines.Skip(prevTranscriptEndIx).Take(count));

                                elements.Add(objReportTranscriptText);


                            }

                            // Index here is the element's position in the flat list across all
                            // columns and depositions, unlike the per-column counter in
                            // CreateRootElements.
                            designationsEl.Index = elements.Count;

                            elements.Add(designationsEl);

                            // Remembered so that the next gap and the trailing text start after
                            // this group's unioned page-line range.
                            objectionReportDesignations = designationsEl;

                        }

                        // Trailing text runs from the line after the last group to the end of the
                        // transcript. With 100 lines and the last group ending at index 89, this
                        // adds indices 90 to 99 (c = 10).
                        int transcriptStartIx = depoLines.FindLineIndex(objectionReportDesignations?.PageLineRange.End) + 1;

                        int lastIx = depoLines.Count - 1;
                        var c = lastIx - transcriptStartIx + 1;

                        if (c > 0)
                        {
                            var objReportTranscriptText = new ObjectionReportTranscriptText() { Column = column, Deposition = deposition };
                            objReportTranscriptText.Segments = await deposition.GetChildren(repo);


                            objReportTranscriptText.Lines.AddRange(depoLines.Skip(transcriptStartIx).Take(c));

                            elements.Add(objReportTranscriptText);

                        }
                    }
                }
            }

            return elements.AsReadOnlyArray();


        }
        /// <summary>
        /// Scenes are processed in order, and a later scene takes over any lines it shares with
        /// earlier ones. Objections come from ObjectionsColumn entries whose ObjectingToColumnIndex
        /// is this column's position in columns. Responses and rulings come from columns that point
        /// at those objection columns' positions.
        /// </summary>
        private static async Task<ObjectionReportDesignations> CreateDesignationsElement(Deposition deposition, IReadOnlyArray<ISceneRecord> scenes,
            DesignationsColumn column, IReadOnlyArray<ObjectionReportColumn> columns, IReadOnlyArray<Highlighter> highlighters, IRepository repo, ITranscriptToolkit transcriptToolkit)
        {
            var dcIndex = columns.IndexOf(column);

            var objectionsColumns = columns.OfType<ObjectionsColumn>().Where(c => c.ObjectingToColumnIndex == dcIndex).ToReadOnly();

            var designationsEl = new ObjectionReportDesignations() { Deposition = deposition, Segments = await deposition.GetChildren(repo), Column = column };

            foreach (var scene in scenes)
            {
                var designation = scene.Attachment as Designation;

                // Each scene must carry a Designation whose highlighter is in highlighters, or
                // Guard rejects it.
                Guard.IsNotNull(designation, nameof(designation));

                var highlighter = highlighters.FirstOrDefault(h => h.Id == designation?.Limit.HighlighterId);

                Guard.IsNotNull(highlighter, nameof(highlighter));

                var lines = designation.GetDesignationLines();

                var pgLnRange = designation.Limit.PageLineRange;

                var overlappingPriors = ReadOnlyArray<ObjectionReportDesignation>.Empty;

                // Line splitting applies only to merged groups; a single scene keeps all its
                // designation lines.
                if (scenes.Count > 1)
                {
                    // Earlier designations in this element lose every line inside the current
                    // range, so each page line ends up with the latest scene covering it.
                    overlappingPriors = designationsEl.Designations.Where(d => d.Lines.Any(l => pgLnRange.Contains(l.PageLine))).ToReadOnly();

                    foreach (var overlap in overlappingPriors)
                    {
                        overlap.Lines.RemoveAll(l => pgLnRange.Contains(l.PageLine));
                    }
                }

                var element = new ObjectionReportDesignation()
                {
                    Designation = designation,
                    Deposition = designation.Parent?.Parent,
                    Segments = await deposition.GetChildren(repo),
                    Highlighter = highlighter,
                    Scene = scene
                };

                element.Lines.AddRange(lines);


                designationsEl.Designations.Add(element);

                designationsEl.PageLineRange = designationsEl.PageLineRange.Union(designation.Limit.PageLineRange);

                if (overlappingPriors.Count > 0)
                {
                    // An earlier designation that extends past the current range's end is split.
                    // Its lines before that point stay on it, and its tail moves to a clone added
                    // after the new element, which keeps the lines in page order. Example: prior
                    // 5:1–5:20 and current 5:8–5:12 give prior 5:1–5:7, current 5:8–5:12 and clone
                    // 5:13–5:20.
                    var priorLines = overlappingPriors.Where(d => d.Lines.Any(l => pgLnRange.End < l.PageLine)).ToReadOnly();

                    foreach (var prior in priorLines)
                    {
                        var removeLines = prior.Lines.Where(l => pgLnRange.End < l.PageLine).ToReadOnly();

                        prior.Lines.RemoveEach(removeLines, false);

                        // The original designation's objections were loaded when its own element
                        // was built, so the clone is not passed to LoadObjections. It also gets no
                        // Segments.
                        var priorClone = new ObjectionReportDesignation()
                        {
                            Designation = prior.Designation,
                            Deposition = prior.Designation.Parent?.Parent,
                            Highlighter = prior.Highlighter,
                            Scene = prior.Scene
                        };

                        priorClone.Lines.AddRange(removeLines);

                        designationsEl.Designations.Add(priorClone);

                        designationsEl.PageLineRange = designationsEl.PageLineRange.Union(prior.Designation.Limit.PageLineRange);
                    }
                }

                // Objections are matched against the designation's full range from its Limit, not
                // against its possibly trimmed lines.
                foreach (var oc in objectionsColumns)
                {
                    var ocIndex = columns.IndexOf(oc);
                    var objections = LoadObjections(oc, element, transcriptToolkit.FileManager);

                    designationsEl.Objections.AddRange(objections);

                    foreach (var rc in columns.OfType<ResponsesColumn>().Where(c => c.RespondingToColumnIndex == ocIndex)
                        .ToReadOnly())
                    {
                        foreach (var objEl in objections)
                        {
                            // Responses and rulings are looked up only for objections loaded for
                            // this element.
                            var responses = LoadResponses(rc, objEl, transcriptToolkit);

                            objEl.Responses.AddRange(responses);
                        }
                    }

                    foreach (var rc in columns.OfType<RulingsColumn>().Where(c => c.RulingOnColumnIndex == ocIndex)
                        .ToReadOnly())
                    {
                        foreach (var objEl in objections)
                        {
                            var rulings = LoadRulings(rc, objEl, transcriptToolkit);

                            objEl.Rulings.AddRange(rulings);
                        }

                    }
                }
            }



            return designationsEl;
        }

        /// <summary>
        /// Fills content from FilePath on first use when the column is empty and the file exists.
        /// Matching is non-exact, on deposition id and page-line range. Each match increments
        /// UsageCount, so without AllowDuplicateObjections a remark attaches to at most one element
        /// per run.
        /// </summary>
        private static IReadOnlyArray<ObjectionReportObjection> LoadObjections(ObjectionsColumn column, ObjectionReportDesignation designationEl,
            IFileManager fileManager)
        {
            var elements = new List<ObjectionReportObjection>();

            if (column.Content.Count == 0 && fileManager.IsFile(column.FilePath))
            {
                column.FillContent();
            }

            foreach (var remark in column.Content)
            {
                if (remark.UsageCount <= 0 || column.AllowDuplicateObjections)
                {
                    // A missing designation or limit matches against PageLineRange.Empty.
                    var matches = remark.Matches(designationEl?.Designation?.Parent?.Parent?.Id, designationEl?.Designation?.Limit?.PageLineRange ??
                        PageLineRange.Empty, exact: false);

                    if (matches)
                    {
                        var element = new ObjectionReportObjection() { ObjectedTo = designationEl, Column = column, Objection = remark };

                        elements.Add(element);

                        remark.UsageCount++;
                    }
                }
            }

            return elements.AsReadOnlyArray();
        }

        /// <summary>
        /// Responses must match the objection's own range exactly, within the same deposition.
        /// Unlike objections, a response already used is not skipped, so one response can attach to
        /// several objections with the same range; UsageCount still grows with each.
        /// </summary>
        private static IReadOnlyArray<ObjectionReportResponse> LoadResponses(ResponsesColumn column, ObjectionReportObjection objectionEl, ITranscriptToolkit transcriptToolkit)
        {
            var elements = new List<ObjectionReportResponse>();

            if (column.Content.Count == 0 && transcriptToolkit.FileManager.IsFile(column.FilePath))
            {
                column.FillContent();
            }

            foreach (var remark in column.Content)
            {
                var matches = remark.Matches(objectionEl?.ObjectedTo?.Designation?.Parent?.Parent?.Id, objectionEl?.Objection?.Range ??
                    PageLineRange.Empty, exact: true);

                if (matches)
                {
                    var element = new ObjectionReportResponse() { RespondedTo = objectionEl, Column = column, Response = remark };

                    elements.Add(element);
                    remark.UsageCount++;
                }
            }

            return elements.AsReadOnlyArray();
        }

        /// <summary>
        /// Uses the same lazy loading and exact matching as LoadResponses, producing ruling
        /// elements instead.
        /// </summary>
        private static IReadOnlyArray<ObjectionReportRuling> LoadRulings(RulingsColumn column, ObjectionReportObjection objectionEl, ITranscriptToolkit transcriptToolkit)
        {
            var elements = new List<ObjectionReportRuling>();

            if (column.Content.Count == 0 && transcriptToolkit.FileManager.IsFile(column.FilePath))
            {
                column.FillContent();
            }

            foreach (var remark in column.Content)
            {
                var matches = remark.Matches(objectionEl?.ObjectedTo?.Designation?.Parent?.Parent?.Id, objectionEl?.Objection?.Range ??
                    PageLineRange.Empty, exact: true);

                if (matches)
                {
                    var element = new ObjectionReportRuling() { RespondedTo = objectionEl, Column = column, Ruling = remark };

                    elements.Add(element);
                    remark.UsageCount++;
                }
            }

            return elements.AsReadOnlyArray();
        }
    }

}
