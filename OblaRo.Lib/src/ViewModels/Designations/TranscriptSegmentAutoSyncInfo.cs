/*
 * Pairs a transcript segment view model with a settable sync time range; Segment reads the view
 * model's Item on every access.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public class TranscriptSegmentAutoSyncInfo
{
    public ITranscriptSegmentViewModel ViewModel { get; }
    public DepositionSegment           Segment   => ViewModel.Item;
    public TimeRange                   SyncTimeRange { get; set; }

    public TranscriptSegmentAutoSyncInfo(ITranscriptSegmentViewModel viewModel)
    {
        ViewModel = viewModel;
    }
}
