/*
 * Supplies media sizing helpers along with the probes, rasterizers, PDF builder, settings and
 * dispatcher that media code needs, plus a load operation and a load timeout.
 */
using System;
using OblaRo.IO.Export;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IMediaContext
{
    Size GetMediaSizeInPoints(Aspect aspect);
    SizeI GetNearestMediaResolution(SizeI pixelSize);
    /// <summary>
    /// Picks a resolution for the requested height and aspect, bounded by a minimum and maximum
    /// height and a maximum pixel count, with a Tolerance threshold.
    /// </summary>
    SizeI GetNearestResolution(int verticalResolution, Aspect aspect, Tolerance threshold, int minVerticalResolution, int maxVerticalResolution, int maxPixelCount);

    IDispatcher MainThreadDispatcher { get; }
    IAppSettings AppSettings { get; }
    IAudiovisualProbe AudiovisualProbe { get; }
    IImageProbe ImageProbe { get; }
    IFileManager FileManager { get; }
    IMediaProvider MediaProvider { get; }
    IPdfRasterizer PdfRasterizer { get; }
    IPdfBuilder PdfBuilder { get; }
    ITiffRasterizer TiffRasterizer { get; }
    IDesignationHelper DesignationHelper { get; }
    INavigationService NavigationService { get; }
    WorkOperation MediaLoadOp { get; }
    TimeSpan LoadTimeout { get; }
}
