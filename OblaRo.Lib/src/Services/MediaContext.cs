/*
 * Supplies media services and sizing rules to the rest of the application from one shared
 * instance. Each service arrives wrapped in Lazy, so none is built until its property is first
 * read. The audiovisual probe is assembled here from the current probe settings. The size methods
 * turn the presentation settings into a media size in points and into a rendering resolution: a
 * requested height is rounded up to a step of the threshold, capped, and then shrunk to fit a
 * maximum pixel count.
 */
#region

using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

#endregion

namespace OblaRo.Services;

/// <summary>
/// Represents a context for searching for and importing media.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMediaContext))]
public class MediaContext : ContextBase, IMediaContext
{
    #region Fields

    /// <summary>
    /// These are held as Lazy so that creating this context does not create the services; each
    /// Value is resolved on first access through the matching property.
    /// </summary>
    private readonly Lazy<IPdfRasterizer> _pdfRasterizer;
    private readonly Lazy<IPdfBuilder> _pdfBuilder;
    private readonly Lazy<ITiffRasterizer> _tiffRasterizer;
    private readonly Lazy<IFileManager> _fileManager;
    private readonly Lazy<IMediaProvider> _mediaProvider;
    private readonly Lazy<INavigationService> _navigationService;
    private readonly Lazy<IDesignationHelper> _designationHelper;
    private readonly Lazy<IAudiovisualProbe> _audioVisualProbe;
    private readonly Lazy<IImageProbe> _imageProbe;

    #endregion

    #region Instantiation

    /// <summary>
    /// Instantiates a new media context.
    /// </summary>
    /// <param name="workList">The work list.</param>
    /// <param name="pdfRasterizer">The PDF rasterizer.</param>
    /// <param name="pdfBuilder">The PDF builder.</param>
    /// <param name="tiffRasterizer">The TIFF rasterizer.</param>
    /// <param name="fileManager">The file manager.</param>
    /// <param name="mediaProvider">The media provider.</param>
    /// <param name="navigationService">The navigation service.</param>
    /// <param name="designationHelper">The designation helper.</param>
    /// <param name="audioVisualProbeFactory">A factory used to create the audiovisual probe.</param>
    /// <param name="imageProbe">The image probe.</param>
    /// <param name="oblaRoContext">The context.</param>
    public MediaContext(IWorkList workList,
        Lazy<IPdfRasterizer> pdfRasterizer,
        Lazy<IPdfBuilder> pdfBuilder,
        Lazy<ITiffRasterizer> tiffRasterizer,
        Lazy<IFileManager> fileManager,
        Lazy<IMediaProvider> mediaProvider,
        Lazy<INavigationService> navigationService,
        Lazy<IDesignationHelper> designationHelper,
        Func<FFprobeSettings, IAudiovisualProbe> audioVisualProbeFactory,
        Lazy<IImageProbe> imageProbe,
        IOblaRoContext oblaRoContext)
        : base(oblaRoContext)
    {
        _mediaProvider = mediaProvider;
        _fileManager = fileManager;
        _pdfRasterizer = pdfRasterizer;
        _pdfBuilder = pdfBuilder;
        _tiffRasterizer = tiffRasterizer;
        _navigationService = navigationService;
        _designationHelper = designationHelper;
        _imageProbe = imageProbe;
        // The settings are read when AudiovisualProbe is first accessed, not at construction, and
        // that first probe is then kept, so later changes to the probe settings do not reach it.
        _audioVisualProbe = new Lazy<IAudiovisualProbe>(() =>
            {
                var settings = OblaRoContext.AppSettings.AudiovisualSettings.ProbeSettings
                    as FFprobeSettings;
                // The as cast yields null both when no probe settings are set and when they are of
                // another type, so either case falls back to a fresh FFprobeSettings with its
                // defaults.
                if (settings is null)
                {
                    settings = new FFprobeSettings();
                    settings.SetDefaults();
                }
                return audioVisualProbeFactory(settings);
            }
        );
        // Created once here with the given work list, so every caller of MediaLoadOp shares the
        // same operation.
        MediaLoadOp = new WorkOperation("Load media from file", workList);
    }

    #endregion

    #region Dependencies

    /// <summary>
    /// Gets the main thread dispatcher.
    /// </summary>
    public IDispatcher MainThreadDispatcher =>
        OblaRoContext.MainThreadDispatcher;

    /// <inheritdoc />
    public TimeSpan LoadTimeout =>
        OblaRoContext.AppSettings.PresentationSettings.MediaTimeout;

    /// <inheritdoc />
    public IAudiovisualProbe AudiovisualProbe =>
        _audioVisualProbe.Value;

    /// <inheritdoc />
    public IImageProbe ImageProbe =>
        _imageProbe.Value;

    /// <inheritdoc />
    public IDesignationHelper DesignationHelper =>
        _designationHelper.Value;

    /// <inheritdoc />
    public IMediaProvider MediaProvider =>
        _mediaProvider.Value;

    /// <inheritdoc />
    public IFileManager FileManager =>
        _fileManager.Value;

    /// <inheritdoc />
    public INavigationService NavigationService =>
        _navigationService.Value;

    /// <inheritdoc />
    public IPdfRasterizer PdfRasterizer =>
        _pdfRasterizer.Value;

    /// <inheritdoc />
    public IPdfBuilder PdfBuilder =>
        _pdfBuilder.Value;

    /// <inheritdoc />
    public ITiffRasterizer TiffRasterizer =>
        _tiffRasterizer.Value;

    /// <summary>
    /// Gets the application settings.
    /// </summary>
    public IAppSettings AppSettings =>
        OblaRoContext.AppSettings;

    #endregion

    /// <inheritdoc />
    public WorkOperation MediaLoadOp { get; }

    public Size GetMediaSizeInPoints(Aspect aspect)
    {
        // The configured media height fixes the height and the width follows from the aspect; for
        // example, a height of 540 with a 16:9 ratio gives 960 by 540 points.
        var size = OblaRoContext.AppSettings.PresentationSettings.MediaHeight;
        return new Size(size * aspect.Ratio, size);
    }

    /// <inheritdoc />
    public SizeI GetNearestMediaResolution(SizeI pixelSize) =>
        GetNearestResolution(pixelSize.Height, pixelSize.Aspect,
            AppSettings.PresentationSettings.ResolutionChangeThreshold,
            AppSettings.PresentationSettings.MinVerticalResolution, int.MaxValue,
            AppSettings.PresentationSettings.MediaMaxPixelCount);

    /// <inheritdoc />
    public SizeI GetNearestResolution(int verticalResolution, Aspect aspect, Tolerance threshold,
        int minVerticalResolution,
        int maxVerticalResolution, int maxPixelCount)
    {
        // This is a fallback at the requested height, and both tolerance branches replace it.
        var horizontalResolution = (aspect.Ratio * verticalResolution).ToInt32();
        var size = new SizeI(horizontalResolution, verticalResolution);

        switch (threshold.Mode)
        {
            case ToleranceMode.AbsoluteDifference:
            {
                var expansionFactor = threshold.Value;

                // Rounds the height above the minimum up to whole steps of the threshold value.
                // With a minimum of 480, a step of 120 and a request of 1000, 520 / 120 = 4.33
                // becomes 5 steps, which adds 600 pixels to reach 1080. Requests at or below the
                // minimum take 0 steps and get the minimum itself.
                var tilesAdded =
                    Math.Ceiling((float)Math.Max(0,
                        verticalResolution - minVerticalResolution) /
                        expansionFactor);
                var pixelsAdded = tilesAdded * expansionFactor;

                var modestResolution = minVerticalResolution + pixelsAdded;

                // The cap applies after rounding, so a capped height can fall between steps.
                var vr = Math.Min(maxVerticalResolution, modestResolution).ToInt32();

                // A zero or negative minimum with no added steps would otherwise give an empty
                // size.
                if (vr <= 0)
                    vr = 16;

                var hr = (vr * aspect.Ratio).ToInt32();

                size = new SizeI(hr, vr);
                break;
            }
            case ToleranceMode.PercentDifference:
            {
                var expansionFactor = threshold.Value;
                // Counts how many times the minimum must be multiplied by the threshold value to
                // reach the request. With a minimum of 480, a factor of 1.5 and a request of 1000,
                // log base 1.5 of 2.08 is about 1.81, which rounds up to 2 steps, giving 480 ×
                // 2.25 = 1080.
                var log = Math.Log((double)verticalResolution / minVerticalResolution, expansionFactor);
                // Requests below the minimum give a negative logarithm, clamped here to 0 steps so
                // the result is the minimum.
                var tilesAdded = Math.Max(0, Math.Ceiling(log));
                var pixelsAdded = minVerticalResolution * Math.Pow(expansionFactor, tilesAdded);

                var modestResolution = pixelsAdded;

                var vr = Math.Min(maxVerticalResolution, modestResolution).ToInt32();
                var hr = (vr * aspect.Ratio).ToInt32();

                size = new SizeI(hr, vr);
                break;
            }
            default:
                // Reached only for a tolerance mode other than the two handled above.
                Guard.ThrowUnexpected(nameof(GetNearestResolution));
                break;
        }

        // The pixel budget overrides the stepped height: the scaled size is used only when the
        // factor is below 1, so a size already within maxPixelCount is returned as computed and
        // never enlarged here.
        var modest = size.ScaleToArea(maxPixelCount, out var factor);

        return factor < 1 ? modest : size;
    }
}
