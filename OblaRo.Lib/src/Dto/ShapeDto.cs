/*
 * Converts shapes to and from a serialized form whose geometry is one Path string. For an Svg
 * shape, Path is the raw SVG data and ViewBox holds the bounds. For other shapes, Path is a
 * space-separated list of x,y points. Rectangles also keep a non-empty corner radius.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Dto
{
    public class ShapeDto : CreateableDto<Shape>
    {
        public ShapeDto()
        { }

        public ShapeDto(Shape shape) : base(shape)
        {
            if (shape is Rectangle rect && !rect.CornerRadius.IsEmpty)
                CornerRadius = Create(rect.CornerRadius);

            if (shape is Svg svg)
            {
                ViewBox = Create(svg.Bounds);
                Path = svg.Data;
            }
            else
            {
                // Each point is written in invariant culture with up to three decimals, so (1.5,
                // 2) and (0.12345, 3) give "1.5,2 0.123,3".
                Path = string.Join(" ", shape.Points.Select((p, i) => p.X.ToStringInvariant("0.###") + "," + p.Y.ToStringInvariant("0.###")));
            }
        }

        public override void CopyTo(Shape destination, bool deepCopy = false)
        {
            // Points are replaced only when Path parses as points; if it does not, the existing
            // points stay.
            if (Point.TryParseEach(Path, out IReadOnlyArray<Point> points))
                destination.SetPoints(points);

            if (destination is Rectangle rect && CornerRadius.TryGetValue(out Size cornerRadius))
                rect.CornerRadius = cornerRadius;

            if (destination is Svg svg)
            {
                svg.Data = Path;

                if (ViewBox.TryGetValue(out Extent viewBox))
                    svg.SetBounds(viewBox.Bounds);
            }
        }

        public override System.Type GetAssociatedType()
        {
            // Treats the type name TextShape as TextBoundary before the base class resolves the
            // type, and keeps the new name in Type.
            if (Type == "TextShape")
                Type = "TextBoundary";

            return base.GetAssociatedType();
        }

        public string Path { get; set; }
        public ValueDto<Size> CornerRadius { get; set; }
        public ValueDto<Extent> ViewBox { get; set; }
    }
}
