/*
 * Pairs one transcript line with the links whose page line equals it, as grouped in
 * DesignationReportScene.Create. Both values are fixed at construction.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class DesignationReportLine : DesignationReportElement
    {
        public DesignationReportLine(TranscriptLine line, IReadOnlyArray<DesignationReportLink> links)
        {
            LinkedMedia = links;
            Line = line;
        }

        public IReadOnlyArray<DesignationReportLink> LinkedMedia { get; }

        public TranscriptLine Line { get; }
    }
}
