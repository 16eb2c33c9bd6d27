/*
 * Approximates an ellipse by sampling points on its boundary at equal angle steps and wrapping
 * them in a polygon; ToOutline is the zero-stroke case of ToFlattened.
 */
using OblaRo.Collections;

namespace OblaRo.Spatial
{
    public class Ellipse : RectangularShape<Ellipse>
    {

        public Ellipse() { }

        public Ellipse(float x, float y, float width, float height) : base(x, y, width, height)
        {

        }

        public Ellipse(Extent rect) : base(rect)
        {

        }

        public Polygon ToOutline(int segments) => ToFlattened(0, segments);

        public Polygon ToFlattened(float strokeThickness, int segments)
        {
            
            var list = new List<Point>();
            var angleStep = Constants.Tau / segments;

            var xCenter = Center.X;
            var yCenter = Center.Y;

            // Each radius grows by half the stroke thickness, so a 10-wide ellipse with a stroke
            // of 2 gets an x radius of 6.
            var xradius = (Width + strokeThickness) / 2;
            var yradius = (Height + strokeThickness) / 2;

            for (double i = 0; i < Constants.Tau; i += angleStep)
            {
                var x = xCenter + xradius * Math.Cos(i);
                // Subtracting the sine makes increasing angles move toward smaller Y values.
                var y = yCenter - yradius * Math.Sin(i);
                var point = new Point((float)x, (float)y);

                list.Add(point);
            }
            return new Polygon(list.ToReadOnly());
        }
    }
}
