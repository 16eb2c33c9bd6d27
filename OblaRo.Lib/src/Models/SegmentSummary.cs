/*
 * Summarizes a segment's key, path and duration, sorted by key. A null other compares as the
 * default key.
 */
namespace OblaRo.Models
{
    public class SegmentSummary : ISegmentSummary, IComparable<ISegmentSummary>
    {
        public MediaDatabaseKey Key { get; set; }
        public string RelativePath { get; set; }
        public TimeSpan Duration { get; set; }

        public int CompareTo(ISegmentSummary other) => Key.CompareTo(other?.Key ?? default);
    }
}
