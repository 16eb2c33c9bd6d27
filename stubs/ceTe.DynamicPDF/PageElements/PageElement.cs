// Stand-in for DynamicPDF (ceTe.DynamicPDF, not served by the package registry).
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text.pdf;

namespace ceTe.DynamicPDF.PageElements
{
    /// <summary>An element drawn on a page.</summary>
    public abstract class PageElement
    {
        internal abstract void Draw(DrawContext context);

        /// <summary>Gets the height the element takes when placed in a table cell <paramref name="width"/> wide.</summary>
        internal virtual float MeasureHeight(float width) => 0;
    }

    /// <summary>An element placed at a position, with a size.</summary>
    public abstract class RotatingPageElement : PageElement
    {
        protected RotatingPageElement(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        internal override float MeasureHeight(float width) => Y + Height;
    }

    /// <summary>Draws lines of text, and breaks text into lines that fit a width.</summary>
    internal static class TextLayout
    {
        public static float Leading(float fontSize) => fontSize * 1.2f;

        /// <summary>Breaks <paramref name="text"/> at its line breaks and between words, so each line fits <paramref name="width"/>.</summary>
        public static IReadOnlyList<string> Wrap(string text, Font font, float fontSize, float width)
        {
            var lines = new List<string>();
            foreach (var paragraph in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && font.WidthOf(candidate, fontSize) > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }

                    // A word longer than the width is broken between letters.
                    while (line.Length > 1 && font.WidthOf(line, fontSize) > width)
                    {
                        var fit = line.Length - 1;
                        while (fit > 1 && font.WidthOf(line.Substring(0, fit), fontSize) > width)
                            fit--;
                        lines.Add(line.Substring(0, fit));
                        line = line.Substring(fit);
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>Draws lines from the top of a box <paramref name="width"/> wide at (x, top), in element coordinates.</summary>
        public static void DrawLines(DrawContext context, IReadOnlyList<string> lines, Font font, float fontSize, Color color, TextAlign align, float x, float top, float width)
        {
            var content = context.Content;
            content.SaveState();
            content.BeginText();
            content.SetFontAndSize(font.BaseFont, fontSize);
            content.SetColorFill((color ?? RgbColor.Black).ToBaseColor());
            var baseline = top + font.AscentOf(fontSize);
            foreach (var line in lines)
            {
                float left;
                switch (align)
                {
                    case TextAlign.Center: left = x + (width - font.WidthOf(line, fontSize)) / 2; break;
                    case TextAlign.Right: left = x + width - font.WidthOf(line, fontSize); break;
                    default: left = x; break;
                }
                content.ShowTextAligned(PdfContentByte.ALIGN_LEFT, line, context.PdfX(left), context.PdfY(baseline), 0);
                baseline += Leading(fontSize);
            }
            content.EndText();
            content.RestoreState();
        }

        /// <summary>Gets the height of <paramref name="lineCount"/> lines.</summary>
        public static float HeightOf(int lineCount, Font font, float fontSize) =>
            lineCount == 0 ? 0 : font.AscentOf(fontSize) + font.DescentOf(fontSize) + (lineCount - 1) * Leading(fontSize);
    }

    /// <summary>Strokes and fills shapes.</summary>
    internal static class Shapes
    {
        /// <summary>Sets the stroke of a line; false when the line is not drawn.</summary>
        public static bool SetStroke(PdfContentByte content, Color color, float width, LineStyle style)
        {
            if (style == LineStyle.None || width <= 0 || color is null)
                return false;
            content.SetColorStroke(color.ToBaseColor());
            content.SetLineWidth(width);
            return true;
        }

        public static float Max(IEnumerable<float> values) => values.DefaultIfEmpty(0).Max();
    }
}
