/*
 * Holds the final statistics of a conversion: processed and total duration, frame count, frames
 * per second, size in KB and an optional bitrate. The constructor stores its arguments as given,
 * with no checks.
 */
using System;

namespace OblaRo.Windows.Media
{
    public class ConversionCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Bitrate is nullable so that a missing bitrate value can be represented.
        /// </summary>
        public ConversionCompleteEventArgs(TimeSpan processed, TimeSpan totalDuration, Int64 frame, Double fps, Int32 sizeKb, Double? bitrate)
        {
            this.TotalDuration = totalDuration;
            this.ProcessedDuration = processed;
            this.Frame = frame;
            this.Fps = fps;
            this.SizeKb = sizeKb;
            this.Bitrate = bitrate;
        }

        public bool Cancelled { get; private set; }

        public long Frame { get; private set; }

        public double Fps { get; private set; }

        public int SizeKb { get; private set; }

        public TimeSpan ProcessedDuration { get; private set; }

        public double? Bitrate { get; private set; }

        public TimeSpan TotalDuration { get; internal set; }
    }
}
