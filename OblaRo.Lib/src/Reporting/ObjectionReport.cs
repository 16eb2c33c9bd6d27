/*
 * Holds one objection report's content: its columns, the deposition elements in layout order,
 * highlighter summaries, page header, script, and the designation arrangement that decides row
 * placement.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using System.Collections.Generic;

namespace OblaRo.Reporting
{
    public class ObjectionReport : Report
    {
        public ObjectionReport( IPaths paths ) : base( paths )
        {
            ReportName = "Objection Report";
        }

        public List<ObjectionReportColumn> Columns { get; } = new List<ObjectionReportColumn>();

        /// <summary>
        /// List order is layout order, because each element's row is computed from the ranges of
        /// the elements before it.
        /// </summary>
        public List<ObjectionReportDeposition> Elements { get; } = new List<ObjectionReportDeposition>();

        public List<ReportHighlighterSummary> Highlighters { get; } = new List<ReportHighlighterSummary>();

        public string PageHeader { get; set; }
        public DesignationArrangement DesignationArrangement { get; set; }
        public IScriptRecord Script { get; set; }
    }
}
