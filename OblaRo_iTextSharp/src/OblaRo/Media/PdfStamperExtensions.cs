using iTextSharp.text.pdf;
using OblaRo.Drawing;
using PdfRectangle = iTextSharp.text.Rectangle;
using ShapeRectangle = OblaRo.Spatial.Rectangle;

namespace OblaRo.Media
{
    /// <summary>
    /// Writes a canvas drawing (an exhibit sticker: a filled, stroked, optionally rounded box with
    /// text children) onto a PDF page as a stamp annotation with the given /Name, so HasStamp and
    /// RemoveStamps find it again.
    /// </summary>
    public static class PdfStamperExtensions
    {
        /// <summary>
        /// Stickers are laid out on a page 792 units high, its width following the page's aspect
        /// (the image stamper's layout), with y growing downwards.
        /// </summary>
        private const float LayoutPageHeight = 792;

        public static void AddAnnotation(this PdfStamper stamper, CanvasDrawing drawing, string name, int pageNumber, PdfResources fonts)
        {
            var reader = stamper.Reader;
            var box = reader.GetPageSize(pageNumber);
            var rotation = ((reader.GetPageRotation(pageNumber) % 360) + 360) % 360;
            var shown = reader.GetPageSizeWithRotation(pageNumber);
            var s = shown.Height / LayoutPageHeight;

            // Layout units with y upwards (u, v) to page space: scale, then turn the shown page
            // back to the unrotated one, so the sticker reads upright as the page is shown.
            float[] m = rotation switch
            {
                90 => new[] { 0, s, -s, 0, box.Width, 0 },
                180 => new[] { -s, 0, 0, -s, box.Width, box.Height },
                270 => new[] { 0, -s, s, 0, 0, box.Height },
                _ => new[] { s, 0, 0, s, 0, 0 }
            };
            m[4] += box.Left;
            m[5] += box.Bottom;

            var b = drawing.Bounds;
            var corners = new[] { (b.Left, b.Top), (b.Right, b.Top), (b.Left, b.Bottom), (b.Right, b.Bottom) }
                .Select(c => (X: m[0] * c.Item1 + m[2] * (LayoutPageHeight - c.Item2) + m[4],
                              Y: m[1] * c.Item1 + m[3] * (LayoutPageHeight - c.Item2) + m[5]))
                .ToArray();
            var rect = new PdfRectangle(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));

            var appearance = PdfAppearance.CreateAppearance(stamper.Writer, rect.Width, rect.Height);
            appearance.BoundingBox = rect;
            appearance.ConcatCtm(m[0], m[1], m[2], m[3], m[4], m[5]);

            DrawBox(appearance, drawing, b);
            foreach (var text in drawing.Descendants.OfType<TextDrawing>().Where(t => t.IsVisible && !string.IsNullOrEmpty(t.Text)))
                DrawText(appearance, text, fonts);

            var annotation = PdfAnnotation.CreateStamp(stamper.Writer, rect, null, name);
            annotation.Flags = PdfAnnotation.FLAGS_PRINT;
            annotation.SetAppearance(PdfAnnotation.AppearanceNormal, appearance);
            stamper.AddAnnotation(annotation, pageNumber);
        }

        private static void DrawBox(PdfContentByte cb, CanvasDrawing drawing, Spatial.Extent b)
        {
            var fill = (drawing.Style as FilledStyle)?.Fill?.PredominantColor;
            var stroke = (drawing.Style as StrokedStyle)?.Stroke;
            var strokeColor = stroke?.Brush?.PredominantColor;
            var hasStroke = strokeColor.HasValue && stroke!.Thickness > 0;
            if (!fill.HasValue && !hasStroke)
                return;

            cb.SaveState();
            var state = new PdfGState();
            if (fill is { } f)
            {
                cb.SetRgbColorFill(f.R, f.G, f.B);
                state.FillOpacity = f.A / 255f;
            }
            if (hasStroke)
            {
                var c = strokeColor!.Value;
                cb.SetRgbColorStroke(c.R, c.G, c.B);
                cb.SetLineWidth(stroke!.Thickness);
                state.StrokeOpacity = c.A / 255f;
            }
            cb.SetGState(state);

            var radius = drawing.Shape is ShapeRectangle r ? r.CornerRadius.Width : 0;
            cb.RoundRectangle(b.Left, LayoutPageHeight - b.Bottom, b.Width, b.Height, radius);
            if (fill.HasValue && hasStroke) cb.FillStroke();
            else if (fill.HasValue) cb.Fill();
            else cb.Stroke();
            cb.RestoreState();
        }

        private static void DrawText(PdfContentByte cb, TextDrawing text, PdfResources fonts)
        {
            var format = text.Style.Format;
            if (format is null || format.FontSize <= 0)
                return;

            var font = fonts.GetFont(format.FontFamily, format.FontVariant);
            var color = text.Style.Fill?.PredominantColor ?? new Color(0xff, 0, 0, 0);
            // The label's box, where the sticker's layout places it.
            var b = text.Layout is PositionedLayout p ? text.Bounds.Translate(new Spatial.Vector(p.X, p.Y)) : text.Bounds;
            // The text box's top is at the ascent above the baseline.
            var baseline = LayoutPageHeight - b.Top - font.GetFontDescriptor(BaseFont.ASCENT, format.FontSize);
            var (align, x) = format.Alignment switch
            {
                Graphics.Text.TextAlign.Center => (PdfContentByte.ALIGN_CENTER, b.Left + b.Width / 2),
                Graphics.Text.TextAlign.Right => (PdfContentByte.ALIGN_RIGHT, b.Right),
                _ => (PdfContentByte.ALIGN_LEFT, b.Left)
            };

            cb.SaveState();
            cb.SetGState(new PdfGState { FillOpacity = color.A / 255f });
            cb.BeginText();
            cb.SetFontAndSize(font, format.FontSize);
            cb.SetRgbColorFill(color.R, color.G, color.B);
            cb.ShowTextAligned(align, text.Text, x, baseline, 0);
            cb.EndText();
            cb.RestoreState();
        }
    }
}
