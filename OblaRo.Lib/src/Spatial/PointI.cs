using System.Diagnostics.Contracts;
using OblaRo.Extensions;


namespace OblaRo.Spatial
{
	/// <summary>
	///  Defines a coordinate pair of integer x-axes and y-axes in a two-dimensional plane.</summary>
	public readonly struct PointI : IEquivalence
	{
		/// <summary>
		///  Initializes a new instance of the <see cref="PointI" /> struct.</summary>
		/// <param name="x"> X-axis of the point.</param>
		/// <param name="y"> Y-axis of the point.</param>
		public PointI(int x, int y)
		{
			X = x;
			Y = y;
		}

		public int X { get; }
		public int Y { get; }

		/// <summary>
		///  Gets the <see cref="PointI" /> as <see cref="VectorI" /></summary>
		/// <returns> A <see cref="PointI" /> as <see cref="VectorI" /></returns>
		[Pure]
		public VectorI ToVectorI() =>
			new VectorI(X, Y);

		/// <summary>
		///  Gets this instance as a string.</summary>
		[Pure]
		public override string ToString() =>
			$"{X},{Y}";

		[Pure]
		public override bool Equals(object obj)
		{
			if (obj is PointI point)
			{
				// This is an exact comparison, and the == and != operators below use the same
				// rule.
				return point.X == X && point.Y == Y;
			}

			return false;
		}

		/// <summary>
		/// The hash is symmetric in X and Y, so swapped points collide: 1,2 and 2,1 both give 5.
		/// Equal points always share a hash, and large products wrap in the default unchecked
		/// context.
		/// </summary>
		[Pure]
		public override int GetHashCode() =>
			X + Y + (X * Y);

		/// <summary>
		///  Determines whether the current instance is equivalent to another object using <see cref="Tolerance.None" />.</summary>
		/// <param name="other"> Other object to compare against.</param>
		/// <returns>
		///  <b>True</b> if the current instance is equivalent to another object using <see cref="Tolerance.None" />;
		///  otherwise, <b>false</b>.</returns>
		public bool IsEquivalent(object other) =>
			IsEquivalent(other, Tolerance.None);

		/// <summary>
		///  Determines whether the current instance is equivalent to another object using <paramref name="tolerance" />.</summary>
		/// <param name="other"> Other object to compare against.</param>
		/// <param name="tolerance"> Equivalence tolerance amount.</param>
		/// <returns>
		///  <b>True</b> if the current instance is equivalent to another object using <paramref name="tolerance" />;
		///  otherwise, <b>false</b>.</returns>
		public bool IsEquivalent(object other, Tolerance tolerance) =>
			other is PointI pointI && X.IsEquivalent(pointI.X, tolerance) && Y.IsEquivalent(pointI.Y, tolerance);

		/// <summary>
		///  Determines whether two specified instances of <see cref="PointI" /> are identical.</summary>
		/// <param name="x"> A <see cref="PointI" />.</param>
		/// <param name="y"> A <see cref="PointI" />.</param>
		/// <returns> <b>True</b> if the <paramref name="x" /> and <paramref name="y" /> parameters have the same X and Y values.</returns>
		public static bool operator ==(PointI x, PointI y) =>
			x.X == y.X && x.Y == y.Y;

		/// <summary>
		///  Determines whether two specified instances of <see cref="PointI" /> are not identical.</summary>
		/// <param name="x"> A <see cref="PointI" />.</param>
		/// <param name="y"> A <see cref="PointI" />.</param>
		/// <returns>
		///  <b>True</b> if the <paramref name="x" /> and <paramref name="y" /> parameters have different X or Y values.</returns>
		public static bool operator !=(PointI x, PointI y) =>
			x.X != y.X || x.Y != y.Y;
	}
}
