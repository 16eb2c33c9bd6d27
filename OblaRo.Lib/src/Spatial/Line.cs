using OblaRo.Collections;
using OblaRo.Extensions;


namespace OblaRo.Spatial
{
	/// <summary>
	///  A <see cref="Shape{TShape}" /> that contains exactly 2 points.</summary>
	public class Line : Shape<Line>
	{
		/// <summary>
		///  Initializes a new instance of the <see cref="Line" /> class with both end-points at the default point.</summary>
		public Line()
			: this(default(Point), default(Point))
		{
		}

		/// <summary>
		///  Initializes a new instance of the <see cref="Line" /> class using the head and tail.</summary>
		/// <param name="head"> The 'head' or first end-point of the line.</param>
		/// <param name="tail"> The 'tail' or second end-point of the lines.</param>
		public Line(Point head, Point tail)
			: base(new ReadOnlyArray<Point>(new[] { head, tail }, true))
		{
		}

		/// <summary>
		///  Gets the total amount of Points in the <see cref="Shape" />.</summary>
		protected override int MaxCount => 2;

		/// <summary>
		///  Gets whether the shape is empty.</summary>
		public override bool IsEmpty => ToVector().Length.IsEquivalent(0f);

		public override bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
		{
			// A zero-length line counts as empty wherever it sits. It is given the diagonal of
			// bounds instead of being fitted.
			if (IsEmpty && !bounds.IsEmpty)
			{
				return SetPoints(bounds.Diagonal);
			}

			return base.FitWithinBounds(bounds, maintainAspectRatio);
		}

		/// <summary>
		///  Gets or sets the first ('Head') point of the line.</summary>
		public Point Head
		{
			// Head is index 0 and Tail is index 1, and MaxCount keeps the line at two points.
			get => this[0];
			set => this[0] = value;
		}

		/// <summary>
		///  Gets or sets the second ('Tail') point of the line.</summary>
		public Point Tail
		{
			get => this[1];
			set => this[1] = value;
		}

		/// <summary>
		///  Represents the line as a vector.</summary>
		/// <returns> The vector equivalent of the line.</returns>
		public Vector ToVector() =>
			Tail - Head;

		public new Point this[int index]
		{
			get => base[index];
			set => base[index] = value;
		}
	}
}
