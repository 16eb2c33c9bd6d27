/*
 * Keeps an axis-aligned rectangle as four corner points in TopLeft, TopRight, BottomRight,
 * BottomLeft order. X, Y, Width, Height and Size are views of those corners, and setting any of
 * them routes a new extent through FitWithinBounds. The generic layer only adds typed cloning and
 * CloneEmpty through TSelf's parameterless constructor. OnChanged completes a three-point list and
 * puts the corners back into canonical order. It then compares against cached values so that
 * property notifications name only the values that moved. Corner dragging is split between
 * PreviewSetPoint, which computes the new rectangle and corner index, and SetPoint, which applies
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Spatial;

/// <summary>
/// Generalized, abstract class of rectangular or square shapes.
/// </summary>
public abstract class RectangularShape<TSelf> : RectangularShape, ICanClone<TSelf>
	where TSelf : RectangularShape<TSelf>, new() {
	#region Constructors
	/// <summary>Allow derived types to construct any way that they wish.</summary>
	protected RectangularShape() { }

	protected RectangularShape(Extent rect)
		: base(rect) {
	}

	protected RectangularShape(Point p, Size s)
		: base(p, s) {
	}

	protected RectangularShape(float x, float y, float width, float height)
		: base(x, y, width, height) {
	}
	#endregion

	public override Shape CloneEmpty() =>
		new TSelf();

	TSelf ICanClone<TSelf>.Clone(bool deepCopy) =>
		(TSelf)Clone(deepCopy)!;
}

/// <summary>
/// Generalized, abstract class of rectangular or square shapes.
/// </summary>
public abstract class RectangularShape : Shape, IBounded {
	#region Constants
	// These values are geometrically named in a counter-clockwise order, but visually these values are clockwise from top-left.
	const int IndexTopLeft = 0;
	const int IndexTopRight = 1;
	const int IndexBottomRight = 2;
	const int IndexBottomLeft = 3;
	#endregion

	/// <summary>
	/// The parameterless constructor starts as a zero-size extent at the origin.
	/// </summary>
	protected RectangularShape()
		: this(0, 0, 0, 0) {
	}

	protected RectangularShape(Point p, Size s)
		: this(p.X, p.Y, s.Width, s.Height) {
	}

	protected RectangularShape(Extent rect)
		: this(rect.X, rect.Y, rect.Width, rect.Height) {
	}

	/// <summary>
	/// Corners come from the extent's ToPoints. Adjacent-duplicate removal is switched off on the
	/// point list, so the coinciding corners of a zero-width or zero-height rectangle stay separate
	/// entries, as MinCount and MaxCount require four.
	/// </summary>
	protected RectangularShape(float x, float y, float width, float height)
		: base(new Extent(x, y, width, height).ToPoints()) => PointsInternal.AutoDedupeAdjacent = false;
	#region ToString
	/// <summary>
	/// Prints as {x,y wxh, ratio} with at most three decimals in invariant culture; an empty shape
	/// falls back to the base text.
	/// </summary>
	public override string ToString() =>
		IsEmpty
			? base.ToString()
			: $"{{{X.ToStringInvariant("0.###")},{Y.ToStringInvariant("0.###")} {Width.ToStringInvariant("0.###")}x{Height.ToStringInvariant("0.###")}, {Aspect.Ratio.ToStringInvariant("0.###")}}}";
	#endregion
	#region FitWithinBounds
	/// <summary>
	/// Except for the aspect-ratio case and an empty target on a non-empty shape, the corners are
	/// replaced by those of the given bounds. An extent equivalent to the current bounds returns
	/// false and makes no change.
	/// </summary>
	public override bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false) {
		if (!IsEmpty && (maintainAspectRatio || bounds.IsEmpty)) {
			return base.FitWithinBounds(bounds, maintainAspectRatio);
		}
		if (Bounds.IsEquivalent(bounds)) {
			return false;
		}

		return SetPoints(bounds.Points);
	}
	#endregion
	#region Resizing
	/// <summary>
	/// Expanding is an inset by the negated amount; the cap in Inset only applies above half a
	/// side, so negative insets are never capped.
	/// </summary>
	public bool Expand(float amount) =>
		Inset(-amount);

	public bool Expand(ref Vector amount) {
		var insetAmount = -amount;
		return Inset(ref insetAmount);
	}

	public bool Inset(float amount) {
		var vector = new Vector(amount, amount);
		return Inset(ref vector);
	}

	/// <summary>
	/// Moves the origin by the inset and shrinks each side by twice it. Example: a 10x4 rectangle
	/// at 0,0 inset by 1 becomes 8x2 at 1,1, while a Y inset of 3 on that height is capped to 2
	/// minus the default offset.
	/// </summary>
	public bool Inset(ref Vector amount) {
		Guard.IsFalse(IsEmpty);
		float x = amount.X;
		float y = amount.Y;
		// An inset larger than half a side is capped just under half, so the shape keeps a
		// small positive size; amount is written back with the value actually used.
		if (x > Width / 2) {
			x = Width / 2 - Tolerance.DefaultOffset.Value;
		}
		if (y > Height / 2) {
			y = Height / 2 - Tolerance.DefaultOffset.Value;
		}
		if (!x.IsEquivalent(amount.X) || !y.IsEquivalent(amount.Y)) {
			amount = new Vector(x, y);
		}
		using (BeginNotifySuspensionScopeLocked(false)) {
			// Translate can change amount through its ref, and the sizes are reduced by whatever
			// value it leaves; a failed translation leaves the size unchanged.
			if (!Translate(ref amount)) {
				return false;
			}
			Width -= 2 * amount.X;
			Height -= 2* amount.Y;
			return true;
		}
	}

	public bool Inset(ref Thickness amount) {
		Guard.IsFalse(IsEmpty);
		using (BeginNotifySuspensionScopeLocked(false)) {
			// Scale it, if larger than shape.
			if (amount.Horizontal > Width) {
				// The left and right parts keep their share of the shrunk total. Example: Width 10
				// with Left 6 and Right 9 gives ratio 0.4, so Left becomes about 4 and Right about
				// 6, together just under 10.
				float ratio = amount.Left / amount.Horizontal;
				float horizontal = Width - Tolerance.DefaultOffset.Value;
				amount = new Thickness(horizontal * ratio, amount.Top,
					horizontal * (1 - ratio), amount.Bottom);
			}
			if (amount.Vertical > Height) {
				float ratio = amount.Top / amount.Vertical;
				float vertical = Height - Tolerance.DefaultOffset.Value;
				amount = new Thickness(amount.Left, vertical * ratio,
					amount.Right, vertical * (1 - ratio));
			}

			// Move origin.
			var vector = new Vector(amount.Left, amount.Top);
			if (!Translate(ref vector)) {
				return false;
			}
			// Left and Top are rewritten with what Translate left in the vector, so the caller's
			// Thickness reports the offset actually applied to the origin.
			amount = new Thickness(vector.X, vector.Y, amount.Right, amount.Bottom);

			// Each side loses the sum of both of its margins, where the Vector overload subtracts
			// twice a single value.
			Width -= amount.Horizontal;
			Height -= amount.Vertical;
			return true;
		}
	}
	#endregion
	#region Flip
	/// <summary>
	/// Flip always reports no change and leaves the corners in place.
	/// </summary>
	public override bool Flip(bool horizontally, bool vertically) {
		return false;
	}
	#endregion
	#region SetPoint
	/// <summary>
	/// The preview is applied with SetPoints, and its possibly remapped corner index is written
	/// back so that a drag crossing the opposite corner keeps tracking the corner under the point.
	/// The method returns true even if nothing moved.
	/// </summary>
	public override bool SetPoint(ref int index, Point point, bool isAngleConstraintPreferred = false, Vector? snapPadding = null) {
		var local = index;
		using (BeginNotifySuspensionScopeLocked(false)) {
			var shape = PreviewSetPoint(ref local, point, isAngleConstraintPreferred);
			SetPoints(shape.Points);
		}
		index = local;
		return true;
	}

	/// <summary>
	/// Builds the new rectangle from the dragged corner and its diagonal opposite. The opposite
	/// corner is index plus two modulo four, so TopRight 1 pairs with BottomLeft 3. Index is
	/// wrapped into 0..3 only after the early return for an unchanged point.
	/// </summary>
	public Rectangle PreviewSetPoint(ref int index, Point point, bool isAngleConstraintPreferred = false) {
		var points = new PointList(Points);
		var originalRect = Bounds;
		if (points[index].IsEquivalent(point)) {
			return new Rectangle(originalRect);
		}

		index = index.Modulus(4);
		int inverted = (index + 2).Modulus(4);

		// Note the "flipped" aspect ratio, based on the original corner and the inverted corner.
		var originalView = new Rectangle(new PointList(new[] { points[index], points[inverted] }.ToReadOnly()).Bounds);
		points[index] = point;
		var result = new Rectangle(new PointList(new[] { points[index], points[inverted] }.ToReadOnly()).Bounds);

		if (isAngleConstraintPreferred) {
			var ratio = originalView.Aspect.Ratio; // Aspect ratio of the original (flipped) Rectangle based on the original corner and inverted corner.
											// Find the axis with more "exaggerated" change (by fraction).
			bool xPreferred = (result.Width / originalView.Width > result.Height / originalView.Height);
			// Ratio is width over height, since width is rebuilt as Height times ratio. Example: a
			// 10x5 view (ratio 2) dragged to 16x6 grows 1.6 in X against 1.2 in Y, so X is
			// preferred, extraX is 16 minus 12, giving 4, and the width becomes 12.
			if (xPreferred) {
				// X is proporitonally larger, so grow Y
				float extraX = result.Width - (result.Height * ratio);
				// For a left-side corner, X moves right by extraX, so the right edge held by the
				// opposite corner stays put while the width shrinks.
				if (index != IndexTopRight && index != IndexBottomRight) {
					result.X = result.X + extraX;
				}
				float constrainedWidth = result.Width - extraX;
				// A constrained size is applied only when clearly positive; otherwise the
				// unconstrained size is kept.
				if (constrainedWidth.IsGreaterThanAndNotEquivalent(0)) {
					result.Width = constrainedWidth;
				}
			} else {
				// Y is proporitonally larger, so grow X
				float extraY = result.Height - (result.Width / ratio);
				// Same as the X case: for a top corner, Y moves down by extraY so the bottom edge
				// stays fixed.
				if (index != IndexBottomRight && index != IndexBottomLeft) {
					result.Y = result.Y + extraY;
				}
				float constrainedHeight = result.Height - extraY;
				if (constrainedHeight.IsGreaterThanAndNotEquivalent(0)) {
					result.Height = constrainedHeight;
				}
			}
		}

		// Check if we need to "flip" the point.
		if ((index == IndexTopLeft || index == IndexBottomLeft) && point.X > originalView.Right) {
			// The point passed the old right edge, so the rectangle starts there and index is
			// relabeled to the matching right-side corner.
			result.X = originalView.Right;
			index = index == IndexTopLeft ? IndexTopRight : IndexBottomRight;
		} else if ((index == IndexTopRight || index == IndexBottomRight) && point.X < originalView.Left) {
			// When crossing leftward, the width runs from the point to the old left edge and index
			// moves to the left-side corner.
			result.Width = originalView.Left - point.X;
			index = index == IndexTopRight ? IndexTopLeft : IndexBottomLeft;
		}
		// Relabeling on Y is independent of X, so a diagonal drag through the opposite corner can
		// turn TopLeft into BottomRight.
		if ((index == IndexTopLeft || index == IndexTopRight) && point.Y > originalView.Bottom) {
			result.Y = originalView.Bottom;
			index = index == IndexTopLeft ? IndexBottomLeft : IndexBottomRight;
		} else if ((index == IndexBottomRight || index == IndexBottomLeft) && point.Y < originalView.Top) {
			result.Height = originalView.Top - point.Y;
			index = index == IndexBottomLeft ? IndexTopLeft : IndexTopRight;
		}

		return result;
	}

	/// <summary>
	/// Rebuilds the corners from the min and max coordinates present, which restores canonical
	/// order. It returns true only when that changed the points, and false for an empty list.
	/// </summary>
	protected bool EnsureOrder() {
		var points = PointsInternal.ReadOnly;
		if (!points.Any()) {
			return false;
		}
		float minX = points.Min(p => p.X);
		float minY = points.Min(p => p.Y);
		float maxX = points.Max(p => p.X);
		float maxY = points.Max(p => p.Y);
		return FitWithinBounds(new Extent(minX, minY, maxX - minX, maxY - minY));
	}
	#endregion
	#region OnChanged
	/// <summary>
	/// Runs under the shape's lock and returns early, raising nothing, when only three points exist
	/// or when EnsureOrder had to rewrite the corners.
	/// </summary>
	protected override void OnChanged(bool raiseEventSychronously = false) {
		var changedPropertyNames = new List<string>();
		using (var locker = TimedLocker.Lock(SyncLock)) {
			var points = PointsInternal;
			if (points.Count == 3) {
				// Initializers aren't documented to write to properties in sequence, making properties' value unpredictable
				var a = points[0];
				var b = points[1];
				var c = points[2];
				// The missing corner is derived from the first three, with b minus a giving the
				// width. Example: a 0,0, b 10,0 and c 10,5 add 0,5.
				var width = b.X - a.X;
				var height = c.Y - b.Y;
				points.Add(new Point(c.X - width, c.Y));
				return;
			} else if (EnsureOrder()) {
				return;
			}

			// Past the early returns the corners are ordered, so the sizes must be non-negative.
			// Only values that differ from the cache by more than tolerance are stored and named.
			Guard.IsNonNegative(Width);
			Guard.IsNonNegative(Height);
			if (!X.IsEquivalent(_x)) {
				_x = X;
				changedPropertyNames.Add(nameof(X));
			}
			if (!Y.IsEquivalent(_y)) {
				_y = Y;
				changedPropertyNames.Add(nameof(Y));
			}
			if (!Width.IsEquivalent(_width)) {
				_width = Width;
				changedPropertyNames.Add(nameof(Width));
			}
			if (!Height.IsEquivalent(_height)) {
				_height = Height;
				changedPropertyNames.Add(nameof(Height));
			}
		}
		// Notifications are raised after the lock is released, and then the base change handling
		// runs.
		changedPropertyNames.ForEach(OnPropertyChanged);
		base.OnChanged(raiseEventSychronously);
	}
	#endregion
	#region Shape
	protected override int MinCount => 4;
	protected override int MaxCount => 4;

	public override bool IsRectangular => true;
	#endregion
	#region LargestInsideSquare
	/// <summary>
	/// A square with the smaller side, centred in the shape. Its offsets are measured from the
	/// shape's own top-left, since X and Y aren't added. Example: 10x4 gives 3,0 with side 4.
	/// </summary>
	public Extent LargestInsideSquare {
		get {
			float size = SmallestDimension;
			float x = (Width - size) / 2f;
			float y = (Height - size) / 2f;
			return new Extent(x, y, size, size);
		}
	}
	#endregion
	#region IBounded
	/// <summary>
	/// The last X, Y, Width and Height reported, which OnChanged compares against to decide which
	/// names to raise.
	/// </summary>
	private float _x;
	private float _y;
	private float _width;
	private float _height;

	/// <summary>
	/// Each edge reads a single corner, so the values are right only while the corners are in
	/// canonical order, which OnChanged restores.
	/// </summary>
	public override float Top => TopLeft.Y;
	public override float Bottom => BottomRight.Y;
	public override float Left => TopLeft.X;
	public override float Right => BottomRight.X;

	public Point TopLeft => PointsInternal[IndexTopLeft];
	public Point TopRight => PointsInternal[IndexTopRight];
	public Point BottomRight => PointsInternal[IndexBottomRight];
	public Point BottomLeft => PointsInternal[IndexBottomLeft];

	/// <summary>
	/// Each setter keeps the other three values and passes the new extent to FitWithinBounds, which
	/// makes no change when the extent is already equivalent.
	/// </summary>
	public float X {
		get => Left;
		set {
			var bounds = Bounds;
			bounds = new Extent(value, bounds.Y, bounds.Width, bounds.Height);
			FitWithinBounds(bounds);
		}
	}

	public float Y {
		get => Top;
		set {
			var bounds = Bounds;
			bounds = new Extent(bounds.X, value, bounds.Width, bounds.Height);
			FitWithinBounds(bounds);
		}
	}

	public float Width {
		get => Bounds.Width;
		set {
			var bounds = Bounds;
			bounds = new Extent(bounds.X, bounds.Y, value, bounds.Height);
			FitWithinBounds(bounds);
		}
	}

	public float Height {
		get => Bounds.Height;
		set {
			var bounds = Bounds;
			bounds = new Extent(bounds.X, bounds.Y, bounds.Width, value);
			FitWithinBounds(bounds);
		}
	}

	public new Size Size {
		get => base.Size;
		set {
			if (Size.IsEquivalent(value)) {
				return;
			}
			// Width and Height are set inside one notify-suspension scope, so the two corner
			// rewrites are grouped.
			using (BeginNotifySuspensionScopeLocked(false)) {
				Width = value.Width;
				Height = value.Height;
			}
		}
	}

	public override bool IsClosed => true;
	#endregion
}
