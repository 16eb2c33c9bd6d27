namespace OblaRo.Services;

/// <summary>
/// A buffered canvas renderer that draws the canvas through Skia.
/// </summary>
public interface ISkiaCanvasRenderer : IBufferedCanvasRenderer
{
}

/// <summary>
/// The canvas renderer of the image stamper, which captures the stamped page as an image.
/// </summary>
public interface IImageStamperCanvasRenderer : IBufferedCanvasRenderer
{
}
