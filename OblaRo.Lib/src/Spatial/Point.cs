using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
    /// <summary>
    /// A geometric point in 2D cartesian space notated X and Y, with 0,0 at the origin in the
    /// upper left hand corner, and X and Y are relative to the origin with X ↦ and Y ↧.
    /// </summary>
    public readonly struct Point : IEquivalence, ICanTransform<Point>
    {
        /// <summary>
        /// Any NaN or infinite coordinate makes the point invalid, but it is still constructed.
        /// Callers check IsValid rather than catching an exception.
        /// </summary>
        public Point(float x, float y)
        {
            X = x;
            Y = y;
            IsValid = !X.IsNanOrInfinity() && !Y.IsNanOrInfinity();
        }


        /// <summary>
        /// Text form comes from DataValue.Serialize, not from the "x,y" format that Parse expects.
        /// The two are not guaranteed to round-trip.
        /// </summary>
        public override string ToString() => DataValue.Serialize(this);

        public Point Add(Point other) => Translate(other.X, other.Y);

        public Point Subtract(Point other) => Translate(-other.X, -other.Y);

        public Point Negate() => new Point(-X, -Y);

        public Point Translate(float xOffset, float yOffset) => new Point(X + xOffset, Y + yOffset);

        /// <summary>
        /// Builds a square extent centered on this point with side twice the radius. For example,
        /// (5,5) with radius 2 gives left 3, top 3, width 4, height 4.
        /// </summary>
        public Extent Expand(float radius) => new Extent(X - radius, Y - radius, radius * 2, radius * 2);

        public Point Transform(ITransform matrix) => matrix.Transform(this);

        /// <summary>
        /// Coordinates already inside the extent, within the default tolerance, are returned as
        /// they are. So a point slightly outside by less than the tolerance is not snapped to the
        /// edge.
        /// </summary>
        public Point Constrain(Extent extent)
        {
            if (IsWithin(extent))
            {
                return this;
            }

            float x = X.Constrain(extent.Left, extent.Right);
            float y = Y.Constrain(extent.Top, extent.Bottom);
            return new Point(x, y);
        }

        bool IEquivalence.IsEquivalent(object? other) => other is Point point && IsEquivalent(point);

        bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance) =>
            other is Point point && IsEquivalent(point, tolerance);

        /// <summary>
        /// Two <see cref="Point"/> instances are equivalent when their x and y coordinates are
        /// equivalent to each other using the default offset tolerance, as defined by
        /// <see cref="Tolerance.DefaultOffset"/>.
        /// </summary>
        public bool IsEquivalent(Point other) => IsEquivalent(other, Tolerance.DefaultOffset);

        /// <summary>
        /// Determines if a point is equivalent to the origin (<c>0,0</c>).
        /// </summary>
        public bool IsEquivalentToOrigin() => IsEquivalent(Origin, Tolerance.DefaultOffset);

        /// <summary>
        /// Two <see cref="Point"/> instances are equivalent when their x and y coordinates are
        /// equivalent to each other within the provided <paramref name="tolerance"/>.
        /// </summary>
        public bool IsEquivalent(Point other, Tolerance tolerance) =>
            X.IsEquivalent(other.X, tolerance) && Y.IsEquivalent(other.Y, tolerance);

        /// <summary>
        /// Determines if this point is within the provided <paramref name="extent"/>.
        /// </summary>
        public bool IsWithin(Extent extent) => IsWithin(extent, Tolerance.DefaultOffset);

        /// <summary>
        /// Determines if this point is within the provided <paramref name="extent"/>.
        /// </summary>
        public bool IsWithin(Extent extent, Tolerance tolerance) =>
            X.IsBetween(extent.Left, extent.Right, tolerance) && Y.IsBetween(extent.Top, extent.Bottom, tolerance);

        /// <summary>
        /// Multiplies the X of this by the X of <paramref name="other"/> and the Y of this by the
        /// Y of <paramref name="other"/>.
        /// </summary>
        public Point Multiply(Point other) => new Point(X * other.X, Y * other.Y);

        /// <summary>
        /// Divides the X of this by the X of <paramref name="divisor"/> and the Y of this by the
        /// Y of <paramref name="divisor"/>.
        /// </summary>
        public Point Divide(Point divisor) => new Point(X / divisor.X, Y / divisor.Y);

        /// <summary>
        /// Creates a <see cref="Size"/> instance using the absolute values of X and Y.
        /// </summary>
        public Size ToSize() => new Size(Math.Abs(X), Math.Abs(Y));

        /// <summary>
        /// Creates a <see cref="Vector"/> instance using the values of X and Y.
        /// </summary>
        public Vector ToVector() => new Vector(X, Y);

        /// <summary>
        /// Points that are equal by Equals compare X and Y exactly, so they always give the same
        /// hash. Equivalent points within a tolerance may still hash differently.
        /// </summary>
        public override int GetHashCode() => X.GetHashCode() - (2 * Y.GetHashCode());

        public override bool Equals(object? obj) => obj is Point point && Equals(this, point);

        /// <summary>
        /// Exact float comparison with no tolerance. Use IsEquivalent for comparisons that must
        /// survive rounding.
        /// </summary>
        public static bool Equals(Point x, Point y) => x.X.Equals(y.X) && x.Y.Equals(y.Y);

        public static bool operator ==(Point x, Point y) => Equals(x, y);

        public static bool operator !=(Point x, Point y) => !Equals(x, y);

        public static Point Origin { get; } = new Point(0, 0);


        public float X { get; }

        public float Y { get; }

        /// <summary>
        /// Indicates if neither the X nor the Y value of this instance is <see cref="float.NaN"/>,
        /// <see cref="float.PositiveInfinity"/>, or <see cref="float.NegativeInfinity"/>.
        /// </summary>
        public bool IsValid { get; }



        /// <summary>
        /// An empty or whitespace string succeeds with an empty array. Pairs are split on single
        /// spaces only, so two spaces in a row yield an empty pair, and that fails the whole parse.
        /// </summary>
        public static bool TryParseEach(string s, out IReadOnlyArray<Point> points)
        {
            points = ReadOnlyArray<Point>.Empty;
            if (string.IsNullOrWhiteSpace(s))
            {
                return true;
            }
            try
            {
                var pointsResult = new List<Point>();
                var coordinatePairs = s.Split(' ');
                foreach (var pair in coordinatePairs)
                {
                    if (TryParse(pair, out Point point))
                    {
                        pointsResult.Add(point);
                    }
                    else
                    {
                        // One bad pair rejects everything, and the out value stays empty rather
                        // than holding a partial result.
                        return false;
                    }
                }
                points = pointsResult.AsReadOnlyArray();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryParse(string s, out Point result) => TryParse(s, null, out result);

        public static bool TryParse([NotNullWhen(true)] string s, IFormatProvider provider, [MaybeNullWhen(false)] out Point result)
        {
            try
            {
                result = Parse(s, provider);
                return true;
            }
            catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
            {
                result = default;
                return false;
            }
        }

        /// <summary>
        /// Expects exactly one comma, as in "3.5,-2". Because of that, a culture whose decimal
        /// separator is a comma cannot use this format.
        /// </summary>
        public static Point Parse(string s, IFormatProvider provider)
        {
            if (s == null)
            {
                throw new ArgumentNullException(nameof(s), $"Cannot parse a null string to a {nameof(Point)}.");
            }
            var components = s.Split(',');
            if (components.Length != 2)
            {
                throw new FormatException($"Invalid format for {nameof(Point)}. Expected format: 'x,y'.");
            }
            if (provider is null)
            {
                // A null provider falls back to the invariant culture, so "1.5,2" parses the same
                // on every machine.
                provider = CultureInfo.InvariantCulture;
            }
            // NumberStyles.Any allows thousands separators, currency symbols and parentheses. Any
            // of these that the provider recognises is accepted in a coordinate.
            float x = float.Parse(components[0], NumberStyles.Any, provider);
            float y = float.Parse(components[1], NumberStyles.Any, provider);
            return new Point(x, y);
        }

        /// <summary>
        /// Gets the average, summing the X and Y values of <paramref name="points"/> and dividing
        /// by the number of items in <paramref name="points"/>.
        /// </summary>
        public static Point Average(params Point[] points) =>
            points.Length == 0
            ? default
            : new Point(points.Sum(p => p.X), points.Sum(p => p.Y)) / points.Length;

        public static Point operator -(Point p) => p.Negate();

        public static Point operator +(Point p1, Point p2) => p1.Add(p2);

        public static Point operator +(Point p1, Vector p2) => new Point(p1.X + p2.X, p1.Y + p2.Y);

        public static Point operator -(Point p1, Vector p2) => new Point(p1.X - p2.X, p1.Y - p2.Y);

        public static Vector operator -(Point p1, Point p2) => new Vector(p1.X - p2.X, p1.Y - p2.Y);

        public static Point operator /(Point p1, Point p2) => p1.Divide(p2);

        public static Point operator *(Point p1, Point p2) => p1.Multiply(p2);

        public static Point operator *(Point p1, Vector p2) => new Point(p1.X * p2.X, p1.Y * p2.Y);

        public static Point operator /(Point p1, Vector p2) => new Point(p1.X / p2.X, p1.Y / p2.Y);

        public static Point operator /(Point p1, float divisor) => new Point(p1.X / divisor, p1.Y / divisor);

        public static Point operator *(Point p1, float factor) => new Point(p1.X * factor, p1.Y * factor);

        public static explicit operator Size(Point point) => point.ToSize();

        public static explicit operator Vector(Point point) => point.ToVector();
    }
}
