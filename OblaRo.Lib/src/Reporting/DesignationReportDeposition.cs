/*
 * Copies a deposition's transcript deponent, date and page-line range into read-only values. With
 * no transcript, the name and date are null and the range is PageLineRange.Empty.
 */
using System;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class DesignationReportDeposition : DesignationReportElement
    {
        public DesignationReportDeposition(Deposition deposition)
        {
            Name = deposition.Transcript?.Deponent;
            Date = deposition.Transcript?.Date;
            PageLineRange = deposition.Transcript?.PageLineRange ?? PageLineRange.Empty;
        }

        public PageLineRange PageLineRange { get; }

        public string Name { get; }

        public DateTime? Date { get; }
    }
}
