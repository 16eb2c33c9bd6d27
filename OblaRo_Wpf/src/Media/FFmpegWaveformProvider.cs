/*
 * Draws the audio waveform of one time range of a media file into a WriteableBitmap. It probes the
 * file for an audio stream, sizes the waveform with WaveformInfo, and returns before touching the
 * bitmap when there is nothing to draw; otherwise it clears the bitmap on its dispatcher. Peaks
 * are loaded on a background task in chunks of at most 450 seconds and appended to an observable
 * list. An Rx subscription gathers the added peaks into fixed-size batches, and each batch redraws
 * every peak collected so far on the bitmap's dispatcher. Peaks left over after loading are drawn
 * once at the end, and the subscription is disposed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using OblaRo.Controls;
using OblaRo.Spatial;
using OblaRo.Drawing;
using OblaRo.Settings;
using WM = System.Windows.Media;
using WMI = System.Windows.Media.Imaging;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Windows.Extensions;

namespace OblaRo.Media
{
    /// <summary>
    /// Registered per dependency, so each consumer gets its own provider and its own
    /// WaveformSettings instance.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFFmpegWaveformProvider), typeof(IWaveformProvider))]
    public class FFmpegWaveformProvider
        : ServiceBase,
          IFFmpegWaveformProvider
    {
        public FFmpegWaveformProvider(
            IFFmpegPeakProvider peakProvider,
            IWriteableBitmapWaveformRenderer renderer,
            IMediaContext mediaContext,
            Lazy<IOblaRoContext> oblaRoContext)
                : base(oblaRoContext)
        {
            // The property initializer has already run before the constructor body, so the
            // settings object exists here and only its values are reset to defaults.
            WaveformSettings.SetDefaults();

            this.PeakProvider = peakProvider;
            this.Renderer = renderer;
            this.MediaContext = mediaContext;
        }

        // MARK: IWpfWaveformProvider Members
        public async Task RenderWaveform(
            string sourcePath,
            TimeRange range,
            WMI.WriteableBitmap target,
            CancellationToken token = default)
        {
            var settings = this.WaveformSettings;
            // The bitmap's Width and Height are truncated to whole numbers to size the waveform.
            var targetSize = new SizeI((int)target.Width, (int)target.Height);
            var avInfo = this.MediaContext.AudiovisualProbe.GetMediaInfo(sourcePath);
            var info = avInfo.AudioStream;
            // Media without an audio stream returns at once and leaves the bitmap unchanged, not
            // even cleared.
            if (info is null) { return; }

            var waveInfo = WaveformInfo.Create(
                info.SamplesPerSecond,
                info.Channels,
                avInfo.Duration,
                range,
                targetSize,
                settings);
            // Nothing is drawn when the waveform would start past the right edge, when its range
            // is empty, when the request starts at or after its end, or when it has no samples;
            // the bitmap keeps its old contents.
            if (waveInfo.XPosition > targetSize.Width ||
                waveInfo.WaveformRange.IsEmpty || range.Begin >= waveInfo.WaveformRange.End ||
                waveInfo.WaveformSampleCount == 0)
            {
                return;
            }

            // The clear runs on the bitmap's own dispatcher and is awaited, so it finishes before
            // any batch is drawn.
            await target.Dispatcher.InvokeAsync(() =>
            {
                target.Clear();
            });
            // A request cancelled by now leaves a cleared bitmap behind.
            token.ThrowIfCancellationRequested();

            var renderedPeaks = new List<PeakInfo>();
            // Each batch covers about 100 pixels of peaks, but a range that fits in one chunk uses
            // the full target width, so all of its peaks arrive as one batch; e.g. a 300 s range
            // on an 800-pixel bitmap gives a span of 800, which is 400 peaks per batch when
            // PeakWidth is 2.
            var maxPeakPixelSpan = 100;
            float chunkSecondsMax = 450;
            if (chunkSecondsMax >= range.Duration.TotalSeconds)
            {
                maxPeakPixelSpan = targetSize.Width;
            }
            var desiredPeakCountPerFrame =
                (int)Math.Ceiling(maxPeakPixelSpan/waveInfo.PeakWidth);
            var peakList = new ObservableList<PeakInfo>();
            peakList.SynchronizeNotificationsPermanently();
            var peakListSource = Observable.FromEventPattern<ItemsEventArgs<PeakInfo>>(
                peakList,
                nameof(peakList.ItemsAdded));
            // Every batch is added to renderedPeaks, and the whole accumulated list is drawn
            // again, so each redraw shows everything loaded so far. Invoke blocks the calling
            // thread until the draw has finished.
            Action<IList<PeakInfo>> renderPeaks = peaks =>
            {
                token.ThrowIfCancellationRequested();
                renderedPeaks.AddRange(peaks);

                target.Dispatcher.Invoke(() =>
                {
                    return Renderer.RenderWaveform(
                        renderedPeaks.AsReadOnlyArray(),
                        target,
                        waveInfo,
                        token);
                });
            };
            // Each ItemsAdded event is flattened into single peaks and regrouped into batches of
            // desiredPeakCountPerFrame before they reach renderPeaks.
            var addedObserver = peakListSource
                .SelectMany(x => x.EventArgs.Items.Cast<PeakInfo>())
                .Buffer(
                    count: desiredPeakCountPerFrame).Subscribe(renderPeaks);
            try
            {
                // We generate a rendered peaks collection for this request but we asynchronously
                // feed this collection with newly rendered peaks.
                await Task.Run(async () =>
                {
                    var begin = range.Begin.TotalSeconds;
                    while (begin < range.End.TotalSeconds)
                    {
                        // Here end is the chunk's length, not its end time: the smaller of the
                        // time left and 450 s. A 0–1000 s range gives chunks of 450, 450 and 100
                        // s.
                        var end = Math.Min(range.End.TotalSeconds - begin, chunkSecondsMax);
                        var normalizedRange = new TimeRange(
                            TimeSpan.FromSeconds(begin),
                            TimeSpan.FromSeconds(begin + end));
                        // The chunk gets a share of the bitmap width in proportion to its length;
                        // with 1000 pixels and 1000 s, the chunks are 450, 450 and 100 pixels
                        // wide, rounded up.
                        var normalizedChunkWidth =
                            targetSize.Width * (end / range.Duration.TotalSeconds);
                        var normalizedChunkSize = new SizeI(
                            (int)Math.Ceiling(normalizedChunkWidth),
                            targetSize.Height);
                        // Each chunk gets its own WaveformInfo sized for its slice, while the
                        // media's total duration is passed unchanged.
                        var chunkWaveInfo = WaveformInfo.Create(
                            info.SamplesPerSecond,
                            info.Channels,
                            avInfo.Duration,
                            normalizedRange,
                            normalizedChunkSize,
                            settings);

                        var chunkPeaks = await Task.Run(
                            () => this.PeakProvider.GetPeaks(
                                sourcePath,
                                chunkWaveInfo,
                                token));
                        // Each Add raises ItemsAdded, and that is what feeds the buffered
                        // subscription while loading goes on.
                        foreach (var p in chunkPeaks)
                        {
                            peakList.Add(p);
                        }
                        // The start advances by a full chunk even after a shorter last chunk,
                        // which takes begin past the range end and ends the loop.
                        begin += chunkSecondsMax;
                    }
                }, token);
                // Loaded peaks not yet rendered go through renderPeaks after loading, which
                // draws a trailing batch smaller than the buffer count.
                renderPeaks(peakList.Skip(renderedPeaks.Count).ToList());
            }
            finally
            {
                // Disposing the subscription stops further list changes from reaching renderPeaks
                // once the request is over.
                addedObserver?.Dispose();
            }
        }

        // MARK: Properties
        public WaveformSettings WaveformSettings { get; } = new WaveformSettings();
        public IFFmpegPeakProvider PeakProvider { get; }
        public IWriteableBitmapWaveformRenderer Renderer { get; }
        public IMediaContext MediaContext { get; }
    }
}
