using System;

namespace OblaRo.Media;

/// <summary>
/// Represents a completed conversion.
/// </summary>
public class ConversionCompleteEventArgs : EventArgs
{
    /// <summary>
    /// Carries the final figures once conversion ends. It has the same fields as the progress
    /// event, but Cancelled is read-only to callers.
    /// </summary>
    public ConversionCompleteEventArgs(TimeSpan processed, TimeSpan totalDuration, long frame, double fps, int sizeKb, double? bitrate)
    {
        // TotalDuration keeps an internal setter, so this assembly can still adjust it. Bitrate is
        // nullable, so it may be absent.
        TotalDuration = totalDuration;
        ProcessedDuration = processed;
        Frame = frame;
        Fps = fps;
        SizeKb = sizeKb;
        Bitrate = bitrate;
    }

    /// <summary>
    /// Gets a value indicating whether the encoding was cancelled.
    /// </summary>
    public bool Cancelled { get; internal set; }

    /// <summary>
    /// Gets the total number of frames encoded.
    /// </summary>
    public long Frame { get; private set; }

    /// <summary>
    /// Gets the average number of frames processed per second.
    /// </summary>
    public double Fps { get; private set; }

    /// <summary>
    /// Gets the total size in kilobytes of the encoded media file.
    /// </summary>
    public int SizeKb { get; private set; }

    /// <summary>
    /// Gets the total processed duration.
    /// </summary>
    public TimeSpan ProcessedDuration { get; private set; }

    /// <summary>
    /// Gets the target output bitrate.
    /// </summary>
    public double? Bitrate { get; private set; }

    /// <summary>
    /// Gets the total duration of the source.
    /// </summary>
    public TimeSpan TotalDuration { get; internal set; }
}
