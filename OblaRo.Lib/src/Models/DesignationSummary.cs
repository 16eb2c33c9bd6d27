/*
 * Holds designation totals for one highlighter and orders summaries by highlighter id.
 */
namespace OblaRo.Models
{
    public class DesignationSummary : IDesignationSummary, IComparable<IDesignationSummary>
    {
        public int HighlighterId { get; set; }
        public int DesignationCount { get; set; }
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// A null other makes CompareTo return 1.
        /// </summary>
        public int CompareTo(IDesignationSummary other) => HighlighterId.CompareTo(other?.HighlighterId);
    }
}
