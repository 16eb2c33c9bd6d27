using System.Linq;
using System.Windows.Media;
using OblaRo.Drawing;
using Brush = OblaRo.Drawing.Brush;
using Color = OblaRo.Drawing.Color;
using LinearGradientBrush = OblaRo.Drawing.LinearGradientBrush;
using SolidColorBrush = OblaRo.Drawing.SolidColorBrush;
using Stroke = OblaRo.Drawing.Stroke;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfGradientStop = System.Windows.Media.GradientStop;
using WpfLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Extensions;

/// <summary>
/// Colours, colour brushes and strokes.
/// </summary>
public static partial class WpfExtensions
{
    public static WpfColor ToWpfColor(this Color color) => WpfColor.FromArgb(color.A, color.R, color.G, color.B);

    public static Color ToOblaRoColor(this WpfColor color) => new(color.A, color.R, color.G, color.B);

    /// <summary>
    /// A frozen WPF brush of the brush's colour.
    /// </summary>
    public static WpfSolidColorBrush ToWpfBrush(this SolidColorBrush brush)
    {
        var result = new WpfSolidColorBrush(brush.Color.ToWpfColor());
        result.Freeze();
        return result;
    }

    /// <summary>
    /// The gradient's begin and end are relative to the painted bounds, as are WPF's defaults.
    /// </summary>
    public static WpfLinearGradientBrush ToWpfBrush(this LinearGradientBrush brush)
    {
        var stops = new GradientStopCollection(
            brush.Stops.Select(s => new WpfGradientStop(s.Color.ToWpfColor(), s.Offset)));
        var result = new WpfLinearGradientBrush(stops,
            brush.GradientBegin.ToWpfPoint(), brush.GradientEnd.ToWpfPoint());
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Colour brushes convert here; media brushes need their media, which the media provider
    /// holds, so they and unknown brushes give null.
    /// </summary>
    public static WpfBrush? ToWpfBrush(this Brush? brush) => brush switch
    {
        SolidColorBrush solid => solid.ToWpfBrush(),
        LinearGradientBrush linear => linear.ToWpfBrush(),
        _ => null,
    };

    /// <summary>
    /// A frozen pen of the stroke's brush, thickness and joint style; null for no stroke or a
    /// stroke without a colour brush.
    /// </summary>
    public static Pen? ToWpfPen(this Stroke? stroke)
    {
        if (stroke?.Brush.ToWpfBrush() is not { } brush)
            return null;

        var pen = new Pen(brush, stroke.Thickness)
        {
            LineJoin = stroke.JointStyle.ToWpfPenLineJoin(),
            StartLineCap = stroke.JointStyle.ToWpfPenLineCap(),
            EndLineCap = stroke.JointStyle.ToWpfPenLineCap(),
        };
        pen.Freeze();
        return pen;
    }

    public static PenLineJoin ToWpfPenLineJoin(this StrokeJointStyle style) =>
        style == StrokeJointStyle.Rounded ? PenLineJoin.Round : PenLineJoin.Miter;

    /// <summary>
    /// Line ends follow the joints: rounded strokes get rounded ends, angled ones flat ends.
    /// </summary>
    public static PenLineCap ToWpfPenLineCap(this StrokeJointStyle style) =>
        style == StrokeJointStyle.Rounded ? PenLineCap.Round : PenLineCap.Flat;

    /// <summary>
    /// The pixel size of the bitmap a tile brush paints; empty for other brushes or sources.
    /// </summary>
    public static Spatial.SizeI GetSourceSize(this TileBrush? brush) =>
        (brush as ImageBrush)?.ImageSource is System.Windows.Media.Imaging.BitmapSource bitmap
            ? new Spatial.SizeI(bitmap.PixelWidth, bitmap.PixelHeight)
            : new Spatial.SizeI();
}
