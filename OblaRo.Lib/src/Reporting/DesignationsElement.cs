/*
 * A deposition element that groups objection and designation elements under an index and a
 * page-line range. Both lists start empty and the properties cannot be replaced.
 */
using System.Collections.Generic;

namespace OblaRo.Reporting
{
    public class DesignationsElement : DepositionElement
    {
        public List<ObjectionElement> Objections { get; } = new List<ObjectionElement>();
        public List<DesignationElement> Designations { get; } = new List<DesignationElement>();

        public int Index { get; set; }
        public PageLineRange PageLineRange { get; set; }
    }
}
