using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

public static class TranscribedLineExtensions
{
    /// <summary>
    /// Looks through the first lines of a gap (at most windowSize) for the line that puts a
    /// segment on the record ("THE VIDEOGRAPHER: We are on the record."), where that segment's
    /// recording begins.
    /// </summary>
    public static bool TryFindSegmentMarkerBegin(IReadOnlyList<TranscribedLine> lines, RangeI indexRange, int windowSize,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments, out int markerIndex)
    {
        var onRecord = TranscriptRegex.BeginsWithSegmentOnRecord();
        var last = Math.Min(indexRange.End, indexRange.Begin + windowSize - 1);

        for (var i = indexRange.Begin; i <= last; i++)
        {
            if (IsMarker(lines[i], onRecord, allSegments))
            {
                markerIndex = i;
                return true;
            }
        }

        markerIndex = -1;
        return false;
    }

    /// <summary>
    /// Looks through the last lines of a gap (at most windowSize) for the line that takes a
    /// segment off the record, where that segment's recording ends.
    /// </summary>
    public static bool TryFindSegmentMarkerEnd(IReadOnlyList<TranscribedLine> lines, RangeI indexRange, int windowSize,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments, out int markerIndex)
    {
        var offRecord = TranscriptRegex.BeginsWithSegmentOffRecord();
        var first = Math.Max(indexRange.Begin, indexRange.End - windowSize + 1);

        for (var i = indexRange.End; i >= first; i--)
        {
            if (IsMarker(lines[i], offRecord, allSegments))
            {
                markerIndex = i;
                return true;
            }
        }

        markerIndex = -1;
        return false;
    }

    /// <summary>
    /// A marker line matches the pattern and belongs to one of the segments being synced.
    /// </summary>
    private static bool IsMarker(TranscribedLine line, System.Text.RegularExpressions.Regex pattern, IReadOnlyList<ITranscriptSegmentViewModel> allSegments) =>
        pattern.IsMatch(line.TranscriptLine.Item.Text ?? string.Empty)
        && allSegments.Any(s => s.Item.Limit.SegmentBarcodeId == line.SegmentBarcodeId);
}
