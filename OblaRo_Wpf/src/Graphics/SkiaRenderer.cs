// Stand-in for the Skia renderer base the WPF renderers derive from (no such renderer ships with
// the program): it lays the drawing tree out and draws each drawing's outline with its fill and
// stroke colours into the target's surface, whenever the tree changed since its last frame.
// Media, text, effects and blend modes are not drawn.
using System.Linq;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Graphics;

public class SkiaRenderer : Renderer
{
    private SizeI _lastResolution;

    protected SkiaRenderer(ISkiaRenderTarget target)
        : this(target, SynchronousDispatcher.Default)
    { }

    protected SkiaRenderer(ISkiaRenderTarget target, IDispatcher dispatcher)
        : base(target, dispatcher)
    { }

    public new ISkiaRenderTarget Target => (ISkiaRenderTarget)base.Target;

    public override void Render(ICanvas canvas)
    {
        Render(canvas, canvas.CanvasContext);
    }

    public override void Render(IDrawing drawing, ICanvasContext canvasContext)
    {
        SizeI resolution = canvasContext.Resolution;
        // A frame is drawn only when the tree changed or the output size did.
        if (drawing.IsRenderValid(RendererId) && resolution.Equals(_lastResolution))
            return;

        ISkiaRenderTarget target = Target;
        if (!target.BeginRender(resolution))
            return;

        try
        {
            SKCanvas skCanvas = target.Surface!.Canvas;
            skCanvas.ResetMatrix();
            skCanvas.Clear(SKColors.Transparent);
            Draw(skCanvas, drawing);
            _lastResolution = resolution;
        }
        finally
        {
            target.EndRender(new[] { new ExtentI(resolution) });
        }
    }

    private void Draw(SKCanvas canvas, IDrawing drawing)
    {
        // A parent is laid out before its children, which take its transform.
        if (!drawing.IsLayoutValid() && !drawing.ValidateLayout())
            return;

        if (drawing.Shape is { } shape && drawing.Style is Style style && shape.Points.Count > 1)
        {
            var points = drawing.LayoutTransform.Transform(shape.Points);
            using var path = new SKPath();
            path.AddPoly(points.Select(p => new SKPoint(p.X, p.Y)).ToArray(), close: points.Count > 2);
            byte alpha = (byte)(255 * style.Opacity);

            if (style.Fill?.PredominantColor is { } fill)
            {
                using var paint = new SKPaint { Color = fill.ToSKColor().WithAlpha((byte)(fill.A * alpha / 255)), IsAntialias = true, Style = SKPaintStyle.Fill };
                canvas.DrawPath(path, paint);
            }

            if (style.Stroke is { Thickness: > 0 } stroke && stroke.Brush?.PredominantColor is { } strokeColor)
            {
                using var paint = new SKPaint { Color = strokeColor.ToSKColor().WithAlpha((byte)(strokeColor.A * alpha / 255)), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke.Thickness };
                canvas.DrawPath(path, paint);
            }
        }

        foreach (IDrawing child in drawing.Children)
            Draw(canvas, child);

        drawing.ValidateRender(RendererId);
    }
}
