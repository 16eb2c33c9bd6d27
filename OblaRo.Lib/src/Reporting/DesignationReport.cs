/*
 * Holds what a designation list report shows: scene, deposition and highlighter entries, linked
 * media, a page header, and flags for edited-line labels, page-only lines and a colour key.
 * Callers fill these in after construction. Only the report name is fixed.
 */
using OblaRo.IO;
using OblaRo.Models;
using System.Collections.Generic;

namespace OblaRo.Reporting
{
    public class DesignationReport : Report
    {
        public DesignationReport(IPaths paths)
            : base(paths)
        {
            ReportName = "Designation List Report";
        }

        // Properties.

        public List<DesignationReportScene> Scenes { get; } = new List<DesignationReportScene>();

        public List<DesignationReportDeposition> Depositions { get; } = new List<DesignationReportDeposition>();

        public List<ReportHighlighterSummary> Highlighters { get; } = new List<ReportHighlighterSummary>();

        public List<IL1Media> LinkedMedia { get; } = new List<IL1Media>();

        public string PageHeader { get; set; }

        public bool ShowEditedLineLabels { get; set; }

        public bool ShowOnlyPageLines { get; set; }

        public bool PrintColorKey { get; set; }

        public IScriptRecord Script { get; set; }
    }
}
