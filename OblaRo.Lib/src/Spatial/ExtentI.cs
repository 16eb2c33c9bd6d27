using OblaRo.Collections;

namespace OblaRo.Spatial
{
    /// <summary>
    /// Represents an integer-based rectangle in mathematical space for 2D computational geometry.
    /// </summary>
    public readonly struct ExtentI : IEquivalence, IEquatable<ExtentI>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExtentI"/> struct.
        /// </summary>
        /// <param name="extent">The extent.</param>
        public ExtentI(ExtentI extent) : this(extent.X, extent.Y, extent.Width, extent.Height)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtentI"/> struct.
        /// </summary>
        /// <param name="size">The size.</param>
        public ExtentI(SizeI size)
            : this(new PointI(0, 0), size)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtentI"/> struct.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        public ExtentI(int width, int height)
            : this(0, 0, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtentI"/> struct.
        /// </summary>
        /// <param name="point">The point.</param>
        /// <param name="size">The size.</param>
        public ExtentI(PointI point, SizeI size)
            : this(point.X, point.Y, size.Width, size.Height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtentI"/> struct.
        /// </summary>
        /// <param name="topLeft">The top left.</param>
        /// <param name="bottomRight">The bottom right.</param>
        public ExtentI(PointI topLeft, PointI bottomRight)
            : this(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtentI"/> struct.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        public ExtentI(int x, int y, int width, int height) 
        {
            Guard.IsNotNanOrInfinity(x, nameof(x));
            Guard.IsNotNanOrInfinity(y, nameof(y));
            Guard.IsNotNanOrInfinity(width, nameof(width));
            Guard.IsNotNanOrInfinity(height, nameof(height));
            // Width and height must be non-negative. Negative spans are rejected, not normalized,
            // so the corner constructor needs bottomRight at or below and right of topLeft.
            Guard.IsNonNegative(width, nameof(width));
            Guard.IsNonNegative(height, nameof(height));

            TopLeft = new PointI(x, y);
            Size = new SizeI(width, height);
        }

        public float GetPercentOverlap(ExtentI other)
        {
            // Overlap is computed in floating point on the Extent equivalents.
            return ToExtent().GetPercentOverlap(other.ToExtent());
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Prints "Left,Top Right,Bottom". For example, x 10, y 20, 100 x 50 prints "10,20
            // 110,70", which TryParse reads back to the same extent.
            return $"{Left},{Top} {Right},{Bottom}";
        }

        /// <summary>
        /// Converts this instance of <see cref="ExtentI"/> to a non-integer <see cref="Extent"/>.
        /// </summary>
        /// <returns></returns>
        public Extent ToExtent()
        {
            return new Extent(X, Y, Width, Height);
        }

        public ExtentI Translate(VectorI offset)
        {
            // Only the origin moves, and the size is kept.
            return new ExtentI(Left + offset.X, Top + offset.Y, Size.Width, Size.Height);
        }

        public static bool TryParse(string s, out ExtentI extent)
        {
            // Each space or comma separates, so "10, 20 110,70" yields an empty part, five
            // components and a failed parse.
            var components = s?.Split(new char[] { ' ', ',' });
            if(components != null && components.Length == 4 &&
                int.TryParse(components[0], out var top) &&
                int.TryParse(components[1], out var left) &&
                int.TryParse(components[2], out var bottom) &&
                int.TryParse(components[3], out var right))
            {
                // The first and third numbers form the horizontal range and the second and fourth
                // the vertical one. Sorting each pair makes width and height non-negative, so
                // swapped corners still parse and the constructor guard passes.
                var x = Math.Min(top, bottom);
                var x2 = Math.Max(top, bottom);
                var y = Math.Min(left, right);
                var y2 = Math.Max(left, right);

                extent = new ExtentI(x, y, x2 - x, y2 - y);
                return true;
            }

            extent = default;
            return false;
        }
        #region Overrides
        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object? obj)
        {
            if(obj is ExtentI extent)
            {
                return Equals(extent);
            }
            return false;
        }

        /// <summary>
        /// Comparing all four edges is the same as comparing origin and size.
        /// </summary>
        public bool Equals(ExtentI other) => Top == other.Top && Bottom == other.Bottom && Left == other.Left && Right == other.Right;

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // Combines the same four edges that Equals compares, so equal extents hash equally.
            int hashCode = 920856443;
            hashCode = hashCode * -1521134295 + Top.GetHashCode();
            hashCode = hashCode * -1521134295 + Bottom.GetHashCode();
            hashCode = hashCode * -1521134295 + Left.GetHashCode();
            hashCode = hashCode * -1521134295 + Right.GetHashCode();
            return hashCode;
        }
        #endregion

        #region Statics
        /// <summary>
        /// Determines whether the specified <see cref="ExtentI" /> instances are considered equal.
        /// </summary>
        /// <param name="x">The first <see cref="ExtentI" /> to compare.</param>
        /// <param name="y">The second <see cref="ExtentI" /> to compare.</param>
        /// <returns>
        ///   <c>true</c> if both have the same point and size; otherwise, <c>false</c>.
        /// </returns>
        /// <remarks>
        /// Statically checks if x == y.
        /// </remarks>
        public static bool Equals(ExtentI x, ExtentI y)
        {
            // Comparing the two corners is the same as the instance Equals.
            return (x.TopLeft == y.TopLeft) &&
                   (x.BottomRight == y.BottomRight);
        }

        public bool IsEquivalent(object other)
        {
            // Tolerance.None makes this an exact corner comparison.
            return IsEquivalent(other, Tolerance.None);
        }

        public bool IsEquivalent(object other, Tolerance tolerance)
        {
            if(other is ExtentI extent)
            {
                return TopLeft.IsEquivalent(extent.TopLeft, tolerance) && BottomRight.IsEquivalent(extent.BottomRight, tolerance);
            }
            return false;
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator ==(ExtentI x, ExtentI y)
        {
            return Equals(x, y);
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator !=(ExtentI x, ExtentI y)
        {
            return !Equals(x, y);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the point representing the top left corner of the extent.
        /// </summary>
        public PointI TopLeft { get; }

        /// <summary>
        /// Gets the point representing the top right corner of the extent.
        /// </summary>
        public PointI TopRight => new PointI(Right, Top);

        /// <summary>
        /// Gets the point representing the bottom left corner of the extent.
        /// </summary>
        public PointI BottomLeft => new PointI(Left, Bottom);

        /// <summary>
        /// Gets the point representing the bottom right corner of the extent.
        /// </summary>
        public PointI BottomRight => new PointI(Right, Bottom);

        /// <summary>
        /// Gets the size of the extent.
        /// </summary>
        public SizeI Size { get;  }
        
        /// <summary>
        /// Gets the X coordinate of this bounds object's origin (top left corner).
        /// </summary>
        public int X => TopLeft.X;

        /// <summary>
        /// Gets the Y coordinate of this bounds object's origin (top left corner).
        /// </summary>
        public int Y => TopLeft.Y;

        /// <summary>
        /// Gets the width of this bounds object.
        /// </summary>
        /// <value>
        /// The width.
        /// </value>
        public int Width => Size.Width;

        /// <summary>
        /// Gets the height of this bounds object.
        /// </summary>
        /// <value>
        /// The height.
        /// </value>
        public int Height => Size.Height;

        /// <summary>
        /// Gets the Y coordinate of this bounds object's origin (top left corner).
        /// </summary>
        public int Top => TopLeft.Y;

        /// <summary>
        /// Gets the Y coordinate plus this extent's height.
        /// </summary>
        public int Bottom => TopLeft.Y + Size.Height;

       
        /// <summary>
        /// Gets the X coordinate of this bounds object's left boundary.
        /// </summary>
        public int Left => TopLeft.X;

        /// <summary>
        /// Gets the X coordinate plus this extent's width.
        /// </summary>
        public int Right => TopLeft.X + Size.Width;
        
        /// <summary>
        /// Gets the dimension of the extent with the largest value.
        /// </summary>
        public int LargestDimension => Math.Max(Width, Height);

        /// <summary>
        /// Gets the dimension of the extent with the smallest value.
        /// </summary>
        public int SmallestDimension => Math.Min(Width, Height);

        /// <summary>
        /// Gets a points representing the diagonal of this extent.
        /// </summary>
        public readonly IReadOnlyArray<PointI> Diagonal => new PointI[2] { TopLeft, BottomRight }.AsReadOnlyArray();

        /// <summary>
        /// Gets a points representing all four points of this extent.
        /// </summary>
        public readonly IReadOnlyArray<PointI> Points => new PointI[4] { TopLeft, TopRight, BottomRight, BottomLeft }.AsReadOnlyArray();

        /// <summary>
        /// Uses width and height only. A zero-area extent yields 1:1 or a floored ratio, never
        /// Empty.
        /// </summary>
        public Aspect Aspect => new Aspect(Width, Height);

        /// <summary>
        /// The bounds of an extent are the extent itself.
        /// </summary>
        public ExtentI Bounds => this;

        /// <summary>
        /// Integer division drops the remainder. For example, x 0 with width 5 gives center x 2.
        /// </summary>
        public PointI Center => new PointI(X + (Width / 2), Y + (Height / 2));

        /// <summary>
        /// Emptiness is decided by SizeI alone, regardless of position.
        /// </summary>
        public bool IsEmpty => Size.IsEmpty;
        #endregion
    }
}
