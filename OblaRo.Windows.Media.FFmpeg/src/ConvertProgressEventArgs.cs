/*
 * Carries one progress snapshot of a running conversion: processed and total duration, frame,
 * frames per second, size in KB and an optional bitrate, plus a Cancel flag that a handler can
 * set.
 */
using OblaRo.Media;

namespace OblaRo.Windows.Media
{
    using System;

    public class ConvertProgressEventArgs : EventArgs
    {
        public ConvertProgressEventArgs(TimeSpan processed, TimeSpan totalDuration, Int64 frame, Double fps, Int32 sizeKb, Double? bitrate)
        {
            this.TotalDuration = totalDuration;
            this.ProcessedDuration = processed;
            this.Frame = frame;
            this.Fps = fps;
            this.SizeKb = sizeKb;
            this.Bitrate = bitrate;

            // Each snapshot starts as not cancelled, so only a handler that sets the flag changes
            // it.
            Cancel = false;
        }

        public bool Cancel { get; set; }

        public long Frame { get; private set; }

        public double Fps { get; private set; }

        public int SizeKb { get; private set; }

        public TimeSpan ProcessedDuration { get; private set; }

        public double? Bitrate { get; private set; }

        public TimeSpan TotalDuration { get; internal set; }
    }
}
