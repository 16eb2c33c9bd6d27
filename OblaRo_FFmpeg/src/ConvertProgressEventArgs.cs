using System;

namespace OblaRo.Media;

/// <summary>
/// Represents conversion progress.
/// </summary>
public class ConvertProgressEventArgs : EventArgs
{
    /// <summary>
    /// Raised while encoding runs. A handler may set Cancel to true to ask for a stop. Bitrate is
    /// nullable, so readers must handle a missing value.
    /// </summary>
    public ConvertProgressEventArgs(TimeSpan processed, TimeSpan totalDuration, long frame, double fps, int sizeKb, double? bitrate)
    {
        // TotalDuration has an internal setter, so code in this assembly may change it after
        // construction.
        TotalDuration = totalDuration;
        ProcessedDuration = processed;
        Frame = frame;
        Fps = fps;
        SizeKb = sizeKb;
        Bitrate = bitrate;
        // Starts false, so a handler has to opt in to cancelling.
        Cancel = false;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the task should be cancelled.
    /// </summary>
    public bool Cancel { get; set; }

    /// <summary>
    /// Gets the total number of frames encoded so far.
    /// </summary>
    public long Frame { get; private set; }

    /// <summary>
    /// Gets the number of frames per second being encoded.
    /// </summary>
    public double Fps { get; private set; }

    /// <summary>
    /// Gets the total size in kb encoded so far.
    /// </summary>
    public int SizeKb { get; private set; }

    /// <summary>
    /// Gets the processed duration so far.
    /// </summary>
    public TimeSpan ProcessedDuration { get; private set; }

    /// <summary>
    /// Gets the bitrate of encoding.
    /// </summary>
    public double? Bitrate { get; private set; }

    /// <summary>
    /// Gets the total duration of the source.
    /// </summary>
    public TimeSpan TotalDuration { get; internal set; }
}
