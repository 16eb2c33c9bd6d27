/*
 * Builds one report scene from a scene record. It loads the designation's children, optionally
 * turns them into links ordered by start time, and hands each designated transcript line the links
 * on its page line. It then looks up the designation's highlighter in the toolkit's list. A scene
 * whose attachment is not a designation with a limit becomes an empty placeholder.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Reporting
{
    public class DesignationReportScene : DesignationReportElement
    {
        public MediaId SceneId { get; set; }

        public ReportHighlighter Highlighter { get; set; }

        public IReadOnlyArray<DesignationReportLine> Lines { get; set; }

        public MediaId DepositionId { get; set; }

        public PageLineRange PageLineRange { get; set; }

        public TimeSpan Duration { get; set; }

        public static async Task<DesignationReportScene> Create(ISceneRecord scene, bool includeLinks, IReportContext reportContext)
        {
            var designation = scene.Attachment as Designation;
            var designationLimit = designation?.Limit;

            // A non-designation attachment and a designation without a limit both land here. The
            // result has an empty range, zero duration, no highlighter and no lines, so the report
            // still lists the scene id.
            if (designationLimit == null)
            {
                return new DesignationReportScene
                {
                    SceneId = scene.MediaId,
                    PageLineRange = PageLineRange.Empty,
                    Duration = TimeSpan.Zero,
                    Highlighter = null,
                    DepositionId = MediaId.EmptyL1,
                    Lines = ReadOnlyArray<DesignationReportLine>.Empty
                };
            }

            // Children must be loaded before the link query below reads designation.Children.
            await designation.LoadChildren(reportContext.Repository);

            IReadOnlyArray<DesignationReportLink> links = ReadOnlyArray<DesignationReportLink>.Empty;
            if (includeLinks)
            {
                links = (from c in designation.Children orderby c.StartTime select c)
                    .SelectToArray(c => new DesignationReportLink(c)).AsReadOnlyArray();
            }

            var pageLines = designation.GetDesignationLines();
            List<DesignationReportLine> lines = new List<DesignationReportLine>();
            foreach (var pageLine in pageLines)
            {
                // Each line receives only links whose PageLine equals its own. A link whose page
                // line matches no designated line is attached to no line.
                var pageLinks = (from r in links where r.PageLine == pageLine.PageLine select r).ToReadOnly();
                var reportLine = new DesignationReportLine(pageLine, pageLinks);
                lines.Add(reportLine);
            }

            var highlighters = reportContext.TranscriptToolkit.Highlighters;
            var highlighter = highlighters.FirstOrDefault(h => h.Id == designationLimit.HighlighterId);
            // Guard.IsNotNull checks that the limit's HighlighterId was found in the toolkit's
            // highlighter list.
            Guard.IsNotNull(highlighter, nameof(highlighter));
            // The highlighter's index in the toolkit list goes to ReportHighlighter together with
            // it. The deposition id is the designation's grandparent, or EmptyL1 when either level
            // is null.
            return new DesignationReportScene
            {
                SceneId = scene.MediaId,
                PageLineRange = designationLimit.PageLineRange,
                Duration = designation.Duration,
                Highlighter = new ReportHighlighter(highlighter, highlighters.IndexOf(highlighter)),
                DepositionId = designation.Parent?.Parent?.MediaId ?? MediaId.EmptyL1,
                Lines = lines.AsReadOnlyArray()
            };
        }
    }
}
