/*
 * A concrete rectangle built on RectangleBase. Its constructors pass position and size to the
 * base, and the Extent overload unpacks X, Y, Width and Height.
 */
namespace OblaRo.Spatial
{
    /// <summary>
    /// A general-purpose shape with four right angle corners.
    /// </summary>
    public class Rectangle : RectangleBase<Rectangle>
    {
        public Rectangle() : base() { }

        public Rectangle(float x, float y, float width, float height) : base(x, y, width, height) { }

        public Rectangle(Extent bounds) : this(bounds.X, bounds.Y, bounds.Width, bounds.Height) { }

        /// <summary>
        /// Only a size is given, so the rectangle is placed at the origin (0,0).
        /// </summary>
        public Rectangle(Size s) : base(Point.Origin, s) { }

        public Rectangle(Point p, Size s) : base(p, s) { }
    }
}
