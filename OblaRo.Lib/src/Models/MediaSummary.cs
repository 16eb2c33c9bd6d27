/*
 * Bundles settable media summary data (segment and designation summaries, linked media keys, total
 * duration, per-type counts) and computes nothing itself.
 */
using OblaRo.Collections;

namespace OblaRo.Models
{
    public class MediaSummary : IMediaSummary
    {
        public IReadOnlyArray<ISegmentSummary> Segments { get; set; }
        public IReadOnlyArray<IDesignationSummary> Designations { get; set; }
        public IReadOnlyArray<MediaDatabaseKey> LinkedMedia { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public IReadOnlyDictionary<MediaType, int> Counts { get; set; }
    }
}
