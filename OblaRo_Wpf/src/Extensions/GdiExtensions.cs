/*
 * Converts the project's colors and brushes into System.Drawing colors and brushes for GDI+
 * drawing. Solid brushes map one to one, while linear gradients keep only their outermost stops
 * and need explicit start and end points.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Spatial;
using System.Linq;

namespace OblaRo.Extensions;

public static class GdiExtensions
{
	public static System.Drawing.Brush? ToGdiBrush(this Brush brush, OblaRo.Spatial.Point? gradientBegin, OblaRo.Spatial.Point? gradientEnd)
	{
		switch (brush)
		{
			case SolidColorBrush sb:
				return sb.ToGdiBrush();

			// A gradient without both points, or any other brush type, yields null.
			case LinearGradientBrush lb when gradientBegin.HasValue && gradientEnd.HasValue:
				return lb.ToGdiBrush(gradientBegin.Value, gradientEnd.Value);
		}

		return null;
	}
	
	public static System.Drawing.Color ToGdiColor(this OblaRo.Drawing.Color color)
	{
		return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
	}

	private static System.Drawing.SolidBrush ToGdiBrush(this OblaRo.Drawing.Color color)
	{
		return new(color.ToGdiColor());
	}

    public static System.Drawing.Brush? ToGdiBrush(this SolidColorBrush brush)
    {
        return brush?.Color.ToGdiBrush();
    }

    public static System.Drawing.Brush? ToGdiBrush(this LinearGradientBrush brush, OblaRo.Spatial.Point begin, OblaRo.Spatial.Point end)
    {
        // Sorting by offset makes First and Last the ends of the gradient, and middle stops are
        // dropped. For example, stops at 0.5, 0 and 1 give a two-color gradient from the 0 stop to
        // the 1 stop.
        OblaRo.Collections.IReadOnlyArray<GradientStop> stops = brush.Stops.ReadOnly.OrderBy(r => r.Offset).ToReadOnly();
        if (stops.Count == 1)
            return stops[0].Color.ToGdiBrush();

        if (stops.Count == 0)
            return null;

        return new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Point(begin.X.ToInt32(), begin.Y.ToInt32()), new System.Drawing.Point(end.X.ToInt32(), end.Y.ToInt32()), stops.First().Color.ToGdiColor(), stops.Last().Color.ToGdiColor());
    }
}
