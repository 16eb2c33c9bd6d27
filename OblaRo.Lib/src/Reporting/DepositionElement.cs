/*
 * Base report element that ties a deposition to a designations column and a vertical range.
 */
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class DepositionElement : ReportElement
    {
        public DesignationsColumn Column { get; set; }
        public RangeI VerticalRange { get; set; }
        public Deposition Deposition { get; set; }
    }
}
