using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Runtime.InteropServices;
using OblaRo.Extensions;
using Math = System.Math;

namespace OblaRo.Spatial
{
	/// <summary>
	/// A vector is similar to a point in that it represents a set of x and y coordinates.
	/// The difference is the vector represents a direction and length.  Therefore, a vector
	/// with a length of <c>(0, 0)</c> from a point of <c>(2, 2)</c> (ie. <see cref="Vector.Zero"/>)
	/// has a point at <c>(2, 2)</c> which is the same at the original point.
	/// <para />
	/// The <see cref="Vector"/> class, serializes to following format based on location values:<br />
	/// <code language="cs">x,y</code>
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct Vector : ICanTransform<Vector>, IEquivalence
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Vector"/> class.
		/// </summary>
		/// <param name="xy">The x and y coordinates to set this instance to.</param>
		public Vector(float xy) : this(xy, xy) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Vector"/> class.
		/// </summary>
		/// <param name="x">The x coordinate to set this instance to.</param>
		/// <param name="y">The y coordinate to set this instance to.</param>
		public Vector(float x, float y)
		{
			// Length, Aspect and the two dimensions are derived once here. A default(Vector) skips
			// this constructor and leaves all of them zero or default. Zero uses new(0, 0), so its
			// derived values are computed.
			X = x;
			Y = y;
			// Aspect is built from the raw X and Y, signs included.
			Aspect = new(X, Y);
			// Example: (3, 4) gives a length of 5. The squares are summed in float before the
			// square root, and the result is cast back to float.
			Length = (float)Math.Sqrt((X * X) + (Y * Y));
			// The comparison is signed, not by magnitude: (2, -5) gives a largest of 2 and a
			// smallest of -5. Equal values take the else branch. If either value is NaN the
			// comparison is false, so Y becomes the largest and X the smallest.
			if (x > y)
			{
				LargestDimension = x;
				SmallestDimension = y;
			}
			else
			{
				LargestDimension = y;
				SmallestDimension = x;
			}
		}

		/// <summary>
		/// Converts this vector to a <see cref="VectorI"/>.
		/// </summary>
		/// <returns>The <see cref="X"/> and <see cref="Y"/> values as a <see cref="VectorI"/>.</returns>
		public VectorI ToVectorI() => new(X.ToInt32(), Y.ToInt32());

		/// <summary>
		/// Gets this vector as a <c>X,Y</c> string value.
		/// </summary>
		/// <returns><c>X,Y</c> string value.</returns>
		public override string ToString() => X.ToStringInvariant("0.####") + "," + Y.ToStringInvariant("0.####");

		/// <summary>
		/// Transforms this vector using the specified matrix, ignoring any translation.
		/// </summary>
		/// <param name="matrix">The matrix to use to transform this vector.</param>
		/// <returns>The transformed vector.</returns>
		[Pure]
		public Vector Transform(ITransform matrix) => matrix.Transform(X, Y) - matrix.Transform(0, 0);

		/// <summary>
		/// Gets a new vector offset from this vector by the specified amounts.
		/// </summary>
		/// <param name="xOffset">The amount to add to <see cref="X"/>.</param>
		/// <param name="yOffset">The amount to add to <see cref="Y"/>.</param>
		/// <returns>The offset vector.</returns>
		public Vector Translate(float xOffset, float yOffset) => new(X + xOffset, Y + yOffset);

		/// <summary>
		/// Compares this insets instance to the specified <paramref name="other" /> insets instance for equivalence
		/// using a internally defined tolerance whilst also checking the reference type.
		/// </summary>
		/// <param name="other">The other object to compare with this instance.</param>
		/// <returns>If <see langword="true" />, this <see cref="Vector" /> and <paramref name="other" /> are equivalent within a default tolerance and reference the same derived concrete type, otherwise, <see langword="false" />.</returns>
		bool IEquivalence.IsEquivalent(object? other)
		{
			// Only a boxed Vector matches. A Point or Size holding the same coordinates is not
			// equivalent.
			if (other is Vector v) { return IsEquivalent(v); }
			return false;
		}

		/// <summary>
		/// Compares this insets instance to the specified <paramref name="other" /> insets instance for equivalence
		/// using the specified <paramref name="tolerance" /> whilst also checking the reference type.
		/// </summary>
		/// <param name="other">The insets instance to compare with this instance.</param>
		/// <param name="tolerance">The tolerance constraints to use.</param>
		/// <returns>If <see langword="true" />, this <see cref="Vector" /> and <paramref name="other" /> are equivalent within <paramref name="tolerance" /> limits and reference the same derived concrete type, otherwise, <see langword="false" />.</returns>
		bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance)
		{
			// Same type rule as above, using the caller's tolerance.
			if (other is Vector v) { return IsEquivalent(v, tolerance); }
			return false;
		}

		/// <summary>
		/// Determines whether the specified <see cref="Vector"/> is equivalent to this instance; using <see cref="Tolerance.DefaultOffset"/>.
		/// </summary>
		/// <param name="other">The other boundary to compare with this instance.</param>
		/// <returns><inheritdoc cref="IsEquivalent(Vector,Tolerance)" path="/returns/node()"/></returns>
		/// <remarks>This is equivalent to calling <see cref="IsEquivalent(Vector, Tolerance)" />.</remarks>
		public bool IsEquivalent(Vector other) => IsEquivalent(other, Tolerance.DefaultOffset);

		/// <summary>
		/// Determines whether the specified <see cref="Vector"/> is equivalent to this instance.
		/// </summary>
		/// <param name="other">The other boundary to compare with this instance.</param>
		/// <param name="tolerance">The tolerance constraints to use.</param>
		/// <returns>If <see langword="true" />, the two objects are exactly the same or they differ by an amount less than exactly <i>e</i>, otherwise, <see langword="false" />.</returns>
		public bool IsEquivalent(Vector other, Tolerance tolerance) =>
			X.IsEquivalent(other.X, tolerance) &&
			Y.IsEquivalent(other.Y, tolerance);

		/// <summary>
		/// Determines whether this instance is an empty vector using <see cref="Tolerance.DefaultOffset"/>.
		/// </summary>
		/// <returns><see langword="true" /> if this instance is an empty vector, otherwise, <see langword="false" />.</returns>
		public bool IsEquivalentToZeroVector() => IsEquivalentToZeroVector(Tolerance.DefaultOffset);

		/// <summary>
		/// Determines whether this instance is an empty vector.
		/// </summary>
		/// <param name="tolerance">The tolerance constraints to use.</param>
		/// <returns><see langword="true" /> if this instance is an empty vector, otherwise, <see langword="false" />.</returns>
		public bool IsEquivalentToZeroVector(Tolerance tolerance) =>
			X.IsEquivalent(0, tolerance) &&
			Y.IsEquivalent(0, tolerance);

		/// <summary>
		/// Determines if the <see cref="X"/> or <see cref="Y"/> values are <see cref="float.NaN" />.
		/// </summary>
		/// <returns><see langword="true"/> if the vector contains an invalid number; otherwise, <see langword="false"/>.</returns>
		public bool IsNaN() => float.IsNaN(X) || float.IsNaN(Y);

		/// <summary>
		/// Indicates whether this vector is measured in infinite units.
		/// </summary>
		public bool IsInfinity() => float.IsInfinity(X) || float.IsInfinity(Y);

		/// <summary>
		/// Converts an <see cref="Vector"/> to an <see cref="Size"/>.
		/// </summary>
		/// <returns>The <see cref="Size.Width"/> is absolute value of <see cref="X"/> and <see cref="Size.Height"/>
		/// is the absolute value of <see cref="Y"/>.</returns>
		public Size ToSize() => new(Math.Abs(X), Math.Abs(Y));

		/// <summary>
		/// Converts an <see cref="Vector"/> to an <see cref="Point"/>.
		/// </summary>
		/// <returns>The <see cref="Point.X"/> is the same as <see cref="X"/> and <see cref="Point.Y"/> is the same as <see cref="Y"/>.</returns>
		public Point ToPoint() => new(X, Y);

		/// <summary>
		/// Returns a vector with positive values for both dimensions.
		/// </summary>
		/// <returns>The <see cref="X"/> and <see cref="Y"/> values as absolute values.</returns>
		public Vector ToAbsolute() => new(Math.Abs(X), Math.Abs(Y));

		/// <summary>
		/// Constrains the vector dimensions to at least <paramref name="minXY"/> and at most <paramref name="maxXY"/>.
		/// </summary>
		/// <param name="minXY">The minimum dimension (<c>x</c> and/or <c>y</c>) of the vector.</param>
		/// <param name="maxXY">The maximum dimension (<c>x</c> and/or <c>y</c>) of the vector.</param>
		/// <param name="maintainAspect">If set to <see langword="true"/>, the vector maintain uniform dimensions (it will "appear" the same as before, but have fewer or greater units).</param>
		/// <returns>Constrained vector.</returns>
		public Vector Constrain(float minXY, float maxXY, bool maintainAspect = false)
		{
			// Only one bound is applied per call. When the smaller dimension is below minXY the
			// result comes from this branch and maxXY is not checked, so (1, 500) constrained to
			// 5..100 without aspect gives (5, 500). With maintainAspect, (2, 4) and minXY 4 scale
			// by 4 / 2 to (4, 8). Without it, only the component below the minimum moves: (2, 4)
			// with minXY 3 gives (3, 4).
			if (SmallestDimension < minXY)
			{
				// This ensures that the vector has some dimensions.
				return maintainAspect
					? this * minXY / SmallestDimension
					: new Vector(
						(X < minXY) ? minXY : X,
						(Y < minXY) ? minXY : Y
					);
			}

			// Reached only when the smaller dimension is at least minXY. With maintainAspect, (10,
			// 50) and maxXY 20 scale by 20 / 50 to (4, 20). Without it, components are clipped one
			// by one, giving (10, 20).
			if (LargestDimension > maxXY)
			{
				return maintainAspect
					? this * maxXY / LargestDimension
					: new Vector(
						(X > maxXY) ? maxXY : X,
						(Y > maxXY) ? maxXY : Y
					);
			}

			// Already within both bounds, so the vector is returned as is, derived values
			// included.
			return this;
		}

		/// <summary>
		/// Gets the cross product with <paramref name="other"/> of the specified <paramref name="other"/> vector.
		/// The cross product is calculated as <c>X * other.Y - Y * other.X</c>.
		/// </summary>
		/// <param name="other">The other vector to use in calculating the cross product with this instance.</param>
		/// <returns>The cross product.</returns>
		public float Cross(Vector other) => (X * other.Y) - (Y * other.X);

		/// <summary>
		/// Gets the dot product with <paramref name="other"/> of the specified <paramref name="other"/> vector.
		/// The dot product is calculated as <c>X * other.X + Y * other.Y</c>.
		/// </summary>
		/// <param name="other">The other vector to use in calculating the dot product with this instance.</param>
		/// <returns>The dot product.</returns>
		public float Dot(Vector other) => (X * other.X) + (Y * other.Y);

		/// <summary>
		/// Converts the specified polar coordinate to a new vector instance.
		/// The <see cref="Angle" />'s direction and angle are both in positive direction.
		/// The angle direction can be switched with a <c>true</c> value specified to
		/// <paramref name="invertDirection" />.
		/// </summary>
		/// <param name="angleClockwiseFromEast">The angle, clockwise from vector relative to due east at <c>1, 0</c>.</param>
		/// <param name="invertDirection">if set to <c>true</c> the angle is moving in a negative orientation in the clockwise direction.</param>
		/// <returns><see cref="Vector" />.</returns>
		public static Vector FromAngle(Angle angleClockwiseFromEast, bool invertDirection = false)
		{
			// Cos and Sin run in double and are cast to float at the end. On a surface whose y
			// axis points down, 90 degrees gives about (0, 1), a quarter turn clockwise from east.
			// The result has unit length before the cast.
			var x = Math.Cos(angleClockwiseFromEast.Radians);
			var y = Math.Sin(angleClockwiseFromEast.Radians);
			// Inverting negates the y component, which turns the angle counter-clockwise from east.
			// For example, 90 degrees gives (0, -1) instead of (0, 1), and 0 degrees stays (1, 0).
			if (invertDirection)
			{
				y *= -1;
			}
			return new((float)x, (float)y);
		}

		/// <summary>
		/// Parses the specified string value into a new <see cref="Vector"/> instance.
		/// </summary>
		/// <param name="s">The string in "X,Y" float-point format to convert to a new <see cref="Vector"/> instance.</param>
		/// <param name="vector">The location instance.</param>
		public static bool TryParse(string? s, out Vector vector)
		{
			// Spaces and commas both split, so "3,4" and "3 4" both parse, while "3, 4" makes
			// three parts and fails. Splitting happens before number parsing, so "1,000" is read
			// as the pair (1, 0), not as one thousand.
			var parts = s?.Split([' ', ',']);
			// Exactly two parts are required, and there is no single-value fallback as Thickness
			// has.
			if (parts is not null
				&& parts.Length == 2
				&& float.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x)
				&& float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y)
			)
			{
				// Goes through the constructor, so Length, Aspect and the dimensions are filled
				// in.
				vector = new(x, y);
				return true;
			}
			// On failure the output is default, whose X and Y are zero but whose derived values
			// were never computed.
			vector = default;
			return false;
		}

		/// <summary>
		/// Gets a zero vector, or <c>0.0</c>, vector instance.
		/// </summary>
		/// <value>The zero vector.</value>
		public static Vector Zero => new(0, 0);

		/// <summary>
		/// Negates the current vector and returns a new <see cref="Vector"/>.
		/// </summary>
		/// <param name="vector">The vector.</param>
		/// <returns>Vector.</returns>
		public static Vector operator -(Vector vector) => new(-vector.X, -vector.Y);

		/// <summary>
		/// Gets the vector that is the difference between <paramref name="p1"/>
		/// and <paramref name="p2"/> together by returning a new <see cref="Vector"/> value.
		/// </summary>
		/// <param name="p1">The point structure on the <i>left</i> of a <c>-</c> operator.</param>
		/// <param name="p2">The point structure on the <i>right</i> of a <c>-</c> operator.</param>
		/// <returns>The resulting difference between <paramref name="p1"/> and <paramref name="p2"/>.</returns>
		public static Vector operator -(Vector p1, Vector p2) => new(p1.X - p2.X, p1.Y - p2.Y);

		/// <summary>
		/// Gets the vector that is the addition of <paramref name="p1"/>
		/// and <paramref name="p2"/> together by returning a new <see cref="Vector"/> value.
		/// </summary>
		/// <param name="p1">The point structure on the <i>left</i> of a <c>+</c> operator.</param>
		/// <param name="p2">The point structure on the <i>right</i> of a <c>+</c> operator.</param>
		/// <returns>The resulting addition of <paramref name="p1"/> and <paramref name="p2"/>.</returns>
		public static Vector operator +(Vector p1, Vector p2) => new(p1.X + p2.X, p1.Y + p2.Y);

		/// <summary>
		/// Gets the vector scalar multiplied with <paramref name="scalar"/> by returning a new <see cref="Vector"/> value.
		/// </summary>
		/// <param name="vector">The vector on the <i>left</i> of a <c>*</c> operator.</param>
		/// <param name="scalar">The scalar on the <i>right</i> of a <c>*</c> operator.</param>
		/// <returns>The resulting addition of <paramref name="vector"/> and <paramref name="scalar"/>.</returns>
		public static Vector operator *(Vector vector, float scalar) => new(vector.X * scalar, vector.Y * scalar);

		/// <summary>
		/// Gets the <see cref="Vector"/> multiplied with the <paramref name="size"/> by returning a new <see cref="Vector"/> structure.
		/// </summary>
		/// <param name="vector">The point structure on the <i>left</i> of a <c>*</c> operator.</param>
		/// <param name="size">The size structure on the <i>right</i> of a <c>*</c> operator.</param>
		/// <returns>The resulting scale of <paramref name="vector"/> and <see cref="size"/>.</returns>
		public static Vector operator *(Vector vector, Size size) => new(vector.X * size.Width, vector.Y * size.Height);

		/// <summary>
		/// Gets the vector scalar multiplied with the <paramref name="vector"/> by returning a new <see cref="Vector"/> value.
		/// </summary>
		/// <param name="scalar">The scalar on the <i>left</i> of a <c>*</c> operator.</param>
		/// <param name="vector">The vector on the <i>right</i> of a <c>*</c> operator.</param>
		/// <returns>The resulting addition of <paramref name="vector"/> and <paramref name="scalar"/>.</returns>
		public static Vector operator *(float scalar, Vector vector) => new(vector.X * scalar, vector.Y * scalar);

		/// <summary>
		/// Gets the vector multiplied with the <paramref name="v2"/> vector by returning a new <see cref="Vector"/> value.
		/// </summary>
		/// <param name="v1">The <see cref="Vector"/> on the <i>left</i> of a <c>*</c> operator.</param>
		/// <param name="v2">The <see cref="Vector"/> on the <i>right</i> of a <c>*</c> operator.</param>
		/// <returns>The resulting scale of <paramref name="v1"/> and <paramref name="v2"/>.</returns>
		public static Vector operator *(Vector v1, Vector v2) => new(v1.X * v2.X, v1.Y * v2.Y);

		/// <summary>
		/// Gets the <see cref="Vector" /> divided by scalar, <paramref name="scalar" />, by returning a new <see cref="Vector" /> value.
		/// </summary>
		/// <param name="vector">The <see cref="Vector" /> on the <i>left</i> of a <c>/</c> operator.</param>
		/// <param name="scalar">The scalar value on the <i>right</i> of a <c>/</c> operator.</param>
		/// <returns>The resulting division of <paramref name="vector" /> by <paramref name="scalar" />.</returns>
		public static Vector operator /(Vector vector, float scalar) => new(vector.X / scalar, vector.Y / scalar);

		/// <summary>
		/// Gets the scalar, <paramref name="scalar" />, divided by <see cref="Vector" /> by returning a new <see cref="Size" /> value.
		/// </summary>
		/// <param name="scalar">The scalar value on the <i>left</i> of a <c>/</c> operator.</param>
		/// <param name="vector">The <see cref="Vector" /> on the <i>right</i> of a <c>/</c> operator.</param>
		/// <returns>The resulting division of <paramref name="vector" /> by <paramref name="scalar" />.</returns>
		public static Vector operator /(float scalar, Vector vector) => new(scalar / vector.X, scalar / vector.Y);

		/// <summary>
		/// Gets the <see cref="Vector" /> <paramref name="v1"/> divided by <paramref name="v2"/>, the <see cref="Size" />, returning a new <see cref="Vector" /> value.
		/// </summary>
		/// <param name="v1">The <see cref="Vector" /> on the <i>left</i> of a <c>/</c> operator.</param>
		/// <param name="v2">The <see cref="Vector" /> on the <i>right</i> of a <c>/</c> operator.</param>
		/// <returns>The resulting division of <paramref name="v1"/> by <paramref name="v2"/>.</returns>
		public static Vector operator /(Vector v1, Vector v2) => new(v1.X / v2.X, v1.Y / v2.Y);

		/// <summary>
		/// Converts an <see cref="Vector"/> to an <see cref="Size"/>.
		/// </summary>
		/// <param name="vector">The vector.</param>
		/// <returns>The <see cref="Size.Width"/> is absolute value of <see cref="X"/> and <see cref="Size.Height"/>
		/// is the absolute value of <see cref="Y"/>.</returns>
		public static explicit operator Size(Vector vector) => vector.ToSize();

		/// <summary>
		/// Converts an <see cref="Vector"/> to an <see cref="Point"/>.
		/// </summary>
		/// <param name="vector">The vector.</param>
		/// <returns>The <see cref="Point.X"/> is the same as <see cref="X"/> and <see cref="Point.Y"/> is the same as <see cref="Y"/>.</returns>
		public static explicit operator Point(Vector vector) => vector.ToPoint();

		/// <summary>
		/// Gets the x value.
		/// </summary>
		/// <value>The x value.</value>
		public float X { get; }

		/// <summary>
		/// Gets the y value.
		/// </summary>
		/// <value>The y value.</value>
		public float Y { get; }

		/// <summary>
		/// Gets the aspect ratio.
		/// </summary>
		/// <value>The aspect ratio.</value>
		public Aspect Aspect { get; }

		/// <summary>
		/// Gets the length of the vector.
		/// </summary>
		/// <value>The length of the vector.</value>
		public float Length { get; }

		/// <summary>
		/// Gets the larger of the two dimensions - the <see cref="X"/> or <see cref="Y"/> value,
		/// meaning if <see cref="X"/> of is 2 and <see cref="Y"/> is 1, the return value
		/// is 2, however, is <see cref="X"/> is -200 and <see cref="Y"/> is -10 an non-absolute value,
		/// the result is -10.
		/// </summary>
		/// <value>The largest dimension (<see cref="X"/> or <see cref="Y"/>).</value>
		public float LargestDimension { get; }

		/// <summary>
		/// Gets the smaller of the two dimensions - the <see cref="X"/> or <see cref="Y"/> value,
		/// meaning if <see cref="X"/> of is 2 and <see cref="Y"/> is 1, the return value
		/// is 1, however, is <see cref="X"/> is -200 and <see cref="Y"/> is -10 an non-absolute value,
		/// the result is still -200.
		/// </summary>
		/// <value>The smallest dimension (<see cref="X"/> or <see cref="Y"/>).</value>
		public float SmallestDimension { get; }
	}
}
