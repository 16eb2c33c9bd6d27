/*
 * Extends the designation base with a reference to a further designation element, held in
 * Affirmative.
 */
namespace OblaRo.Reporting
{
    public class CounterElement : DesignationElementBase
    {
        public DesignationElement Affirmative { get; set; }
    }
}
