using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Runtime.InteropServices;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
	/// <summary>
	/// Specifies a length for the sides of a rectangle - ie. left, top, right, and bottom.
	/// </summary>
	/// <remarks>
	/// This is commonly used for defining margins and padding for a rectangular area.
	/// </remarks>
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct Thickness
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Thickness"/> structure.
		/// </summary>
		/// <param name="all">The all-sides thickness.</param>
		public Thickness(float all) => Left = Top = Right = Bottom = all;

		/// <summary>
		/// Initializes a new instance of the <see cref="Thickness"/> structure.
		/// </summary>
		/// <param name="leftRight">The left and right thickness.</param>
		/// <param name="topBottom">The top and bottom thickness.</param>
		public Thickness(float leftRight, float topBottom)
			: this(leftRight, topBottom, leftRight, topBottom) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Thickness"/> structure.
		/// </summary>
		/// <param name="left">The left thickness.</param>
		/// <param name="top">The top thickness.</param>
		/// <param name="right">The right thickness.</param>
		/// <param name="bottom">The bottom thickness.</param>
		public Thickness(float left = 0, float top = 0, float right = 0, float bottom = 0)
		{
			// Values are stored as given. Negative or NaN lengths are not rejected.
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		/// <summary>
		/// Gets a thickness that is all zeros.
		/// </summary>
		/// <value>All side thickness with a length of zero.</value>
		public static Thickness Zero => default;

		/// <summary>
		/// Gets the horizontal thickness, or the sum of <see cref="Left"/> and <see cref="Right"/>.
		/// </summary>
		/// <value>The sum of <see cref="Left"/> and <see cref="Right"/>.</value>
		public float Horizontal => Left + Right;

		/// <summary>
		/// Gets the vertical thickness, or the sum of <see cref="Top"/> and <see cref="Bottom"/>.
		/// </summary>
		/// <value>The sum of <see cref="Top"/> and <see cref="Bottom"/>.</value>
		public float Vertical => Top + Bottom;

		/// <summary>
		/// Gets the thickness for the left side.
		/// </summary>
		/// <value>The left thickness.</value>
		public float Left { get; }

		/// <summary>
		/// Gets the thickness for the top side.
		/// </summary>
		/// <value>The top thickness.</value>
		public float Top { get; }

		/// <summary>
		/// Gets the thickness for the right side.
		/// </summary>
		/// <value>The right thickness.</value>
		public float Right { get; }

		/// <summary>
		/// Gets the thickness for the bottom side.
		/// </summary>
		/// <value>The bottom thickness.</value>
		public float Bottom { get; }

		/// <summary>
		/// Transforms the current thickness using the specified matrix.
		/// </summary>
		/// <param name="matrix">The matrix to use to transform the current thickness.</param>
		/// <returns>The transformed thickness.</returns>
		[Pure]
		public Thickness Transform(ITransform matrix)
		{
			var topLeft = matrix.Transform(new Size(Left, Top));
			var bottomRight = matrix.Transform(new Size(Right, Bottom));
			return new(topLeft.Width, topLeft.Height, bottomRight.Width, bottomRight.Height);
		}

		/// <summary>
		/// Indicates whether the current object is equal to another using the default tolerance.
		/// </summary>
		/// <param name="other">The object to compare with this instance.</param>
		/// <returns><inheritdoc cref="IsEquivalent(Thickness,Tolerance)" path="/returns/node()"/></returns>
		/// <remarks>This is equivalent to calling <see cref="IsEquivalent(Thickness, Tolerance)" />.</remarks>
		[Pure]
		public bool IsEquivalent(Thickness other) => IsEquivalent(other, Tolerance.DefaultOffset);

		/// <summary>
		/// Indicates whether the current object is equal to another using the specified <paramref name="tolerance"/>.
		/// </summary>
		/// <param name="other">The object to compare with the current instance.</param>
		/// <param name="tolerance">The tolerance constraints to use.</param>
		/// <returns>If <see langword="true" />, the two objects are exactly the same or they differ by an amount less than exactly <i>e</i>, otherwise, <see langword="false" />.</returns>
		[Pure]
		public bool IsEquivalent(Thickness other, Tolerance tolerance) =>
			Left.IsEquivalent(other.Left, tolerance)
			&& Top.IsEquivalent(other.Top, tolerance)
			&& Right.IsEquivalent(other.Right, tolerance)
			&& Bottom.IsEquivalent(other.Bottom, tolerance);

		/// <summary>
		/// Determines whether all thickness lengths are equivalent to zero.
		/// </summary>
		/// <returns><see langword="true" /> if this instance is an empty thickness, otherwise, <see langword="false" />.</returns>
		[Pure]
		public bool IsEquivalentToZero() => IsEquivalentToZero(Tolerance.DefaultOffset);

		/// <summary>
		/// Determines whether all thickness lengths are equivalent to zero.
		/// </summary>
		/// <param name="tolerance">The tolerance constraints to use.</param>
		/// <returns><see langword="true" /> if this instance is an empty thickness, otherwise, <see langword="false" />.</returns>
		[Pure]
		public bool IsEquivalentToZero(Tolerance tolerance) =>
			Left.IsEquivalent(0, tolerance)
			&& Top.IsEquivalent(0, tolerance)
			&& Right.IsEquivalent(0, tolerance)
			&& Bottom.IsEquivalent(0, tolerance);

		/// <inheritdoc />
		/// <returns>Four comma-separated decimal values, limited to four decimal places each, and order
		/// is left,top,right,bottom.  For example, "20,40,20,40" indicates a <see cref="Left"/> thickness of <c>20</c>
		/// unit lengths, followed by a <see cref="Top"/> thickness of <c>40</c> unit lengths, followed by <see cref="Right"/>
		/// at <c>20</c> and <see cref="Bottom"/> at <c>40</c>.
		/// </returns>
		public override string ToString() => string.Concat(
			Left.ToStringInvariant("0.####"), ",",
			Top.ToStringInvariant("0.####"), ",",
			Right.ToStringInvariant("0.####"), ",",
			Bottom.ToStringInvariant("0.####")
		);

		/// <summary>
		/// Creates a new instance of <see cref="Thickness"/> by parsing the
		/// specified <paramref name="s"/> value assuming invariant culture.
		/// </summary>
		/// <param name="s">The string value to parse.</param>
		/// <param name="thickness">The thickness instance.</param>
		public static bool TryParse(string? s, out Thickness thickness)
		{
			// Spaces and commas both separate values, so "20,40,20,40" and "20 40 20 40" give the
			// same result. A comma followed by a space yields empty parts, so "20, 40, 20, 40"
			// does not match the four-part form.
			var parts = s?.Split([' ', ',']);
			// All four parts must parse. One bad part sends the input on to the single-value
			// fallback below rather than failing at once.
			if (parts is not null
				&& parts.Length == 4
				&& float.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var left)
				&& float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var top)
				&& float.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var right)
				&& float.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out var bottom)
			)
			{
				// Parts map in the same left,top,right,bottom order that ToString writes, so a
				// ToString result parses back, within its four-decimal rounding.
				thickness = new(left, top, right, bottom);
				return true;
			}

			// Fallback for one number applied to every side, e.g. "5" gives 5,5,5,5.
			// NumberStyles.Any allows thousands separators, so "1,000" (two parts, not four) ends
			// up here as 1000 on every side.
			if (s is not null && float.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var all))
			{
				thickness = new(all);
				return true;
			}

			// Null or unparseable input yields all zeros, the same value as Zero.
			thickness = default;
			return false;
		}
	}
}
