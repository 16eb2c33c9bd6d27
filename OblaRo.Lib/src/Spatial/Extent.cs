using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;


namespace OblaRo.Spatial
{
	/// <summary>
	///  {[Location (left & top)] [Size (width & height)]}</summary>
	[DataContract]
	public readonly struct Extent : IBounded, IHasWidthAndHeight, ICanBeEmpty, IEquivalence, ICanTransform<Extent>
	{
		public Extent(Extent extent)
			: this(extent.X, extent.Y, extent.Width, extent.Height)
		{
		}

		/// <summary>
		///  Creates an <see cref="Extent" /> with origins at 0,0 and the specified <see cref="Size" />.</summary>
		public Extent(Size size)
			: this(Point.Origin, size)
		{
		}

		/// <summary>
		///  Creates an <see cref="Extent" /> with origins at 0,0 and the specified dimensions.</summary>
		public Extent(float width, float height)
			: this(0f, 0f, width, height)
		{
		}

		/// <summary>
		///  Constructs a <see cref="Extent" /> from the properties of a point and size.</summary>
		public Extent(Point point, Size size)
			: this(point.X, point.Y, size.Width, size.Height)
		{
		}

		/// <summary>
		///  Constructs a <see cref="Extent" /> from the properties of a point and size.</summary>
		public Extent(Point topLeft, Point bottomRight)
			: this(topLeft, (Size)(bottomRight - topLeft))
		{
		}

		/// <summary>
		///  Constructs a <see cref="Extent" /> from individual float types.</summary>
		public Extent(float x, float y, float width, float height)
		{
			// Every constructor ends here, so an Extent built through them has finite coordinates
			// and a non-negative size; default(Extent) skips these checks.
			Guard.IsNotNanOrInfinity(x, "x");
			Guard.IsNotNanOrInfinity(y, "y");
			Guard.IsNotNanOrInfinity(width, "width");
			Guard.IsNotNanOrInfinity(height, "height");
			Guard.IsNonNegative(width, "width");
			Guard.IsNonNegative(height, "height");

			TopLeft = new Point(x, y);
			Size = new Size(width, height);
		}

		/// <summary>
		///  This boundary will always contain all other possibilities.</summary>
		public static Extent Max
		{
			// Halving the left and top keeps Right and Bottom finite. MinValue / 2 + MaxValue is
			// MaxValue / 2, so the span runs from -MaxValue / 2 to +MaxValue / 2.
			[DebuggerStepThrough] get => new Extent(float.MinValue / 2, float.MinValue / 2, float.MaxValue, float.MaxValue);
		}

		/// <summary>
		///  Gets the points at which vertical and horizontal segments intersect on the top-left corner of the extent.</summary>
		[DataMember]
		public Point TopLeft { get; }

		/// <summary>
		///  Gets the points at which vertical and horizontal segments intersect on the top-right corner of the extent.</summary>
		public Point TopRight => new Point(Right, Top);

		/// <summary>
		///  Gets the points at which vertical and horizontal segments intersect on the bottom-left corner of the extent.</summary>
		public Point BottomLeft => new Point(Left, Bottom);

		/// <summary>
		///  Gets the points at which vertical and horizontal segments intersect on the bottom-right corner of the extent.</summary>
		public Point BottomRight => new Point(Right, Bottom);

		/// <summary>
		///  Gets the width and height values of the extent.</summary>
		[DataMember]
		public Size Size { get; }

		/// <summary>
		///  Gets the x-axis intersection of the point used to construct the extent.</summary>
		[DataMember]
		public float X => TopLeft.X;

		/// <summary>
		///  Gets the y-axis intersection of the point used to construct the extent.</summary>
		[DataMember]
		public float Y => TopLeft.Y;

		/// <summary>
		///  Gets the width value used to construct the extent.</summary>
		[DataMember]
		public float Width => Size.Width;

		/// <summary>
		///  Gets the height value used to construct the extent.</summary>
		[DataMember]
		public float Height => Size.Height;

		/// <summary>
		///  Gets the top edge y-position of the extent.</summary>
		[DataMember]
		public float Top => TopLeft.Y;

		/// <summary>
		///  Gets the bottom edge y-position of the extent.</summary>
		[DataMember]
		public float Bottom => TopLeft.Y + Size.Height;

		/// <summary>
		///  Gets the left edge x-position of the extent.</summary>
		[DataMember]
		public float Left => TopLeft.X;

		/// <summary>
		/// Gets the right edge x-position of the extent.</summary>
		[DataMember]
		public float Right => TopLeft.X + Size.Width;

		/// <summary>
		///  Gets the width or height of the boundary, whichever is larger.</summary>
		/// <seealso cref="SmallestDimension" />
		public float LargestDimension => Math.Max(Width, Height);

		/// <summary>
		///  Gets the width or height of the boundary, whichever is smaller.</summary>
		/// <seealso cref="LargestDimension" />
		public float SmallestDimension => Math.Min(Width, Height);

		/// <summary>
		///  Gets a new <see cref="Extent" /> whose <see cref="SmallestDimension" /> is equal to <see cref="Width" /> and
		/// <see cref="Height" />.</summary>
		/// <seealso cref="SmallestDimension" />
		/// <seealso cref="LargestInsideSquare" />
		public Extent LargestInsideSquare
		{
			get
			{
				float min = SmallestDimension;
				// The square is centred in the slack of the longer side. For example, 10 x 4 at
				// 0,0 gives a 4 x 4 square at 3,0.
				return new Extent(X + (Width - min) / 2f, Y + (Height - min) / 2f, min, min);
			}
		}

		/// <summary>
		///  All two points together needed to describe the outer limitations of the extent.</summary>
		public IReadOnlyArray<Point> Diagonal =>
			ReadOnlyArray.AsReadOnlyArray(TopLeft, BottomRight);

		/// <summary>
		///  Gets a read-only collection of the points that describe the extent.</summary>
		public IReadOnlyArray<Point> Points =>
			ReadOnlyArray.AsReadOnlyArray(TopLeft, TopRight, BottomRight, BottomLeft);

		/// <summary>
		///  Gets the <see cref="Aspect" /> based on the width and height.</summary>
		public Aspect Aspect => new Aspect(Width, Height);

		/// <summary>
		///  Gets the <see cref="Extent" />.</summary>
		public Extent Bounds => this;

		/// <summary>
		///  Gets the middle of the extent.</summary>
		[DataMember]
		public Point Center => new Point(X + (Width / 2f), Y + (Height / 2f));

		/// <summary>
		///  When <see cref="TopLeft" />'s and <see cref="Size" />'s <see cref="ICanBeValid.IsValid" />s are true.</summary>
		public bool IsValid => TopLeft.IsValid && Size.IsValid;

		/// <summary>
		///  Gets whether the <see cref="Size" /> is empty.</summary>
		/// <seealso cref="Size" />
		/// <seealso cref="ICanBeEmpty.IsEmpty" />
		public bool IsEmpty => Size.IsEmpty;

		public float Area => Size.Area;

		/// <summary>
		///  Gets the area inside.</summary>
		[Pure]
		public Rectangle ToRectangle() =>
			new(this);

		/// <summary>
		///  Gets the amount of overlap present with another extent.</summary>
		/// <param name="other"></param>
		/// <returns> Percent of overlap between 0% and 100%.</returns>
		[Pure, DebuggerStepThrough]
		public float GetPercentOverlap(Extent other)
		{
			// If not overlapping, there's no need to calculate.
			if (!IsOverlapping(other, OverlapCriteria.Any))
			{
				// Any counts touching edges as overlap. Edge-to-edge extents therefore still reach
				// the calculation below, where Intersect gives them a tiny non-zero area.
				return 0;
			}

			// Determine how much percent overlap there is.
			float intersectArea = Intersect(other).Area;
			// This is intersection over union, a fraction from 0 to 1. Two 2 x 2 squares offset by
			// 1 share 2 units of a union of 6, giving about 0.33.
			float unionArea = Area + other.Area - intersectArea;
			return intersectArea / unionArea;
		}

		/// <summary>
		///  Scales the extent by the given amount.</summary>
		/// <param name="scale"> Amount to scale by.</param>
		/// <returns> The scaled extent.</returns>
		[DebuggerStepThrough]
		[Pure]
		public Extent Scale(float scale) => this.Scale(scale, scale);

		/// <summary>
		///  Scales the extent by the given amount.</summary>
		/// <param name="scale"> Amount to scale by.</param>
		/// <returns> The scaled extent.</returns>
		[DebuggerStepThrough]
		[Pure]
		public Extent Scale(Vector scale) =>
			this.Scale(scale.X, scale.Y);

		/// <summary>
		///  Scales the extent by the given amount.</summary>
		/// <param name="x"> X-axis amount to scale by.</param>
		/// <param name="y"> Y-axis amount to scale by.</param>
		/// <returns> The scaled extent.</returns>
		[DebuggerStepThrough]
		[Pure]
		public Extent Scale(float x, float y)
		{
			// Position is scaled about the origin along with size, so 2,3 4 x 5 scaled by 2 gives
			// 4,6 8 x 10. A negative factor makes a negative size and fails the constructor check.
			return new Extent(X * x, Y * y, Width * x, Height * y);
		}

		/// <summary>
		///  Truncates the extent to help avoid boundary problems caused by floating-point stack exchange.</summary>
		/// <param name="bounds"> Bounds to truncate.</param>
		/// <returns> A new, slightly smaller, truncated extent.</returns>
		/// <remarks> Floating point operations can sometimes cause slight overflow/underflows in data, especially when
		/// clamping values. This performs slight adjustments when required to ensure the final boundary is contained
		/// within <paramref name="bounds" />, while keeping each dimension at least 1e-05.</remarks>
		[Pure]
		public Extent Truncate(Extent bounds)
		{
			float left = X;
			float top = Y;
			float width = Width;
			float height = Height;

			// Left and top are clipped first and move the origin, so the right and bottom checks
			// below measure from the clipped position. For example, 0..10 within 2..8 becomes
			// width 8 at 2, then width 6, which is 2..8.
			if (left < bounds.Left)
			{
				// The 1e-05 floor keeps a size even when the extent lies wholly outside bounds,
				// and then the result is not inside bounds.
				width = Math.Max(1e-05f, width - (bounds.Left - left));
				left = bounds.Left;
			}

			if (top < bounds.Top)
			{
				height = Math.Max(1e-05f, height - (bounds.Top - top));
				top = bounds.Top;
			}

			if (left + width > bounds.Right)
			{
				width = Math.Max(1e-05f, bounds.Right - left);
			}

			if (top + height > bounds.Bottom)
			{
				height = Math.Max(1e-05f, bounds.Bottom - top);
			}

			// if the size changed, note a warning
			bool isWidthLarger = width > Width;
			bool isHeightLarger = height > Height;
			// Clipping only shrinks. Growth can come only from the 1e-05 floor, when an original
			// dimension was already below it.
			if (isWidthLarger || isHeightLarger)
			{
				Log.Warning("Truncated boundary is larger than it was prior", LogAspect.Spatial_GeometryOperation);
			}

			return new Extent(left, top, width, height);
		}

		/// <summary>
		///  Provides a string representation of the extent.</summary>
		/// <returns> A formatted string.</returns>
		public override string ToString() =>
			$"{Left.ToStringInvariant("0.####")},{Top.ToStringInvariant("0.####")} {Right.ToStringInvariant("0.####")},{Bottom.ToStringInvariant("0.####")}";

		public Extent Transform(ITransform matrix)
		{
			return matrix.Transform(this);
		}

		public ITransformationMatrix GetTransformTo(Extent to)
		{
			var transform = new TransformationMatrix();
			// This scales about this extent's centre, so the result takes the target's size but
			// keeps this centre. A zero Width or Height gives an infinite or NaN factor.
			var vectorScale = new Vector(to.Width / Width, to.Height / Height);
			transform.Scale(vectorScale, this.Center);
			return transform;
		}

		/// <summary>
		///  Constraints extent to given constraint dimensions.</summary>
		/// <param name="constraint"> Constraint dimensions.</param>
		/// <param name="constrained"> The constrained extent.</param>
		/// <returns> <b>True</b> if was successful at constraining extent.</returns>
		public bool TryConstrain(Extent constraint, out Extent constrained)
		{
			// This is set before any return, so the out value is default whenever false is
			// returned.
			constrained = default;

			// Cannot be constrained if the constraint boundary is smaller!
			if (constraint.Width < Width || constraint.Height < Height)
			{
				return false;
			}

			// Find the y displacement
			float displaceX = 0f;
			float displaceY = 0f;
			// The extent is only moved, never resized. Because the constraint is at least as tall,
			// pulling the top down cannot push the bottom out. For example, y 0..4 in 2..10 moves
			// by 2 to 2..6.
			if (constraint.Top > Top)
			{
				displaceY = constraint.Top - Top;
			}
			else if (constraint.Bottom < Bottom)
			{
				displaceY = constraint.Bottom - Bottom;
			}

			// Find the x displacement
			if (constraint.Left > Left)
			{
				displaceX = constraint.Left - Left;
			}
			else if (constraint.Right < Right)
			{
				displaceX = constraint.Right - Right;
			}

			constrained = Translate(new Vector(displaceX, displaceY));
			return true;
		}

		/// <summary>
		///  Expands the extent horizontally or vertically to fit the given aspect ratio.</summary>
		/// <param name="aspect"> Aspect ratio.</param>
		/// <param name="constraint"> Constraint boundary.</param>
		/// <returns> A new, possibly larger, extent.</returns>
		[Pure]
		public Extent Expand(Aspect aspect, Extent? constraint = null)
		{
			Extent constraintValue = constraint ?? Extent.Max;
			Extent expanded = this;
			// Ratio is used as width over height here. A narrower extent grows equally left and
			// right toward Ratio * Height, capped at the constraint width. For example, 4 x 4
			// toward a ratio of 2 grows by 2 each side to 8 wide. A cap below the current size
			// gives a negative amount and narrows the extent instead.
			if (Aspect.Ratio < aspect.Ratio)
			{
				// Fix horizontally
				float amount = (Math.Min(constraintValue.Width, aspect.Ratio * Height) - Width) / 2f;
				expanded = Expand(new Thickness(amount, 0f, amount, 0f));
			}
			else
			{
				// Fix vertically
				float amount = (Math.Min(constraintValue.Height, Width / aspect.Ratio) - Height) / 2f;
				expanded = Expand(new Thickness(0f, amount, 0f, amount));
			}

			// Without a constraint the result is never moved. With a constraint too small to hold
			// it, the unmoved expansion is returned.
			if (constraint == null || !expanded.TryConstrain(constraint.Value, out Extent constrained))
			{
				return expanded;
			}

			return constrained;
		}

		/// <summary>
		///  Expands the extent to only as large as the second one.</summary>
		/// <param name="other"> Other extent.</param>
		/// <returns> The new, possibly larger, extent.</returns>
		[Pure]
		public Extent Expand(Extent other)
		{
			// This is the smallest extent that holds both, and any gap between them is included.
			float left = Math.Min(Left, other.Left);
			float top = Math.Min(Top, other.Top);
			float right = Math.Max(Right, other.Right);
			float bottom = Math.Max(Bottom, other.Bottom);
			return new Extent(left, top, right - left, bottom - top);
		}

		/// <summary>
		///  Expands the extent size by the given amount.</summary>
		/// <param name="amount"> Amount to expand by.</param>
		/// <returns> The new, possibly larger, extent.</returns>
		[Pure]
		public Extent Expand(float amount) =>
			Inset(-amount);

		/// <summary>
		///  Expands the extent size by the given amount.</summary>
		/// <param name="amount"> Amount to expand by.</param>
		/// <returns> The new, possibly larger, extent.</returns>
		[Pure]
		public Extent Expand(Vector amount)
		{
			// Inset clamps only positive amounts, so expansion is unbounded. Any clamped vector
			// Inset writes back goes to this local and is dropped.
			Vector inset = -amount;
			return Inset(ref inset);
		}

		/// <summary>
		///  Expands the extent size by the given amount.</summary>
		/// <param name="amount"> Amount to expand by.</param>
		/// <returns> The new, possibly larger, extent.</returns>
		[Pure]
		public Extent Expand(Thickness amount)
		{
			return new Extent(X - amount.Left, Y - amount.Top, Width + amount.Horizontal, Height + amount.Vertical);
		}

		/// <summary>
		///  Converts the extent of the drawable view into a set of view <see cref="Points" />.</summary>
		public IReadOnlyArray<Point> ToPoints()
		{
			return ReadOnlyArray.AsReadOnlyArray(TopLeft, TopRight, BottomRight, BottomLeft);
		}

		/// <summary>
		///  Intersects the extent with a boundary.</summary>
		/// <param name="bounds"> Boundary to fit with.</param>
		/// <param name="maintainAspectRatio"> A value indicating whether the aspect-ratio should be maintained.</param>
		/// <returns> An <see cref="Extent" /> instance that fits within the bounds.</returns>
		[Pure]
		public Extent FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
		{
			// An empty bounds is rejected before any other work.
			Guard.IsNotNullOrEmpty(bounds, nameof(bounds));

			// Without aspect the result is bounds itself. With it, the size is scaled by the
			// smaller of the two axis ratios and offset from the bounds' top-left by half the
			// unused space. For example, 10 x 5 into 20 x 20 scales by 2 to 20 x 10, offset by
			// 0,5.
			if (!maintainAspectRatio)
			{
				return bounds;
			}

			// Calculate new ratio.
			float ratio = Math.Min(bounds.Width / Width, bounds.Height / Height);

			// Create new inset according to ratio.
			Vector newInset = new Vector((bounds.Width - (Width * ratio)) / 2f, (bounds.Height - (Height * ratio)) / 2f);

			// Move and resize boundary.
			return new Extent(bounds.X + newInset.X, bounds.Y + newInset.Y, Width * ratio, Height * ratio);
		}

		/// <summary>
		///  Intersects one extent with another.</summary>
		/// <param name="other"> Other extent to intersect with.</param>
		/// <returns> The instance that would be created if the intersection is possible.</returns>
		/// <remarks> If the intersection would result in an empty x or y displacement, then
		/// <see cref="Tolerance.DefaultOffset" /> will be used to keep the size from collapsing.</remarks>
		[Pure]
		public Extent Intersect(Extent other)
		{
			// Disjoint or touching extents still yield an extent, because a non-positive span is
			// replaced by Tolerance.DefaultOffset. For example, x 0..2 and 3..5 gives left 3 with
			// the offset as width, so test for overlap first where that matters.
			float left = Math.Max(Left, other.Left);
			float top = Math.Max(Top, other.Top);
			float right = Math.Min(Right, other.Right);
			float bottom = Math.Min(Bottom, other.Bottom);
			float xDisplacement = right - left;
			float yDisplacement = bottom - top;
			if (xDisplacement.IsLessThanOrEquivalent(0f))
			{
				xDisplacement = Tolerance.DefaultOffset.Value;
			}

			if (yDisplacement.IsLessThanOrEquivalent(0f))
			{
				yDisplacement = Tolerance.DefaultOffset.Value;
			}

			return new Extent(left, top, xDisplacement, yDisplacement);
		}

		/// <summary>
		///  Shrinks the extent boundary by the given amount.</summary>
		/// <param name="amount"> Amount to shrink by.</param>
		/// <returns> The new, possibly smaller, boundary.</returns>
		[Pure]
		public Extent Inset(float amount)
		{
			var inset = new Vector(amount, amount);
			return Inset(ref inset);
		}

		/// <summary>
		///  Shrinks the extent boundary by the given amount.</summary>
		/// <param name="amount"> Amount to shrink by.</param>
		/// <returns> The new, possibly smaller, boundary.</returns>
		[Pure]
		public Extent Inset(ref Vector amount)
		{
			float x = amount.X;
			float y = amount.Y;
			// An inset above half a dimension would make that dimension negative, so it is cut to
			// just under half. Negative amounts, as used by Expand, are never clamped.
			if (x > Width / 2f)
			{
				x = (Width / 2f) - Tolerance.DefaultOffset.Value;
			}

			if (y > Height / 2f)
			{
				y = (Height / 2f) - Tolerance.DefaultOffset.Value;
			}

			// The caller's vector is overwritten only when clamped, so it reports the inset
			// actually applied.
			if (!x.IsEquivalent(amount.X) || !y.IsEquivalent(amount.Y))
			{
				amount = new Vector(x, y);
			}

			// The origin moves in by the inset and the size shrinks by it on both sides. For
			// example, 10 wide with an inset of 2 gives 6 wide, starting 2 further right.
			Extent inset = Translate(amount);
			return new Extent(inset.X, inset.Y, Width - (2f * amount.X), Height - (2f * amount.Y));
		}

		/// <summary>
		///  Shrinks the extent boundary by the given amount.</summary>
		/// <param name="amount"> Amount to shrink by.</param>
		/// <returns> The new, possibly smaller, boundary.</returns>
		[Pure]
		public Extent Inset(ref Thickness amount)
		{
			if (amount.Horizontal > Width)
			{
				float ratio = amount.Left / amount.Horizontal;
				float newHorizontal = Width - Tolerance.DefaultOffset.Value;
				amount = new Thickness(newHorizontal * ratio, amount.Top, newHorizontal * (1f - ratio), amount.Bottom);
			}

			if (amount.Vertical > Height)
			{
				float ratio = amount.Top / amount.Vertical;
				float newHorizontal = Height - Tolerance.DefaultOffset.Value;
				amount = new Thickness(amount.Left, newHorizontal * ratio, amount.Right, newHorizontal * (1f - ratio));
			}

			var thicknessInset = new Vector(amount.Left, amount.Top);
			Extent inset = Translate(thicknessInset);
			amount = new Thickness(thicknessInset.X, thicknessInset.Y, amount.Right, amount.Bottom);
			return new Extent(inset.X, inset.Y, Width - amount.Horizontal, Height - amount.Vertical);
		}

		/// <summary>
		///  Translates the extent by the given amount.</summary>
		/// <param name="offset"> Amount to translate by.</param>
		/// <returns> A new translated extent.</returns>
		[Pure]
		public Extent Translate(Vector offset)
		{
			return new Extent(TopLeft + offset, Size);
		}

		/// <summary>
		///  Translates the extent by the given amount and sets vector to new offset.</summary>
		/// <param name="offset"> Amount to translate by.</param>
		/// <param name="constraint"> Constraint boundary.</param>
		/// <returns> A new translated extent.</returns>
		[Pure]
		public Extent Translate(ref Vector offset, Extent constraint)
		{
			float x = offset.X;
			float y = offset.Y;

			// Check horizontal translation
			if (Width <= constraint.Width)
			{
				// Each axis is clamped only when the extent fits in the constraint on that axis.
				// For example, Left 0 and Right 4 in 0..10 with x of 8 is cut to 6, so Right lands
				// on 10.
				if (Left + offset.X < constraint.Left)
				{
					x = constraint.Left - Left;
				}
				else if (Right + offset.X > constraint.Right)
				{
					x = constraint.Right - Right;
				}
			}
			else
			{
				// The extent is too wide to fit, so no horizontal move is made at all.
				x = 0;
			}

			// Check vertical translation
			if (Height <= constraint.Height)
			{
				if (Top + offset.Y < constraint.Top)
				{
					y = constraint.Top - Top;
				}
				else if (Bottom + offset.Y > constraint.Bottom)
				{
					y = constraint.Bottom - Bottom;
				}
			}
			else
			{
				y = 0;
			}

			// The offset is written back only when changed, so the caller sees the offset actually
			// used.
			if (!x.IsEquivalent(offset.X) || !y.IsEquivalent(offset.Y))
			{
				offset = new Vector(x, y);
			}

			return Translate(offset);
		}

		bool IEquivalence.IsEquivalent(object other) =>
			other is Extent otherExtent && IsEquivalent(otherExtent);

		bool IEquivalence.IsEquivalent(object other, Tolerance tolerance) =>
			other is Extent otherExtent && IsEquivalent(otherExtent, tolerance);

		/// <summary>
		///  Determines whether the current instance is equivalent to another object using <see cref="Spatial.Tolerance" />.</summary>
		/// <param name="other"> Other object to compare against.</param>
		/// <returns>
		///  <b>True</b> if the current instance is equivalent to another object using <see cref="Spatial.Tolerance" />;
		///  otherwise, <b>false</b>.</returns>
		public bool IsEquivalent(Extent other) =>
			IsEquivalent(other, Tolerance.Offset(1e-05f));

		/// <summary>
		///  Determines whether the current instance is equivalent to another object using <paramref name="tolerance" />.</summary>
		/// <param name="other"> Other object to compare against.</param>
		/// <param name="tolerance"> Equivalence tolerance amount.</param>
		/// <returns>
		///  <b>True</b> if the current instance is equivalent to another object using <paramref name="tolerance" />;
		///  otherwise, <b>false</b>.</returns>
		public bool IsEquivalent(Extent other, Tolerance tolerance) =>
			X.IsEquivalent(other.X, tolerance) && Y.IsEquivalent(other.Y, tolerance) && Width.IsEquivalent(other.Width, tolerance) &&
			Height.IsEquivalent(other.Height, tolerance);

		/// <summary>
		///  Determines the type of overlap between boundaries.</summary>
		/// <param name="other"> Other boundary.</param>
		/// <param name="criteria">
		///  Inclusive criteria determines whether overlaps can still occur when one boundary touches another but there is no
		///  "real" overlapping.</param>
		/// <returns> <b>True</b> if the boundaries overlap.</returns>
		public bool IsOverlapping(Extent other, OverlapCriteria criteria = OverlapCriteria.Any) =>
			IsOverlapping(other, criteria, Tolerance.Offset(1e-05f));

		/// <summary>
		///  Determines the type of overlap between boundaries.</summary>
		/// <param name="other"> Other boundary.</param>
		/// <param name="criteria">
		///  Inclusive criteria determines whether overlaps can still occur when one boundary touches another but there is no
		///  "real" overlapping.</param>
		/// <returns> <b>True</b> if the boundaries overlap.</returns>
		public bool IsOverlapping(Extent other, OverlapCriteria criteria, Tolerance tolerance)
		{
			// Check if each bounds are complete overlaps
			int completeOverlaps = 0;
			// Corners are tested against other with tolerance, and CompletelyInside needs all
			// four.
			completeOverlaps += TopLeft.IsWithin(other, tolerance) ? 1 : 0;
			completeOverlaps += TopRight.IsWithin(other, tolerance) ? 1 : 0;
			completeOverlaps += BottomRight.IsWithin(other, tolerance) ? 1 : 0;
			completeOverlaps += BottomLeft.IsWithin(other, tolerance) ? 1 : 0;
			bool completelyInside = completeOverlaps == 4;

			// Check if they are intersecting
			bool intersectingHorizontal = Left <= other.Right && Right >= other.Left;
			bool intersectingVertical = Top <= other.Bottom && Bottom >= other.Top;
			// The edge tests are exact and inclusive, so sharing only an edge or a corner counts
			// as intersecting.
			bool intersecting = intersectingHorizontal && intersectingVertical;

			// Determine if they are overlapping
			switch (criteria)
			{
				// Neither completely inside nor touching bounds
				case OverlapCriteria.None:
					return !intersecting;

				// Completely contained within bounds
				case OverlapCriteria.CompletelyInside:
					return completelyInside;

				// Around bounds edges
				case OverlapCriteria.TouchingBounds:
					// Partial overlap counts here too, not only edge contact: this is anything
					// intersecting that is not fully inside.
					return !completelyInside && intersecting;

				// Anywhere overlapping
				case OverlapCriteria.Any:
					return intersecting;
			}

			// This is reached only for a criteria value outside the four handled cases.
			Guard.ThrowUnexpected(nameof(IsOverlapping));
			return default;
		}

		/// <summary>
		///  Determines the scale origin
		/// </summary>
		public bool TryFindScaleOrigin(Extent scaled, out Point scaleOrigin)
		{
			return TryFindScaleOrigin(scaled, out scaleOrigin, Tolerance.Offset(1e-05f));
		}

		/// <summary>
		///  Determines the scale origin
		/// </summary>
		public bool TryFindScaleOrigin(Extent scaled, out Point scaleOrigin, Tolerance tolerance)
		{
			bool topLeftMatches = TopLeft.IsEquivalent(scaled.TopLeft, tolerance);
			bool topRightMatches = TopRight.IsEquivalent(scaled.TopRight, tolerance);
			bool bottomRightMatches = BottomRight.IsEquivalent(scaled.BottomRight, tolerance);
			bool bottomLeftMatches = BottomLeft.IsEquivalent(scaled.BottomLeft, tolerance);
			// An unscaled extent matches all four corners, and no matching corner means a move.
			// Only one or two matches give an origin.
			int matches = (topLeftMatches ? 1 : 0) +
				(topRightMatches ? 1 : 0) +
				(bottomRightMatches ? 1 : 0) +
				(bottomLeftMatches ? 1 : 0);

			// Invalid case
			if (matches == 0 || matches > 2)
			{
				scaleOrigin = default;
				return false;
			}

			// If only one matches, then it's easy
			if (matches == 1)
			{
				// Return the one that matches
				if (topLeftMatches)
				{
					scaleOrigin = TopLeft;
				}
				else if (topRightMatches)
				{
					scaleOrigin = TopRight;
				}
				else if (bottomRightMatches)
				{
					scaleOrigin = BottomRight;
				}
				else
				{
					scaleOrigin = BottomLeft;
				}

				return true;
			}

			// If we've got two, it gets tricky
			if (topLeftMatches && topRightMatches)
			{
				// Two matching corners on one edge mean scaling along a single axis, so the origin
				// is that edge's midpoint. For example, 10 x 10 at 0,0 scaled to 20 x 10 at 0,0
				// keeps the left edge and gives 0,5.
				scaleOrigin = Point.Average(TopLeft, TopRight);
			}
			else if (topRightMatches && bottomRightMatches)
			{
				scaleOrigin = Point.Average(TopRight, BottomRight);
			}
			else if (bottomRightMatches && bottomLeftMatches)
			{
				scaleOrigin = Point.Average(BottomRight, BottomLeft);
			}
			else if (bottomLeftMatches && topLeftMatches)
			{
				scaleOrigin = Point.Average(BottomLeft, TopLeft);
			}
			else
			{
				// Matching diagonal corners give no single origin.
				scaleOrigin = default;
				return false;
			}

			return true;
		}

		/// <summary>
		///  Attempts to parse an <see cref="Extent" /> from an input string.</summary>
		/// <param name="s"> String to parse.</param>
		/// <param name="extent"> The resulting boundary.</param>
		/// <returns> <b>True</b> if the <paramref name="s" /> value is a valid <see cref="Extent" />.</returns>
		/// <remarks>
		///  The expected format should be: <code>x1,y1 x2,y2</code> where whitespace and
		///  commas are acceptable delimiters, and x1, y1, x2, and y2 are numbers
		///  (ex. 5.1234,1.5679 20.6789,17.9156).
		/// </remarks>
		public static bool TryParse(string s, out Extent extent)
		{
			// Empty entries are kept, so exactly one space or comma may separate the numbers. "1,
			// 2 3,4" splits into five parts and fails, and a null string fails too.
			string[] values = s?.Split(new[] { ' ', ',' });
			if (values != null && values.Length == 4 &&
				float.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float x1) &&
				float.TryParse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture, out float y1) &&
				float.TryParse(values[2], NumberStyles.Any, CultureInfo.InvariantCulture, out float x2) &&
				float.TryParse(values[3], NumberStyles.Any, CultureInfo.InvariantCulture, out float y2))
			{
				// Corners may come in either order, so "10,8 2,3" gives 2,3 with size 8 x 5.
				var left = Math.Min(x1, x2);
				var right = Math.Max(x1, x2);
				var top = Math.Min(y1, y2);
				var bottom = Math.Max(y1, y2);
				extent = new Extent(left, top, right - left, bottom - top);
				return true;
			}

			extent = default;
			return false;
		}


		/// <summary>
		///  Gets the overall bounds that encompass the given collection of extents,
		///  i.e. the minimum left and top and the maximum right and bottom.</summary>
		/// <param name="extents"> Extents to enclose.</param>
		/// <returns> The enclosing extent, or the default extent when there are none.</returns>
		public static Extent GetBounds(IEnumerable<Extent> extents)
		{
			// Empty input leaves min above max and falls through to default below.
			float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
			foreach (var rect in extents)
			{
				if (rect.Left < minX)
				{
					minX = rect.Left;
				}

				if (rect.Top < minY)
				{
					minY = rect.Top;
				}

				if (rect.Right > maxX)
				{
					maxX = rect.Right;
				}

				if (rect.Bottom > maxY)
				{
					maxY = rect.Bottom;
				}
			}

			if (maxY < minY || maxX < minX)
			{
				return default;
			}

			return new Extent(minX, minY, maxX - minX, maxY - minY);
		}
	}
}
