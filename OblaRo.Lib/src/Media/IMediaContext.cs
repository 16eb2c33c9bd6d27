/*
 * Shared services and settings that media objects draw on. These include sizing helpers, the
 * main-thread dispatcher, probes, file and media providers, and TIFF, PDF and transcript tools. It
 * also exposes navigation and the serializers, plus the load operation and load timeout.
 */
using System;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.Media;

public interface IMediaContext
{
    Size GetMediaSizeInPoints(Aspect aspect);
    SizeI GetNearestMediaResolution(SizeI pixelSize);
    /// <summary>
    /// Picks a resolution for a vertical target and aspect, bounded by minimum and maximum vertical
    /// resolution and a pixel-count cap, with a tolerance.
    /// </summary>
    SizeI GetNearestResolution(int verticalResolution, Aspect aspect, Tolerance threshold, int minVerticalResolution, int maxVerticalResolution, int maxPixelCount);

    IDispatcher MainThreadDispatcher { get; }
    IAppSettings AppSettings { get; }

    IAudiovisualProbe AudiovisualProbe { get; }
    IImageProbe ImageProbe { get; }

    IFileManager FileManager { get; }
    IMediaProvider MediaProvider { get; }

    ITiffRasterizer TiffRasterizer { get; }
    ITranscriptToolkit TranscriptToolkit { get; }
    IPdfToolkit PdfToolkit { get; }

    INavigationService NavigationService { get; }
    ISerializer PdfContentSerializer { get; }
    IAnnotationSerializer AnnotationSerializer { get; }

    WorkOperation MediaLoadOp { get; }
    TimeSpan LoadTimeout { get; }
}
