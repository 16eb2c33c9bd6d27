/*
 * Draws an audio file's waveform into a WriteableBitmap as vertical peak bars above and below a
 * centre line. RenderWaveform clears the bitmap, opens a MediaFoundationSampleProvider on a
 * thread-pool task and passes it to RenderInternal. RenderInternal clamps the requested time range
 * to the media and derives how many samples make up one peak from the bitmap width and the peak
 * settings. It then fills the range chunk by chunk, either from the previous render's peaks or by
 * reading new ones with GetPeaks. After each chunk, all peaks gathered so far are drawn on the
 * bitmap's dispatcher thread by RenderPeaksInternal, optionally rescaled by GetAutoRangeScale, and
 * stored as the one PeakCache entry that GetCachedPeaks checks on the next render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using NAudio.Wave;

using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.Windows.Extensions;

using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Windows.Media
{
    /// <summary>
    /// Registered as a singleton under two interfaces, so the one CachedPeaks entry is shared by
    /// every render request this instance serves.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Singleton, new Type[] { typeof(IMediaFoundationWaveformProvider), typeof(IWaveformProvider) })]
    public class MediaFoundationWaveformProvider : ServiceBase, IMediaFoundationWaveformProvider, IWaveformProvider, IWaveformBitmapRenderer
    {
        // Disposed and cleared in DisposeAsyncCore; RenderWaveform opens its own reader for each
        // call rather than assigning this field.
        private MediaFoundationSampleProvider _sampleProvider;

        // Holds only the peaks of the most recent render; each SavePeaksToCache replaces it whole.
        private PeakCache CachedPeaks { get; set; }

        // Read at the start of each render and each draw, so changed settings take effect on the
        // next pass.
        public WaveformSettings WaveformSettings { get; } = new WaveformSettings();

        public IMediaContext MediaContext { get; }

        public MediaFoundationWaveformProvider(IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
            // Defaults are applied before any render can read the settings.
            WaveformSettings.SetDefaults();
            MediaContext = mediaContext;
        }

        // The range is the time span spread across the full bitmap width, and it may reach before
        // zero or past the end of the media. The returned task never faults: every exception is
        // caught inside it.
        public Task RenderWaveform(string sourcePath, TimeRange range, TimeSpan mediaOffset, WriteableBitmap target, CancellationToken token = default)
        {
            // Cancellation is checked before any bitmap work, so a cancelled request leaves the
            // target untouched and returns a completed task.
            if (token.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }
            // The size is read here, before the work moves to the thread pool, because a WPF
            // bitmap's properties can only be read on its owning thread.
            var targetSize = new SizeI((int)target.Width, (int)target.Height);            
            if (token.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }
            // The old waveform is cleared up front, so the bitmap stays blank when the render
            // produces no peaks.
            target.Clear();
            // Reading and decoding run on the thread pool. The using declaration disposes the
            // reader once RenderInternal finishes, is cancelled or throws.
            return Task.Run(async () =>
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    using var reader = new MediaFoundationSampleProvider(sourcePath);
                    await RenderInternal(sourcePath, range, mediaOffset, targetSize, target, reader, token);
                }
                catch (COMException)
                {
                    // Media Foundation failures while opening or reading the file end the task
                    // quietly, leaving the bitmap cleared.
                    return;
                }
                catch
                {
                    // Any other exception, including the OperationCanceledException from
                    // ThrowIfCancellationRequested in RenderInternal, also completes the task
                    // normally.
                    return;
                }
            });
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            await base.DisposeAsyncCore();
            _sampleProvider?.Dispose();
            _sampleProvider = null;
        }

        // Turns the requested range into chunks of peaks and redraws the bitmap after each chunk.
        // The peaks list accumulates across chunks in time order, and each draw and cache save
        // uses all of it.
        private async Task RenderInternal(string sourcePath, TimeRange range, TimeSpan mediaOffset, SizeI targetSize, WriteableBitmap target, IWaveSampleProvider reader, CancellationToken token)
        {
            // Nothing is drawn when the range lies wholly before zero, starts after the media
            // ends, or the media has no length. The zero-length check also keeps GetWaveformInfo
            // from dividing by zero.
            if (range.End < TimeSpan.Zero || range.Begin > reader.TotalTime || reader.TotalTime == TimeSpan.Zero)
            {
                return;
            }
            // Returns the range clamped to the media, plus the interleaved sample count inside
            // that clamped range.
            GetWaveformInfo(reader.WaveFormat, reader.TotalTime, range, targetSize, out int xPosition, out var actualRange, out long sampleCount);
            if (range.Begin >= actualRange.End || xPosition >= targetSize.Width)
            {
                return;
            }
            var settings = WaveformSettings;
            // Example: range 0–20 s over 10 s of media gives actualRange 0–10 s, so 0.5 is
            // visible; on an 800 px bitmap that is 400 px.
            var actualPercentVisible = (float)(actualRange.Duration.TotalSeconds / range.Duration.TotalSeconds);
            var visibleWidth = targetSize.Width * actualPercentVisible;
            var peakWidth = settings.PeakWidth;
            var peakGap = settings.PeakGap;
            var fullPeakWidth = peakWidth + peakGap;
            // Continuing the example at 44.1 kHz stereo: 882000 samples / 400 px = 2205 samples
            // per pixel. With PeakWidth 2 and PeakGap 1, one peak covers 3 px, which is 6615
            // samples.
            var samplesPerPixel = NumericExtensions.ToInt32(sampleCount / visibleWidth);
            var samplesPerPeak = (int)(samplesPerPixel * fullPeakWidth);
            var sampleRate = reader.WaveFormat.SampleRate;
            // 6615 / 44100 * 1000 gives a peakDuration of 150 ms. It is used to step past peaks
            // that have already been read.
            var peakDuration = TimeSpan.FromMilliseconds((float)samplesPerPeak / (float)sampleRate * 1000.0f);
            var isAutoRangingEnabled = settings.IsAutoRangingEnabled;
            // With auto-ranging on, this placeholder is replaced by GetAutoRangeScale before every
            // draw; with it off, a scale of 1 leaves magnitudes unchanged.
            var magnitudeScale = isAutoRangingEnabled ? float.MaxValue : 1;
            if (token.IsCancellationRequested)
            {
                return;
            }
            // The offset is set on the reader before any seek or read.
            reader.MediaOffset = mediaOffset;
            // New peaks are read at most 30 seconds of media at a time, so the bitmap is repainted
            // as reading progresses rather than only at the end.
            var maxGetPeaksTime = TimeSpan.FromSeconds(30);
            var peaks = new List<PeakInfo>();
            var cachedPeaks = GetCachedPeaks(sourcePath, mediaOffset, actualRange, samplesPerPeak);
            var peakRanges = new List<Tuple<TimeRange, IReadOnlyArray<PeakInfo>>>();
            // When cached peaks exist, their span is processed first. After it come separate spans
            // for the uncovered part before and after it, each kept one peak duration clear of the
            // cached edge so the boundary peak is not read twice.
            if (cachedPeaks.Count > 0)
            {
                var peaksBegin = cachedPeaks.First().Time;
                var peaksEnd = cachedPeaks.Last().Time;
                peakRanges.Add(Tuple.Create(new TimeRange(peaksBegin, peaksEnd), cachedPeaks));
                if (peaksBegin > actualRange.Begin)
                {
                    peakRanges.Add(Tuple.Create(new TimeRange(actualRange.Begin, peaksBegin - peakDuration), ReadOnlyArray<PeakInfo>.Empty));
                }
                if (peaksEnd < actualRange.End)
                {
                    peakRanges.Add(Tuple.Create(new TimeRange(peaksEnd + peakDuration, actualRange.End), ReadOnlyArray<PeakInfo>.Empty));
                }
            }
            else
            {
                // No usable cache, so the whole clamped range is read from the reader.
                peakRanges.Add(Tuple.Create(actualRange, ReadOnlyArray<PeakInfo>.Empty));
            }
            foreach (var peakRangeData in peakRanges)
            {
                var cached = ReadOnlyArray<PeakInfo>.Empty;
                var maxGetPeaks = maxGetPeaksTime;
                // A cached span is handled in one iteration: its step is its whole duration, and
                // its peaks are used without reading.
                if (peakRangeData.Item2.Count > 0)
                {
                    var cachedDuration = peakRangeData.Item1.Duration;
                    maxGetPeaks = cachedDuration;
                    cached = peakRangeData.Item2;
                }
                var currentPosition = peakRangeData.Item1.Begin;
                while (currentPosition < peakRangeData.Item1.End)
                {
                    token.ThrowIfCancellationRequested();
                    var rangeBegin = currentPosition;
                    // The chunk end is clamped to the clamped range end. Example: position 25 s,
                    // step 30 s, actual end 40 s gives a 25–40 s chunk.
                    var rangeEnd = TimeSpan.FromMilliseconds(Math.Min((currentPosition + maxGetPeaks).TotalMilliseconds, actualRange.End.TotalMilliseconds));
                    var peakRange = new TimeRange(rangeBegin, rangeEnd);
                    // GetPeaks uses this sample count only to size its list.
                    var peakSampleCount = (int)(peakRange.Duration.TotalSeconds * sampleRate);
                    if (cached.Count == 0)
                    {
                        cached = GetPeaks(reader, peakRange, samplesPerPeak, peakSampleCount, token);
                        if (cached.Count > 0)
                        {
                            var lastPeak = cached.Last();
                            // When reading stopped more than one peak before the chunk end, the
                            // position is set so that the step at the loop bottom resumes one peak
                            // after the last one read. Example: last peak 20 s, step 30 s, peak
                            // 150 ms gives −9.85 s, and after the step 20.15 s.
                            if (rangeEnd - lastPeak.Time > peakDuration)
                            {
                                currentPosition = lastPeak.Time - maxGetPeaks + peakDuration;
                            }
                        }
                    }
                    if (cached.Count > 0)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        // New peaks are prepended when they start earlier, inserted into the gap
                        // when they end inside the current span, and appended otherwise. Only
                        // peaks not already covered are taken, so the list stays in time order
                        // without duplicates.
                        if (peaks.Count > 0)
                        {
                            var peaksBegin = peaks.First().Time;
                            var peaksEnd = peaks.Last().Time;
                            var cachedPeaksBegin = cached.First().Time;
                            var cachedPeaksEnd = cached.Last().Time;
                            if (cachedPeaksBegin < peaksBegin)
                            {
                                peaks.InsertRange(0, cached.Where(p => p.Time < peaksBegin));
                            }
                            else if (cachedPeaksEnd < peaksEnd)
                            {
                                // This finds the first existing peak later than the new block's
                                // end. Only new peaks strictly between that peak and the one
                                // before it are inserted.
                                var insertIndex = peaks.FindIndex(p => p.Time > cachedPeaksEnd);
                                var afterTime = peaks[insertIndex - 1].Time;
                                var beforeTime = peaks[insertIndex].Time;
                                peaks.InsertRange(insertIndex, cached.Where(p => p.Time > afterTime && p.Time < beforeTime));
                            }
                            else
                            {
                                peaks.AddRange(cached.Where(p => p.Time > peaksEnd));
                            }
                        }
                        else
                        {
                            peaks.AddRange(cached);
                        }
                        // The same accumulated peaks are drawn and then stored as the cache.
                        var awaitablePeaks = peaks.ToReadOnly();
                        if (isAutoRangingEnabled)
                        {
                            // The scale is recomputed over every peak gathered so far, so the
                            // waveform's height can change as more of the file is read.
                            magnitudeScale = GetAutoRangeScale(awaitablePeaks, token);
                        }
                        // Awaiting the draw makes each repaint finish before the next chunk is
                        // read.
                        await RenderPeaksInternal(awaitablePeaks, range, magnitudeScale, target, token);
                        // Cleared so the next chunk in this span is read from the reader instead
                        // of reusing these peaks.
                        cached = ReadOnlyArray<PeakInfo>.Empty;
                        if (!token.IsCancellationRequested)
                        {
                            // The cache is replaced with everything gathered so far, skipped only
                            // when cancellation has been requested.
                            SavePeaksToCache(sourcePath, mediaOffset, awaitablePeaks, samplesPerPeak);
                        }
                    }
                    currentPosition += maxGetPeaks;
                }
            }
        }

        // Keeps an ascending list of the largest magnitudes, sized to 2.5% of the peaks (at least
        // one). Its smallest entry becomes the reference level, so a few extreme peaks do not set
        // the scale. Example: 1000 peaks keep the top 25; if the 25th largest is 0.5, the scale is
        // min(AutoRangeMaxScale, 2).
        private float GetAutoRangeScale(IReadOnlyArray<PeakInfo> peaks, CancellationToken token)
        {
            var maxScale = WaveformSettings.AutoRangeMaxScale;
            // The float.MinValue seed makes the first peak always qualify. It is trimmed off once
            // the list grows past its target size.
            var autoRangeMax = new List<float>() { float.MinValue };
            var exclusionFactor = 0.025f;
            var leastSignificantPeakCount = Math.Max(1, (int)(peaks.Count() * exclusionFactor));
            foreach (var peak in peaks)
            {
                if (token.IsCancellationRequested)
                {
                    // A cancelled computation returns the neutral scale 1.
                    return 1;
                }
                if (autoRangeMax.Count == 0)
                {
                    autoRangeMax.Add(peak.Magnitude);
                    continue;
                }
                // A peak is taken while the list is not yet full, or when it beats the smallest
                // value kept.
                if (autoRangeMax.Count < leastSignificantPeakCount || (autoRangeMax.Count > 0 && (peak.Magnitude > autoRangeMax[0])))
                {
                    var count = autoRangeMax.Count;
                    // The peak is inserted before the first larger value to keep ascending order,
                    // or appended when it is the largest. Then the smallest entries are dropped
                    // from the front until the list is back at its target size.
                    for (int i = 0; i < count; i++)
                    {
                        if (autoRangeMax[i] > peak.Magnitude)
                        {
                            autoRangeMax.Insert(i, peak.Magnitude);
                            var removeCount = autoRangeMax.Count - leastSignificantPeakCount;
                            if (removeCount <= 0)
                            {
                                break;
                            } 
                            autoRangeMax.RemoveRange(0, removeCount);
                            break;
                        }
                        if (i == count - 1)
                        {
                            autoRangeMax.Add(peak.Magnitude);
                            var removeCount = autoRangeMax.Count - leastSignificantPeakCount;
                            if (removeCount > 0)
                            {
                                autoRangeMax.RemoveRange(0, removeCount);
                            }
                            break;
                        }
                    }
                }
            }
            var autoRangeMaxMagnitude = autoRangeMax.Count > 0 ? autoRangeMax[0] : 0;
            // The 0.01 floor caps the inverse at 100 before the maximum scale applies, so
            // near-silent audio cannot produce an unbounded scale.
            var adjust = Math.Min(maxScale, 1 / Math.Max(0.01f, autoRangeMaxMagnitude));
            Guard.IsNotNanOrInfinity(adjust, "autoRangeScale");
            return adjust;
        }

        // Runs on the bitmap's dispatcher thread and repaints the whole bitmap from the given
        // peaks. The first peak is placed by its time within targetRange, and each following peak
        // is placed PeakWidth + PeakGap pixels after the previous one.
        private Task RenderPeaksInternal(IReadOnlyArray<PeakInfo> peaks, TimeRange targetRange, float magnitudeScale, WriteableBitmap target, CancellationToken token)
        {
            if (!peaks.Any() || token.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }
            return target.Dispatcher.InvokeAsyncChecked(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                var settings = WaveformSettings;
                var peakWidth = Math.Max(1, (int)settings.PeakWidth);
                var fullPeakWidth = settings.PeakWidth + settings.PeakGap;
                var peakBegin = peaks.First().Time - targetRange.Begin;
                var peakRatioBegin = peakBegin.TotalMilliseconds / targetRange.Duration.TotalMilliseconds;
                // Example: range 0–20 s on 800 px with the first peak at 5 s gives a ratio of
                // 0.25, so drawing starts at 200 px; times before the range clamp to 0.
                var beginPx = Math.Max(0, (int)(peakRatioBegin * target.Width));
                var peakEnd = peaks.Last().Time - targetRange.Begin;
                var peakRatioEnd = peakEnd.TotalMilliseconds / targetRange.Duration.TotalMilliseconds;
                var endPx = Math.Min(target.Width - 1, (int)(peakRatioEnd * target.Width));
                var size = new SizeI((int)target.Width, (int)target.Height);
                var centerY = size.Height / 2;

                if (beginPx >= target.Width)
                {
                    return;
                }

                // NOTE: This performs better than the higher level code which uses dispatcher thread polling to lock WriteableBitmaps.
                if (!target.TryLock(TimeSpan.FromMilliseconds(10).Duration()))
                {
                    // When the lock is not obtained within 10 ms, this pass draws nothing and
                    // leaves the bitmap as it was.
                    return;
                }
                var topColor = ToPeakColor(settings.TopPeakFill);
                var bottomColor = ToPeakColor(settings.BottomPeakFill);
                float heightScale = settings.PeakHeightScale;
                float threshold = settings.PeakMagnitudeThreshold;
                // Cleared inside the lock because the peaks list holds every peak so far, and all
                // of them are drawn again.
                target.Clear();
                var prevPeakTime = TimeSpan.MinValue;
                // A float position lets a fractional PeakWidth + PeakGap build up without rounding
                // drift between peaks.
                float position = beginPx;
                foreach (var peak in peaks)
                {
                    if (token.IsCancellationRequested)
                    {
                        target.Unlock();
                        return;
                    }
                    prevPeakTime = peak.Time;
                    // The bars are scaled by magnitudeScale raised to the scaled magnitude,
                    // floored at 0.01. Example: scale 2 and magnitude 0.5 give 2^1 = 2, while
                    // magnitude 0.1 gives 2^0.2 ≈ 1.15. With a scale of 1 the factor is always 1.
                    var min = Math.Max(0.01f, magnitudeScale * peak.Magnitude);
                    float autoRangeScale = (float)Math.Pow(magnitudeScale, min);
                    var intPos = (int)position;
                    var maxPos = position + peakWidth;
                    // Each peak fills PeakWidth whole columns, at least one, starting at the
                    // truncated position.
                    for (var pos = intPos; pos < maxPos; pos++)
                    {
                        bool drawn = false;
                        // Each column is first overwritten with colour value 0 over the full
                        // height before its bars are drawn.
                        target.DrawLine(pos, 0, pos, size.Height, 0);
                        if (peak.Max >= threshold)
                        {
                            // Example: height 100 gives centerY 50; with Max 0.4, height scale 1
                            // and factor 2, the top bar rises 40 px, and it is never shorter than
                            // 1 px.
                            int adjustedMax = Math.Max(1, (centerY * peak.Max * heightScale * autoRangeScale).ToInt32());
                            if (adjustedMax > 0)
                            {
                                target.DrawLine(pos, centerY - adjustedMax, pos, centerY, topColor);
                                drawn = true;                                
                            }
                        }

                        if (peak.Min <= -threshold)
                        {
                            // Min is negative, so adjustedMin is negative and centerY −
                            // adjustedMin lies below the centre line.
                            int adjustedMin = (centerY * peak.Min * heightScale * autoRangeScale).ToInt32();
                            if (adjustedMin < 0)
                            {
                                target.DrawLine(pos, centerY, pos, centerY - adjustedMin, bottomColor);
                                drawn = true;
                            }
                        }
                        if (!drawn)
                        {
                            // When neither side reaches the threshold, a 1 px centre line is drawn
                            // in the top colour with its alpha byte ANDed with 0x66.
                            target.DrawLine(pos, centerY - 1, pos, centerY, topColor & 0x66ffffff);
                        }
                    }
                    position += fullPeakWidth;
                }
                // The whole bitmap is marked dirty because Clear wiped all of it.
                var dirtyRect = new Int32Rect(0, 0, (int)(target.Width), (int)(target.Height));
                target.AddDirtyRect(dirtyRect);
                target.Unlock();
            }, DispatcherPriority.Normal);
        }

        // Solid brushes give their BlendColor and linear gradients their BaseColor. Any other
        // brush gives its predominant colour, or white when the brush or that colour is null.
        private int ToPeakColor(Brush brush)
        {
            if (brush is SolidColorBrush solidColorBrush)
            {
                return solidColorBrush.BlendColor.Argb;
            }
            if (brush is LinearGradientBrush lgBrush)
            {
                return lgBrush.BaseColor.Argb;
            }
            return brush?.PredominantColor?.Argb ?? Colors.White.Argb;
        }

        // sampleCount counts interleaved samples across all channels. Example: range −5 to 15 s,
        // 10 s of media, 800 px: the duration drops from 20 to 15 s, xPosition = 800 × 5 / 20 =
        // 200, begin becomes 0, and the end past the media cuts the duration to 10 s, so the
        // clamped range is 0–10 s at 100%.
        private void GetWaveformInfo(WaveFormat format, TimeSpan totalTime, TimeRange range, SizeI size, out int xPosition, out TimeRange waveformRange, out long sampleCount)
        {
            var samples = (long)(format.SampleRate * format.Channels * totalTime.TotalSeconds);
            waveformRange = range;
            sampleCount = samples;
            xPosition = 0;
            if (range.IsEmpty)
            {
                // An empty range is returned unclamped, with the whole file's sample count.
                return;
            }
            var begin = range.Begin;
            var end = range.End;
            var duration = range.Duration;
            if (range.Begin < TimeSpan.Zero)
            {
                duration -= range.Begin.Duration();
                xPosition = (int)(size.Width * (range.Begin.Duration().TotalSeconds / range.Duration.TotalSeconds));
                begin = TimeSpan.Zero;
            }
            if (range.End > totalTime)
            {
                duration -= range.End - totalTime;
                end = begin + duration;
            }
            waveformRange = new TimeRange(begin, end);
            var percentInRange = (float)(duration.TotalSeconds / totalTime.TotalSeconds);
            // The clamped duration must be a fraction between 0 and 1 of the media length.
            Guard.IsTrue(percentInRange.IsBetween(0, 1), "isPercentInRange");
            sampleCount = (long)(percentInRange * samples);
        }

        // Seeks the reader to the chunk start and pulls one peak of samplesPerPeak samples at a
        // time. It stops when the reader's time passes the chunk end or a read no longer advances
        // the reader position.
        private IReadOnlyArray<PeakInfo> GetPeaks(IWaveSampleProvider reader, TimeRange peakRange, int samplesPerPeak, long sampleCount, CancellationToken token)
        {
            // Example: 15 s at 44.1 kHz is 661500 samples; divided by 6615 per peak, that gives
            // room for 100 peaks.
            var capacity = (int)Math.Ceiling(sampleCount / (double)samplesPerPeak);
            var peaks = new List<PeakInfo>(capacity);
            if (token.IsCancellationRequested)
            {
                return ReadOnlyArray<PeakInfo>.Empty;
            }
            var cachedPeaks = ReadOnlyArray<PeakInfo>.Empty;
            if (token.IsCancellationRequested)
            {
                return ReadOnlyArray<PeakInfo>.Empty;
            }
            var atEnd = false;
            if (cachedPeaks.Any())
            {
                var cachedTimeRange = new TimeRange(cachedPeaks.First().Time, cachedPeaks.Last().Time);
                var atBegin = cachedTimeRange.Contains(peakRange.Begin);
                atEnd = cachedTimeRange.Contains(peakRange.End);
                if (atBegin && atEnd)
                {
                    return cachedPeaks;
                }
                if (atBegin)
                {
                    peakRange = new TimeRange(cachedTimeRange.End, peakRange.End);
                    peaks.AddRange(cachedPeaks);
                }
                else if (atEnd)
                {
                    peakRange = new TimeRange(peakRange.Begin, cachedTimeRange.Begin);
                }
            }
            if (peakRange.Begin > TimeSpan.Zero)
            {
                // A begin of zero leaves the reader where it is, which for a newly opened reader
                // is the start.
                reader.CurrentTime = peakRange.Begin;
            }
            var provider = new MaxPeakProvider();
            // NAudio's MaxPeakProvider reads samplesPerPeak samples from the reader for each
            // GetNextPeak call.
            provider.Init(reader, samplesPerPeak);
            var initPosition = reader.Position;
            // NOTE: The sample time returned by NAudio.MediaFoundationReader.CurrentTime for MP3 and FLAC files may not be accurate and span a
            //       wider time range than the actual media, thus the check at the end of this loop may not work as expected.  However, for WMA (probably
            //       other PCM codecs) the CurrentTime property is accurrate so we can reliably terminate the loop without the check below, but it
            //       has been implemented to hopefully catch all cases.
            while (reader.CurrentTime <= peakRange.End)
            {
                if (token.IsCancellationRequested)
                {
                    return ReadOnlyArray<PeakInfo>.Empty;
                }
                var peak = provider.GetNextPeak();
                // An unchanged position means the read consumed nothing, as at the end of the
                // stream, so the loop stops instead of spinning.
                if (initPosition == reader.Position)
                {
                    // Did not advance
                    break;
                }
                initPosition = reader.Position;
                // There should always be enough samples for the peak count.  Since we use ceiling on the initial capacity this should always be the case.
                peaks.Add(peak);
                capacity--;
            }
            if (atEnd)
            {
                peaks.AddRange(cachedPeaks);
            }
            return peaks.AsReadOnlyArray();
        }

        // Returns the cached peaks from the one whose interval contains the start of the overlap,
        // up to the last one not after peakRange.End. It returns empty when the cache does not
        // match or does not overlap.
        private IReadOnlyArray<PeakInfo> GetCachedPeaks(string sourcePath, TimeSpan mediaOffset, TimeRange peakRange, int samplesPerPeak)
        {
            var cache = CachedPeaks;
            // The cache is usable only for the same source and media offset, and at the same
            // samples-per-peak, since peaks at another density do not line up with the current
            // pixel columns.
            if (cache == null || cache.Peaks.Count == 0 || cache.SourcePath != sourcePath || cache.MediaOffset != mediaOffset || cache.SamplesPerPeak != samplesPerPeak)
            {
                return ReadOnlyArray<PeakInfo>.Empty;
            }
            var actualRange = cache.Range.Intersect(peakRange);
            if (actualRange.IsEmpty)
            {
                return ReadOnlyArray<PeakInfo>.Empty;
            }
            var firstPeakIndex = cache.FindFirstPeakIndex(actualRange.Begin);
            if (firstPeakIndex == -1)
            {
                return ReadOnlyArray<PeakInfo>.Empty;
            }
            // Sizes the list in proportion to the overlap. Example: 300 cached peaks over 30 s
            // with a 10 s overlap gives 100.
            var maxPeakCount = (int)((cache.Peaks.Count * actualRange.Duration.TotalSeconds) / cache.Range.Duration.TotalSeconds);
            var peaks = new List<PeakInfo>(maxPeakCount);
            for (var i = firstPeakIndex; i < cache.Peaks.Count; i++)
            {
                var peak = cache.Peaks[i];
                if (peak.Time > peakRange.End)
                {
                    break;
                }
                peaks.Add(peak);
            }
            return peaks.AsReadOnlyArray();
        }

        private void OnMediaOffsetChanged()
        {
        }

        // The previous entry is discarded, so the cache covers only the latest render's source,
        // offset and density.
        private void SavePeaksToCache(string sourcePath, TimeSpan mediaOffset, IReadOnlyArray<PeakInfo> peaks, int samplesPerPeak)
        {
            CachedPeaks = new PeakCache(sourcePath, mediaOffset, peaks, samplesPerPeak);
        }

        // An immutable snapshot of one render's peaks, kept in time order by RenderInternal's
        // merge. Range reads the first and last peak, so callers check Peaks.Count first.
        private class PeakCache
        {
            public PeakCache(string sourcePath, TimeSpan mediaOffset, IReadOnlyArray<PeakInfo> peaks, int samplesPerPeak)
            {
                SourcePath = sourcePath;
                MediaOffset = mediaOffset;
                Peaks = peaks;
                SamplesPerPeak = samplesPerPeak;
            }

            public string SourcePath { get; }
            public TimeSpan MediaOffset { get; }
            public IReadOnlyArray<PeakInfo> Peaks { get; }
            public int SamplesPerPeak { get; }
            public TimeRange Range => new TimeRange(Peaks.First().Time, Peaks.Last().Time);

            public int FindFirstPeakIndex(TimeSpan time)
            {
                return FindFirstPeakIndex(time, 0, Peaks.Count - 1);
            }

            /// <summary>
            /// A binary search over the inclusive index bounds i1..i2 for the peak whose span from
            /// its own time to the next peak's time contains the given time. Example: peaks at 0,
            /// 0.15 and 0.30 s with a time of 0.2 s give index 1.
            /// </summary>
            private int FindFirstPeakIndex(TimeSpan time, int i1, int i2)
            {
                if (i2 - i1 <= 1)
                {
                    // With two or fewer candidates left, each is tested directly, and −1 means no
                    // peak interval holds the time.
                    return IsPeakAtTime(time, i1) ? i1 : IsPeakAtTime(time, i2) ? i2 : -1;
                }
                var midIndex = (i1 + i2) / 2;
                var midTime = Peaks[midIndex].Time;
                if (IsPeakAtTime(time, midIndex))
                {
                    return midIndex;
                }
                if (time < midTime)
                {
                    return FindFirstPeakIndex(time, i1, midIndex - 1);
                }
                return FindFirstPeakIndex(time, midIndex + 1, i2);
            }

            private bool IsPeakAtTime(TimeSpan time, int peakIndex)
            {
                if (peakIndex < 0 || peakIndex >= Peaks.Count)
                {
                    return false;
                }
                // The last peak has no successor, so it matches only a time that IsEquivalent to
                // its own.
                if (peakIndex == Peaks.Count - 1)
                {
                    return Peaks[peakIndex].Time.IsEquivalent(time);
                }
                return new TimeRange(Peaks[peakIndex].Time, Peaks[peakIndex + 1].Time).Contains(time);
            }
        }

        private void WaveformSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }
    }
}
