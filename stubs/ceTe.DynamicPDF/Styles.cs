// Stand-in for DynamicPDF (ceTe.DynamicPDF, not served by the package registry).
using iTextSharp.text;

namespace ceTe.DynamicPDF
{
    /// <summary>A colour of page elements.</summary>
    public abstract class Color
    {
        internal abstract BaseColor ToBaseColor();
    }

    /// <summary>A colour of red, green and blue parts, each 0 to 255.</summary>
    public class RgbColor : Color
    {
        public RgbColor(byte red, byte green, byte blue)
        {
            R = red;
            G = green;
            B = blue;
        }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public static RgbColor Black { get; } = new RgbColor(0, 0, 0);
        public static RgbColor White { get; } = new RgbColor(255, 255, 255);
        public static RgbColor Gray { get; } = new RgbColor(128, 128, 128);
        public static RgbColor DimGray { get; } = new RgbColor(105, 105, 105);
        public static RgbColor Blue { get; } = new RgbColor(0, 0, 255);
        public static RgbColor Yellow { get; } = new RgbColor(255, 255, 0);

        internal override BaseColor ToBaseColor() => new BaseColor(R, G, B);
    }

    /// <summary>Horizontal alignment of text.</summary>
    public enum TextAlign
    {
        Left,
        Center,
        Right,
        Justify,
    }

    /// <summary>Vertical alignment of text in its box; Middle is Center.</summary>
    public enum VAlign
    {
        Top,
        Center,
        Bottom,
        Middle = Center,
    }

    /// <summary>How lines are drawn.</summary>
    public enum LineStyle
    {
        None,
        Solid,
    }
}
