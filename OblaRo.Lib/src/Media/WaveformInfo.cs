/*
 * Computes layout and sampling figures for drawing an audio waveform over a visible time range.
 * Create clips the range to the media's length and counts the interleaved samples in the clipped
 * part. It then divides those samples across the pixel width and the peak-plus-gap step, returning
 * a snapshot whose setters are private. An empty range, or one wholly outside the media, yields an
 * instance with default values.
 */
using OblaRo.Settings;
using System;
using OblaRo.Spatial;
using OblaRo.Extensions;

namespace OblaRo.Media
{
    public class WaveformInfo
    {
        /// <summary>
        /// Instances can only come from Create.
        /// </summary>
        private WaveformInfo()
        {
        }

        public static WaveformInfo Create(int samplesPerSecond, int channelCount, TimeSpan totalTime, TimeRange range,
            SizeI size, WaveformSettings settings)
        {
            // Samples are counted across all channels: 44100 Hz stereo gives 88200 per second, and
            // 10 seconds of it gives a maxSampleCount of 882000.
            var totalSampleRate = samplesPerSecond * (double)channelCount;
            var maxSampleCount = (long)(totalSampleRate * totalTime.TotalSeconds);

            var missingWidth = 0;

            // This check runs before any clipping, and the returned default instance has zero
            // figures.
            if (range.IsEmpty || !range.Overlaps(new TimeRange(TimeSpan.Zero, totalTime)))
                return new WaveformInfo();

            var begin = range.Begin;
            var end = range.End;
            var duration = range.Duration;

            // Worked example: a range of -2s..8s (10s) drawn 600px wide gives duration 8s,
            // missingTimeRatio 0.2 and missingWidth 120, so the waveform starts 120px in.
            if (range.Begin < TimeSpan.Zero)
            {
                // Offset waveform visually by its missing time
                duration -= range.Begin.Duration();
                var missingTimeRatio = range.Begin.Duration().TotalSeconds / range.Duration.TotalSeconds;
                missingWidth = (int)(size.Width * missingTimeRatio);

                begin = TimeSpan.Zero;
            }

            if (range.End > totalTime)
            {
                // Offset waveform visually by its missing time
                duration -= range.End - totalTime;
                // Building end from begin plus the reduced duration also covers a start that was
                // clipped. For example, a range of 5s..15s on 10s media gives duration 5s and end
                // 10s.
                end = begin + duration;
            }

            var waveformTime = new TimeRange(begin, end);

            // pc is the fraction of the whole media being sampled and is checked to lie in [0, 1].
            var pc = (float)(duration.TotalSeconds / totalTime.TotalSeconds);
            var isPercentInRange = pc.IsBetween(0, 1);
            Guard.IsTrue(isPercentInRange);
            var samplesInWaveform = (long)(pc * maxSampleCount);

            // The width shrinks by the visible share of the range: continuing the example, 600 × 8
            // / 10 = 480px.
            var pixelWidth = size.Width * (float)(waveformTime.Duration.TotalSeconds /
                                                  range.Duration.TotalSeconds);
            var stepSize = settings.PeakWidth + settings.PeakGap;
            // Continuing the example, samplesInWaveform = 0.8 × 882000 = 705600, so 705600 / 480 =
            // 1470 samples per pixel. With PeakWidth 2 and PeakGap 1 the step is 3, giving 4410
            // samples per peak and a PeakDurationSeconds of 4410 / 88200 = 0.05.
            var totalSamplesPerPixel = samplesInWaveform / pixelWidth;

            var totalSamplesPerPeak = totalSamplesPerPixel * stepSize;

            var autoRanging = settings.IsAutoRangingEnabled;

            // TotalSamplesPerPixel goes through ToInt32, while TotalSamplesPerPeak and
            // TotalSamplesPerSecond are truncated with casts.
            return new WaveformInfo
            {
                ChannelCount = channelCount,
                TotalTime = totalTime,
                Range = range,
                Size = size,
                Settings = settings,
                WaveformRange = waveformTime,
                XPosition = missingWidth,
                WaveformSampleCount = samplesInWaveform,
                PixelWidth = pixelWidth,
                PeakWidth = settings.PeakWidth,
                GapWidth = settings.PeakGap,
                StepSize = settings.PeakWidth + settings.PeakGap,
                TotalSamplesPerPixel = (totalSamplesPerPixel).ToInt32(),
                TotalSamplesPerPeak = (int)totalSamplesPerPeak,
                TotalSamplesPerSecond = (int)totalSampleRate,
                PeakDurationSeconds = (float)(totalSamplesPerPeak / totalSampleRate),
                AutoRanging = settings.IsAutoRangingEnabled,
                AutoRangeScale = autoRanging ? float.MaxValue : 1
            };
        }

        public WaveformSettings Settings { get; private set; } = new();
        public int ChannelCount { get; private set; }
        public TimeSpan TotalTime { get; private set; }
        public TimeRange Range { get; private set; }
        public SizeI Size { get; private set; }

        /// <summary>
        /// X Position to draw the waveform: helps provide the viability when starting from a negative time.
        /// </summary>
        public int XPosition { get; private set; }

        /// <summary>
        /// Total time range the waveform samples this cycle.
        /// </summary>
        public TimeRange WaveformRange { get; private set; }

        /// <summary>
        /// Number of samples read in this waveform.
        /// </summary>
        public long WaveformSampleCount { get; private set; }

        /// <summary>
        /// Percentage the sample range takes up of the waveform container.
        /// </summary>
        public float PercentOfWidth { get; private set; }

        public float PixelWidth { get; private set; }
        public float PeakWidth { get; private set; }
        public float GapWidth { get; private set; }
        public float StepSize { get; private set; }
        public int TotalSamplesPerPixel { get; private set; }
        public int TotalSamplesPerPeak { get; private set; }
        public int TotalSamplesPerSecond { get; private set; }
        public float PeakDurationSeconds { get; private set; }
        public bool AutoRanging { get; private set; }
        public float AutoRangeScale { get; private set; }
    }
}
