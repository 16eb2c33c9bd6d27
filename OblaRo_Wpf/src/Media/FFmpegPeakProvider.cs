/*
 * Turns audio into waveform peaks by having an FFmpeg encoder draw a waveform PNG into a temporary
 * folder, decoding that image with SkiaSharp and scanning each pixel column. The constructor picks
 * the encoder settings and builds the encoder once. GetPeaks then sizes the image so each column
 * covers about one peak duration. For each column, GetMinMax runs two searches with
 * GetPeakYOffset, one above the midpoint row and one below it, and turns the edges it finds into
 * amplitudes scaled by half the image height. BruteForceMinMaxRangeFinderAlgorithm does the same
 * job with linear scans from the midpoint.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFFmpegPeakProvider), typeof(IPeakProvider))]
    public class FFmpegPeakProvider : Services.ServiceBase, IFFmpegPeakProvider
    {
        public FFmpegPeakProvider(
            Func<Settings.FFmpegEncoderSettings, IFFmpegAudiovisualEncoder> ffmpegFactory,
            Lazy<Services.IOblaRoContext> oblaRoContext
        )
            : base(oblaRoContext)
        {
            // The `as` cast yields null when the configured settings are missing or of another
            // type, and in that case fresh defaults are used instead.
            var encoderSettings = this.OblaRoContext.AppSettings.Audiovisuals.EncoderSettings as Settings.FFmpegEncoderSettings;
            if (encoderSettings == null)
            {
                encoderSettings = new Settings.FFmpegEncoderSettings();
                encoderSettings.SetDefaults();
            }

            // The factory is called once, so every GetPeaks call on this instance shares one
            // encoder.
            this.FFmpegEncoder = ffmpegFactory.Invoke(encoderSettings);
        }

        public async Task<IReadOnlyArray<PeakInfo>> GetPeaks(string mediaPath, WaveformInfo info, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            var peaks = new List<PeakInfo>();
            // Disposing the temp folder at the end of this block discards the PNG, so the bitmap
            // must be decoded and read inside the block.
            using (var tmp = new TempFolder(base.OblaRoContext.FileManager))
            {
                TimeRange totalRange = info.WaveformRange;
                // One column per peak, rounded up: a 10.01 s range with 0.05 s peaks gives 200.2,
                // which becomes 201 columns.
                int width = (int)Math.Ceiling(
                        totalRange.Duration.TotalSeconds / info.PeakDurationSeconds);

                // A zero or negative range duration gives no columns and no image.
                if (width <= 0)
                {
                    return ReadOnlyArray<PeakInfo>.Empty;
                }

                // The fixed height of 300 puts the midpoint at row 150, which is the
                // zero-amplitude line for every column.
                var imageSize = new SizeI(width, 300);
                var foreground = new Color("#FE7F3F00");
                var background = new Color("#00000000");
                var imagePath = tmp.GetFirstAvailableFilePathWithExtension(".png");

                // This can differ slightly from PeakDurationSeconds because of the rounding up,
                // for example 10.01 / 201 ≈ 0.0498 s per column.
                double secondsPerPixel = totalRange.Duration.TotalSeconds / (double)width;
                await FFmpegEncoder.GenerateAudioWaveformImage(mediaPath, totalRange, foreground, background, imageSize, imagePath, new ExecutionStatus(token));

                // SKBitmap.Decode returns null when the file cannot be decoded, and then no peaks
                // are produced.
                var bitmap = SKBitmap.Decode(imagePath);
                if (bitmap == null)
                {
                    return ReadOnlyArray<PeakInfo>.Empty;
                }

                // The column scanners decide between filled and empty by comparing pixels to the
                // background colour only.
                var skForeground = foreground.ToSKColor();
                var skBackground = background.ToSKColor();

                for (int i = 0; i < imageSize.Width; i++)
                {
                    var range = this.GetMinMax(i, skForeground, skBackground, bitmap);

                    // Column 0 is stamped at the range start, and each next column adds one
                    // secondsPerPixel.
                    var timestamp = totalRange.Begin + TimeSpan.FromSeconds(i * secondsPerPixel);
                    var peak = new PeakInfo(range.Begin, range.End, timestamp);
                    peaks.Add(peak);
                }
            }

            return peaks.AsReadOnlyArray();
        }

        /// <summary>
        /// Scans upward from one row below the midpoint to the first background pixel, then
        /// downward from one row above it. Each stop row becomes a signed fraction of half the
        /// height, and the two values are swapped if needed so that the first is the smaller. With
        /// height 300 and stops at rows 100 and 200, both values come out as about ±0.333.
        /// </summary>
        protected Range BruteForceMinMaxRangeFinderAlgorithm(int col, SKColor foreground, SKColor background, SKBitmap source)
        {
            int midPoint = source.Height / 2;
            int yMaxStart = midPoint + 1;
            int yMinStart = midPoint - 1;

            var begin = yMaxStart;
            for (; begin >= 0; begin--)
            {
                if (source.GetPixel(col, begin) == background)
                {
                    break;
                }
            }
            float yMax = -((float)(begin - midPoint) / (float)midPoint);

            var end = yMinStart;
            for (; end < source.Height; end++)
            {
                if (source.GetPixel(col, end) == background)
                {
                    break;
                }
            }
            float yMin = (float)(midPoint - end) / (float)midPoint;

            if (yMin > yMax)
            {
                var swap = yMax;
                yMax = yMin;
                yMin = swap;
            }

            return new Range(yMin, yMax);
        }

        /// <summary>
        /// Searches the top half (rows 0 to mid-1) and the bottom half (mid to Height-1)
        /// separately. Example with height 300 and edges at rows 60 and 240: (150-60)/150 = 0.6 and
        /// -(240-150)/150 = -0.6. The result is Range(-0.6, 0.6), so Begin holds the negative,
        /// lower extent and End the positive, upper one.
        /// </summary>
        protected Range GetMinMax(int x, SKColor foreground, SKColor background, SKBitmap source)
        {
            int midPoint = source.Height / 2;
            int min = this.GetPeakYOffset(x, 0, midPoint - 1, foreground, background, source);
            int max = this.GetPeakYOffset(x, midPoint, source.Height - 1, foreground, background, source);

            var yMin = (float)(midPoint - min) / (float)midPoint;
            var yMax = -((float)(max - midPoint) / (float)midPoint);

            return new Range(yMax, yMin);
        }

        /// <summary>
        /// Binary-searches rows yMin..yMax for the outermost non-background row, assuming the
        /// filled pixels form one unbroken band around the midpoint. In the top half the edge is
        /// the filled row whose upper neighbour is background. In the bottom half it is the filled
        /// row whose lower neighbour is background.
        /// </summary>
        protected int GetPeakYOffset(int x, int yMin, int yMax, SKColor foreground, SKColor background, SKBitmap source)
        {
            int midPoint = source.Height / 2;

            var focus = (yMax + yMin) / 2;
            var focusPixel = source.GetPixel(x, focus);
            if (yMin < midPoint) //top half
            {
                if (focusPixel != background)
                {
                    // The focus > 0 check keeps the lookup of the row above inside the bitmap.
                    // Reaching either bound of the range also ends the search.
                    if (focus == yMin
                        || focus == yMax
                        || focus > 0 && source.GetPixel(x, focus - 1) == background)
                    {
                        return focus;
                    }
                    else
                    {
                        return this.GetPeakYOffset(x, yMin, focus - 1, foreground, background, source);
                    }
                }
                else
                {
                    // A background pixel in the top half means the edge lies further down, toward
                    // the midpoint.
                    return this.GetPeakYOffset(x, focus + 1, yMax, foreground, background, source);
                }
            }
            else if (yMax > midPoint) //bottom half
            {
                if (focusPixel != background)
                {
                    if (focus == yMin
                        || focus == yMax
                        || ((focus + 1) < source.Height && source.GetPixel(x, focus + 1) == background))
                    {
                        return focus;
                    }
                    else
                    {
                        return this.GetPeakYOffset(x, focus + 1, yMax, foreground, background, source);
                    }
                }
                else
                {
                    // A background pixel in the bottom half means the edge lies further up, toward
                    // the midpoint.
                    return this.GetPeakYOffset(x, yMin, focus - 1, foreground, background, source);
                }
            }
            else
            {
                // Reached when the range neither starts above nor ends below the midpoint, for
                // example the single row [mid, mid], and it is treated as zero amplitude.
                return midPoint;
            }
        }

        private string PrepareString(string keyword, string line)
        {
            // Returns the text after the first occurrence of keyword in line.
            int index = line.IndexOf(keyword);
            string content = line.Substring(index);
            return content.Substring(keyword.Length);
        }

        /// <summary>
        ///Save peaks to cache
        /// </summary>
        /// <param name="peaks">Total peaks</param>
        /// <param name="samplesPerPeak">Total samples per peak</param>
        private void SavePeaksToCache(
                IReadOnlyArray<PeakInfo> peaks, int samplesPerPeak)
        {
            this.CachedPeaks = new PeakCache(peaks, samplesPerPeak);
        }

        private IFFmpegAudiovisualEncoder FFmpegEncoder { get; }

        private PeakCache CachedPeaks { get; set; }
    }
}
