using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Spatial;

namespace OblaRo.Extensions;

/// <summary>
/// Hit testing of drawn geometry.
/// </summary>
public static partial class WpfExtensions
{
    /// <summary>
    /// True when the area touches a hittable part of the geometry: its inside for the fill, mask
    /// and markup parts, its outline (drawn with the pen, or a one-unit line without one) for the
    /// stroke and outline parts.
    /// </summary>
    public static bool IsHit(this Geometry geometry, Pen? pen, Extent area, HittablePart parts)
    {
        var areaGeometry = new RectangleGeometry(area.ToRect());

        if ((parts & (HittablePart.Fill | HittablePart.Mask | HittablePart.Markup)) != 0
            && geometry.FillContainsWithDetail(areaGeometry) != IntersectionDetail.Empty)
        {
            return true;
        }

        return (parts & (HittablePart.Stroke | HittablePart.Outline)) != 0
            && geometry.StrokeContainsWithDetail(pen ?? new Pen(null, 1), areaGeometry) != IntersectionDetail.Empty;
    }
}
