/*
 * Preview window model on a canvas that plays a deposition segment with its transcript lines
 * between a begin time and an end time given as doubles.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IDesignationPreviewViewModel :
    IWindowViewModel,
    ICanvasViewModel
{
    Task PlayPreview(DepositionSegment segment, IReadOnlyList<ITranscriptLineViewModel> lines, double beginTime, double endTime);
}
