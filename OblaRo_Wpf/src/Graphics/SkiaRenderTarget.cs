// Stand-in for the Skia renderer base the WPF renderers derive from (no such renderer ships with
// the program): only the members the WPF renderers call or override.
using System.Collections.Generic;
using System.IO;
using OblaRo.Media;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Graphics;

/// <summary>
/// A Skia render target whose surface a subclass creates; the surface is made again when the
/// frame size changes.
/// </summary>
public abstract class SkiaRenderTarget : ISkiaRenderTarget
{
    private SizeI _surfaceSize;

    public SKSurface? Surface { get; private set; }

    public virtual bool BeginRender(SizeI dimensions)
    {
        if (dimensions.IsEmpty)
            return false;

        if (Surface == null || !_surfaceSize.Equals(dimensions))
        {
            Surface?.Dispose();
            Surface = CreateSurface(new SKImageInfo(dimensions.Width, dimensions.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            _surfaceSize = dimensions;
        }

        return Surface != null;
    }

    public virtual void EndRender(IEnumerable<ExtentI> dirty)
    {
        Surface?.Canvas.Flush();
    }

    protected abstract SKSurface CreateSurface(SKImageInfo info);

    public void EncodeAsImage(Stream destination, ImageEncoding encoding = ImageEncoding.Png)
    {
        if (Surface == null)
            return;

        using SKImage image = Surface.Snapshot();
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        data.SaveTo(destination);
    }
}
