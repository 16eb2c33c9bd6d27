/*
 * Holds the fixed time range that a segment's sync covers; TranscriptSegmentViewModel builds it
 * from the segment's limit.
 */
namespace OblaRo.ViewModels.Designations
{
    public class TranscriptSegmentSyncInfo
    {
        #region Construction

        public TranscriptSegmentSyncInfo(TimeRange syncTimeRange)
        {
            this.SyncTimeRange = syncTimeRange;
        }

        #endregion

        #region Properties

        public TimeRange SyncTimeRange { get; }

        #endregion

    }
}
