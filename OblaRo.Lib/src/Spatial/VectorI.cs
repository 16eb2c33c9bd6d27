namespace OblaRo.Spatial
{
	/// <summary>
	/// Represents a vector of integers.
	/// </summary>
	public readonly struct VectorI
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="VectorI"/> structure.
		/// </summary>
		/// <param name="x">The horizontal location.</param>
		/// <param name="y">The vertical location.</param>
		public VectorI(int x, int y)
		{
			// Values are stored as given, with no range check. Negation is unchecked, so negating
			// int.MinValue gives int.MinValue again.
			X = x;
			Y = y;
		}

		/// <summary>
		/// Gets the x value.
		/// </summary>
		/// <value>The x value.</value>
		public int X { get; }

		/// <summary>
		/// Gets the y value.
		/// </summary>
		/// <value>The y value.</value>
		public int Y { get; }

		/// <summary>
		/// Negates the current vector and returns a new <see cref="VectorI"/>.
		/// </summary>
		/// <param name="vector">The vector.</param>
		/// <returns>VectorI.</returns>
		public static VectorI operator -(VectorI vector) => new(unchecked(-vector.X), unchecked(-vector.Y));
	}
}
