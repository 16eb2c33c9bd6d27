/*
 * Supplies the services and settings that media objects share: the toolkits and probes, the media
 * load operation, the load timeout, and conversions from pixel sizes to point sizes and to snapped
 * resolutions. Each service is wrapped in Lazy and resolved on first use through its property.
 * GetNearestResolution rounds a height up to a grid whose steps are added or multiplied, depending
 * on the threshold mode, then shrinks the result to fit a pixel budget.
 */
using System;
using Autofac.Features.Indexed;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.IO.Formats;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Media.Transcripts;
using OblaRo.ViewModels.Designations;
using OblaRo.Extensions;

namespace OblaRo.Media
{
    /// <summary>
    /// This is a single instance, so every media object shares one MediaLoadOp and one set of
    /// lazily created services.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMediaContext))]
    public class MediaContext : ContextBase, IMediaContext
    {
        private readonly Lazy<ITiffRasterizer> _tiffRasterizer;
        private readonly Lazy<IFileManager> _fileManager;
        private readonly Lazy<IMediaProvider> _mediaProvider;
        private readonly Lazy<INavigationService> _navigationService;
        private readonly Lazy<ITranscriptToolkit> _transcriptToolkit;
        private readonly Lazy<IAudiovisualProbe> _audioVisualProbe;
        private readonly Lazy<IImageProbe> _imageProbe;
        private readonly Lazy<IPdfToolkit> _pdfToolkit;
        private readonly Lazy<IAnnotationSerializer> _annotationSerializer;
        
        public ISerializer PdfContentSerializer { get; } = new JsonSerializer();

        public MediaContext(IWorkList workList,
            Lazy<ITiffRasterizer> tiffRasterizer,
            Lazy<IFileManager> fileManager,
            Lazy<IMediaProvider> mediaProvider,
            Lazy<INavigationService> navigationService,
            Lazy<ITranscriptToolkit> transcriptToolkit,
            Func<FFprobeSettings, IAudiovisualProbe> audioVisualProbeFactory,
            Lazy<IImageProbe> imageProbe,
            Lazy<IPdfToolkit> pdfToolkit,
            Lazy<IAnnotationSerializer> annotationSerializer,
            IOblaRoContext oblaRoContext)
            : base(oblaRoContext)
        {
            _mediaProvider = mediaProvider;
            _fileManager = fileManager;
            _tiffRasterizer = tiffRasterizer;
            _navigationService = navigationService;
            _transcriptToolkit = transcriptToolkit;
            _imageProbe = imageProbe;
            _pdfToolkit = pdfToolkit;
            _annotationSerializer = annotationSerializer;

            // The probe settings are read when the probe is first used, not at construction. If
            // they are absent or not FFprobeSettings, a new instance with its defaults goes to the
            // factory.
            _audioVisualProbe = new Lazy<IAudiovisualProbe>(() =>
            {
                var settings = OblaRoContext.AppSettings.Audiovisuals.ProbeSettings as FFprobeSettings;
                if (settings is null)
                {
                    settings = new FFprobeSettings();
                    settings.SetDefaults();
                }

                return audioVisualProbeFactory(settings);
            });

            // MediaBase.Open creates a token from this operation for every load, so all media
            // loads run under this one named operation in the work list.
            MediaLoadOp = new("Load media from file", workList);
        }

        /// <summary>
        /// Height comes from the MediaHeight setting and width follows the aspect ratio; a height
        /// of 600 with a ratio of 1.5 gives 900 by 600.
        /// </summary>
        public Size GetMediaSizeInPoints(Aspect aspect)
        {
            var height = OblaRoContext.AppSettings.Presentation.MediaHeight;
            return new(height * aspect.Ratio, height);
        }

        /// <summary>
        /// int.MaxValue leaves the height uncapped, so only MinVerticalResolution and
        /// MediaMaxPixelCount limit the result.
        /// </summary>
        public SizeI GetNearestMediaResolution(SizeI pixelSize) =>
            GetNearestResolution(pixelSize.Height,
                pixelSize.Aspect,
                AppSettings.Presentation.ResolutionChangeThreshold,
                AppSettings.Presentation.MinVerticalResolution,
                int.MaxValue,
                AppSettings.Presentation.MediaMaxPixelCount);

        public SizeI GetNearestResolution(
            int verticalResolution,
            Aspect aspect,
            Tolerance threshold,
            int minVerticalResolution,
            int maxVerticalResolution,
            int maxPixelCount)
        {
            // Get the width from the vertical resolution and aspect
            var w = (aspect.Ratio * verticalResolution).ToInt32();
            var result = new SizeI(w, verticalResolution);
            
            // Calculate the nearest resolution according to the threshold
            // mode
            switch (threshold.Mode)
            {
                case ToleranceMode.AbsoluteDifference:
                {
                    // Get the resolution as a whole multiple of the
                    // threshold above the minimum
                    var thresh = threshold.Value;
                    // With a minimum of 240, a step of 100 and a height of 1000: (1000 - 240) /
                    // 100 = 7.6, rounded up to 8, so res = 240 + 800 = 1040. A height at or below
                    // the minimum gives 0 steps and so the minimum itself.
                    var thresholdNum = (float) Math.Ceiling(Math.Max(0f, verticalResolution - minVerticalResolution) / thresh);
                    var res = minVerticalResolution + (thresholdNum * thresh);
                    
                    var verticalRes = (Math.Min(maxVerticalResolution, res)).ToInt32();
                    // A height of zero or less, which comes from a minimum or maximum of zero or
                    // less, falls back to 16.
                    if (verticalRes <= 0)
                    {
                        verticalRes = 16;
                    }
                    
                    var horizRes = (verticalRes * aspect.Ratio).ToInt32();
                    result = new SizeI(horizRes, verticalRes);
                }
                    break;
                case ToleranceMode.PercentDifference:
                {
                    var thresh = threshold.Value;
                    // Rounds up to the next power of the factor; for example, min 240, factor 2
                    // and 1000 give 2^3, so 1920. Heights below the minimum give the
                    // minimum.
                    var power = Math.Ceiling(Math.Log(Math.Max(1.0, (double) verticalResolution / minVerticalResolution), thresh));
                    var res = minVerticalResolution * (float) Math.Pow((double) thresh, power);

                    // Constrain the value to the max value
                    var verticalRes = (Math.Min(maxVerticalResolution, res)).ToInt32();
                    // Width is worked out again from the capped height, so the aspect ratio still
                    // holds after clamping.
                    var horizRes = (verticalRes * aspect.Ratio).ToInt32();
                    result = new SizeI(horizRes, verticalRes);
                }
                    break;

                default:
                    // Any other mode is passed to Guard.ThrowUnexpected.
                    Guard.ThrowUnexpected(nameof(GetNearestResolution));
                    break;
            }

            // Ensure that the area is below the maximum area
            var scaled = result.ScaleToArea(maxPixelCount, out var scale);
            // A scale below 1 means the snapped size holds more pixels than maxPixelCount, so the
            // shrunk size is returned; any other scale keeps the snapped size unchanged.
            if (scale < 1.0f)
                return scaled;

            return result;
        }

        public IDispatcher MainThreadDispatcher => OblaRoContext.MainThreadDispatcher;
        /// <summary>
        /// The timeout is read from settings on each access, so a changed value applies to the next
        /// load that MediaBase.OnFirstReferenceAdded starts.
        /// </summary>
        public TimeSpan LoadTimeout => OblaRoContext.AppSettings.Presentation.MediaTimeout;
        public IAudiovisualProbe AudiovisualProbe => _audioVisualProbe.Value;
        public IImageProbe ImageProbe => _imageProbe.Value;
        public ITranscriptToolkit TranscriptToolkit => _transcriptToolkit.Value;
        public IMediaProvider MediaProvider => _mediaProvider.Value;
        public IFileManager FileManager => _fileManager.Value;
        public INavigationService NavigationService => _navigationService.Value;
        public ITiffRasterizer TiffRasterizer => _tiffRasterizer.Value;
        public IAppSettings AppSettings => OblaRoContext.AppSettings;
        public WorkOperation MediaLoadOp { get; }
        public IPdfToolkit PdfToolkit => _pdfToolkit.Value;

        public IAnnotationSerializer AnnotationSerializer => _annotationSerializer.Value;

    }
}
