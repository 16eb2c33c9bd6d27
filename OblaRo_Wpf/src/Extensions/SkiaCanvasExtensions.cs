// Stand-in for the Skia renderer's drawing of the drawing model (no such renderer ships with the
// program): a plain drawing of each drawing's outline with its fill and stroke colours, and of
// text, so captures and sticker previews show their shapes and labels. Images, media, effects,
// gradients and blend modes are not drawn.
using System.Linq;
using OblaRo.Drawing;
using OblaRo.Graphics.Text;
using OblaRo.Media;
using OblaRo.Spatial;
using SkiaSharp;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Extensions;

public static class SkiaCanvasExtensions
{
    /// <summary>
    /// Segments of a rounded shape's outline.
    /// </summary>
    private const int RoundedShapeSegments = 32;

    public static void SetMatrix(this SKCanvas canvas, IScaleTranslateMatrix matrix)
    {
        canvas.SetMatrix(ToSKMatrix(matrix));
    }

    public static void Clear(this SKCanvas canvas, Color color)
    {
        canvas.Clear(color.ToSKColor());
    }

    /// <summary>
    /// Draws the drawing and its visible children, each placed in its parent by its transform.
    /// </summary>
    public static void Draw(this SKCanvas canvas, CanvasDrawing drawing, SkiaDrawingParameters parameters)
    {
        if (!drawing.IsVisible)
            return;

        canvas.Save();
        canvas.Concat(ToSKMatrix(drawing.Transforms.ToParent));
        if (drawing is TextDrawing text)
            DrawText(canvas, text);
        else if (drawing.Shape != null)
            DrawShape(canvas, drawing);
        foreach (CanvasDrawing child in drawing.Children.ToList())
            canvas.Draw(child, parameters);
        canvas.Restore();
    }

    private static SKMatrix ToSKMatrix(IScaleTranslateMatrix matrix)
    {
        // Scales about the scale origin, then translates.
        Vector scale = matrix.Scale;
        Point origin = matrix.ScaleOrigin;
        Vector translate = matrix.Translate;
        return SKMatrix.CreateScaleTranslation(scale.X, scale.Y,
            origin.X - origin.X * scale.X + translate.X,
            origin.Y - origin.Y * scale.Y + translate.Y);
    }

    private static void DrawShape(SKCanvas canvas, CanvasDrawing drawing)
    {
        var points = drawing.ToOutline(RoundedShapeSegments).Points;
        if (points.Count < 2)
            return;

        using var path = new SKPath();
        path.AddPoly(points.Select(p => new SKPoint(p.X, p.Y)).ToArray(), close: points.Count > 2);

        if ((drawing.Style as FilledStyle)?.Fill?.PredominantColor is { } fill)
        {
            using var paint = new SKPaint { Color = fill.ToSKColor(), IsAntialias = true, Style = SKPaintStyle.Fill };
            canvas.DrawPath(path, paint);
        }

        var stroke = (drawing.Style as StrokedStyle)?.Stroke;
        if (stroke?.Brush?.PredominantColor is { } strokeColor && stroke.Thickness > 0)
        {
            using var paint = new SKPaint { Color = strokeColor.ToSKColor(), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke.Thickness };
            canvas.DrawPath(path, paint);
        }
    }

    private static void DrawText(SKCanvas canvas, TextDrawing text)
    {
        var format = text.Style.Format;
        if (string.IsNullOrEmpty(text.Text) || format is null || format.FontSize <= 0)
            return;

        var style = new SKFontStyle(
            format.FontVariant.HasFlag(FontVariant.Bold) ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            format.FontVariant.HasFlag(FontVariant.Italic) ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        using var typeface = SKTypeface.FromFamilyName(format.FontFamily, style);
        using var font = new SKFont(typeface, format.FontSize);
        using var paint = new SKPaint { Color = (text.Style.Fill?.PredominantColor ?? new Color(0xff, 0, 0, 0)).ToSKColor(), IsAntialias = true };
        var bounds = text.Shape.Bounds;
        // The text box's top is at the ascent above the first baseline (Skia's ascent is negative).
        var baseline = bounds.Top - font.Metrics.Ascent;
        var (align, x) = format.Alignment switch
        {
            TextAlign.Center => (SKTextAlign.Center, bounds.Left + bounds.Width / 2),
            TextAlign.Right => (SKTextAlign.Right, bounds.Right),
            _ => (SKTextAlign.Left, bounds.Left)
        };
        foreach (var line in text.Text.Replace("\r\n", "\n").Split('\n'))
        {
            canvas.DrawText(line, x, baseline, align, font, paint);
            baseline += font.Spacing;
        }
    }
}
