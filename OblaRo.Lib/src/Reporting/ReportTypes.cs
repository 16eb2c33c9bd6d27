/*
 * Report elements for objection threads. An ObjectionElement points at the designation it objects
 * to and holds its responses and rulings, while each ResponseElement or RulingElement points back
 * through RespondedTo.
 */
using System.Collections.Generic;

using OblaRo.Settings;

namespace OblaRo.Reporting
{
    public class ResponseElement : ReportElement
    {
        public ResponsesColumn Column { get; set; }

        public ObjectionElement RespondedTo { get; set; }
        public Remark Response { get; set; }
    }

    public class RulingElement : ReportElement
    {
        public RulingsColumn Column { get; set; }

        public ObjectionElement RespondedTo { get; set; }
        public Remark Ruling { get; set; }
    }

    public class ObjectionElement : ReportElement
    {
        public ObjectionsColumn Column { get; set; }

        public DesignationElement ObjectedTo { get; set; }
        public Remark Objection { get; set; }
        /// <summary>
        /// Get-only lists created with the element, so callers add to them. Adding an element here
        /// does not set its RespondedTo.
        /// </summary>
        public List<ResponseElement> Responses { get; } = new List<ResponseElement>();
        public List<RulingElement> Rulings { get; } = new List<RulingElement>();
    }
}
