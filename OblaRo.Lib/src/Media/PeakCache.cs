using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Media;

///<summary>Stores the peaks we see in an audio file</summary>
public class PeakCache
{
    public PeakCache(IReadOnlyArray<PeakInfo> peaks, int samplesPerPeak)
    {
        Peaks = peaks;
        SamplesPerPeak = samplesPerPeak;
    }

    /// <summary>
    /// Return the peak whose time range contains the given time.
    /// </summary>
    /// <param name="time">The time to find in the peak data</param>
    /// <returns>
    /// Index of the PeakInfo that matches, or -1 if none was found
    /// </returns>
    public int FindFirstPeakIndex(TimeSpan time)
    {
        return FindFirstPeakIndex(time, 0, Peaks.Count - 1);
    }

    /// <summary>
    /// Binary search over the inclusive range i1..i2. It assumes peaks are sorted by Time.
    /// </summary>
    private int FindFirstPeakIndex(TimeSpan time, int i1, int i2)
    {
        // When at most two entries remain, i1 and then i2 are tested directly.
        if (i2 - i1 <= 1)
        {
            return IsPeakAtTime(time, i1) ? i1 : IsPeakAtTime(time, i2) ? i2 : -1;
        }

        int mid = (i1 + i2) / 2;
        var peak = Peaks[mid];

        if (IsPeakAtTime(time, mid))
        {
            return mid;
        }

        if (time < peak.Time)
        {
            return FindFirstPeakIndex(time, i1, mid - 1);
        }

        return FindFirstPeakIndex(time, mid + 1, i2);
    }

    private bool IsPeakAtTime(TimeSpan time, int peakIndex)
    {
        if (peakIndex < 0 || peakIndex >= Peaks.Count)
        {
            return false;
        }

        // The last peak has no following peak to close its range, so only an equivalent time
        // matches it.
        if (peakIndex == Peaks.Count - 1)
        {
            return Peaks[peakIndex].Time.IsEquivalent(time);
        }

        // Each peak covers the time from its own timestamp up to the next peak's timestamp.
        var range = new TimeRange(Peaks[peakIndex].Time, Peaks[peakIndex + 1].Time);

        return range.Contains(time);
    }

    /// <summary>
    /// Array of PeakInfo objects
    /// </summary>
    public IReadOnlyArray<PeakInfo> Peaks { get; }

    /// <summary>
    /// Number of samples covered by each peak
    /// </summary>
    public int SamplesPerPeak { get; }

    /// <summary>
    /// The range of time that is covered by these peaks.  Temporal start of the first peak to temporal
    /// end of the last peak.
    /// </summary>
    public TimeRange Range
    {
        // Throws on an empty peak list. The end is the last peak's start time, not that peak's
        // end.
        get => new TimeRange(Peaks.First().Time, Peaks.Last().Time);
    }
}
