using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using OblaRo.Graphics.Text;
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Extensions;

/// <summary>
/// Text formats.
/// </summary>
public static partial class WpfExtensions
{
    public static FontFamily ToFontFamily(this ITextFormat format) => new(format.FontFamily);

    /// <summary>
    /// WPF takes OpenType weights 1 to 999, so the core's extra black (1000) becomes 999.
    /// </summary>
    public static FontWeight ToFontWeight(this TextWeight weight) =>
        FontWeight.FromOpenTypeWeight(Math.Max(1, Math.Min(999, (int)weight)));

    public static FontStyle ToFontStyle(this ITextFormat format) =>
        format.IsItalic ? FontStyles.Italic : FontStyles.Normal;

    public static TextAlignment ToTextAlignment(this TextAlign alignment) => alignment switch
    {
        TextAlign.Center => TextAlignment.Center,
        TextAlign.Right => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    public static Typeface ToTypeface(this ITextFormat format) =>
        new(format.ToFontFamily(), format.ToFontStyle(), format.Weight.ToFontWeight(), FontStretches.Normal);

    /// <summary>
    /// Text laid out in the format, black unless a brush is given.
    /// </summary>
    public static FormattedText FormatText(this ITextFormat format, string text, double pixelsPerDip) =>
        format.FormatText(text, Brushes.Black, pixelsPerDip);

    /// <summary>
    /// Text laid out in the format's font, size, alignment and decorations (underline,
    /// strike-through), painted with the brush.
    /// </summary>
    public static FormattedText FormatText(this ITextFormat format, string text, Brush foreground, double pixelsPerDip)
    {
        var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, format.ToTypeface(), Math.Max(format.FontSize, 0.001),
            foreground, pixelsPerDip)
        {
            TextAlignment = format.Alignment.ToTextAlignment(),
        };

        var decorations = new TextDecorationCollection();
        if (format.IsUnderlined)
            decorations.Add(TextDecorations.Underline);
        if (format.IsStrikeThrough)
            decorations.Add(TextDecorations.Strikethrough);
        if (decorations.Count > 0)
            formatted.SetTextDecorations(decorations);

        return formatted;
    }

    /// <summary>
    /// The text measured in the format at its natural size.
    /// </summary>
    public static WpfTextMetrics GetTextMetrics(this ITextFormat format, string text, double pixelsPerDip) =>
        new(text, format, pixelsPerDip);

    /// <summary>
    /// The boundary's text laid out in its bounds: scaled to fill them, or at natural size from
    /// their top-left when the bounds are empty.
    /// </summary>
    public static WpfTextMetrics GetTextMetrics(this TextBoundary shape, Visual? visual = null)
    {
        var pixelsPerDip = PixelsPerDipOf(visual);
        var bounds = shape.Bounds;
        return bounds.IsEmpty
            ? new WpfTextMetrics(shape.Text, shape.Format, bounds.TopLeft, pixelsPerDip)
            : new WpfTextMetrics(shape.Text, shape.Format, bounds.TopLeft, bounds.Size, pixelsPerDip);
    }

    /// <summary>
    /// The boundary's text from its top-left at a fixed scale, so the bounds follow the text.
    /// </summary>
    public static WpfTextMetrics GetTextMetrics(this TextBoundary shape, Spatial.Vector scale, Visual? visual = null) =>
        new(shape.Text, shape.Format, shape.Bounds.TopLeft, scale, PixelsPerDipOf(visual));

    static double PixelsPerDipOf(Visual? visual) => visual?.GetPixelsPerDip() ?? 1d;
}
