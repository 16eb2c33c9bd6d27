using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;

namespace OblaRo.Spatial;

/// <summary>
/// Base class for common operations on rectangular and square shapes, including rounded corners,
/// which apply to Rectangle but not Square.
/// </summary>
public abstract class RectangleBase<TSelf> : RectangularShape<TSelf>
	where TSelf : RectangleBase<TSelf>, new() {
	#region CornerRadius
	Size _cornerRadius;
	public Size CornerRadius {
		get { return _cornerRadius; }
		set {
			// Equal values return early, so no change or property notification is raised.
			if (!Notifier.SetProperty(ref _cornerRadius, value, out _)) {
				return;
			}

			OnChanged();
			OnPropertyChanged();
		}
	}
	#endregion
	#region HasRoundedCorners
	public bool HasRoundedCorners =>
		!CornerRadius.IsEmpty;
	#endregion
	#region Constructors
	/// <summary>Allow derived types to construct any way that they wish.</summary>
	protected RectangleBase() { }

	protected RectangleBase(float x, float y, float width, float height)
		: base(x, y, width, height) {
	}

	protected RectangleBase(Extent bounds)
		: this(bounds.X, bounds.Y, bounds.Width, bounds.Height) {
	}

	protected RectangleBase(Point p, Size s)
		: base(p, s) {
	}
	#endregion
	#region ToRectangle
	public Rectangle ToRectangle() =>
		new Rectangle(Bounds);
	#endregion
	#region IsEquivalent
	public override bool IsEquivalent(object? other, Tolerance tolerance) {
		if (!base.IsEquivalent(other, tolerance)) {
			return false;
		}

		if (other is not RectangleBase<TSelf> rectBase) {
			return false;
		}

		return CornerRadius.IsEquivalent(rectBase.CornerRadius, tolerance);
	}
	#endregion
	#region Transform
	public override Shape Transform(ITransform matrix) {
		// The base transform moves the points; the radius is transformed separately so scaling
		// also scales the rounding.
		var result = (RectangleBase<TSelf>)base.Transform(matrix);
		result.CornerRadius = matrix.Transform(result.CornerRadius);
		return result;
	}
	#endregion
	#region ToOutline
	public Polygon ToOutline(int roundedShapeSegments) =>
		ToFlattened(0, StrokeJointStyle.Angled, roundedShapeSegments);

	public Polygon ToFlattened(float strokeThickness, StrokeJointStyle strokeStyle, int roundedShapeSegments) {
		var halfStroke = strokeThickness / 2f;
		// Quarter of the requested segments per corner, never below one, so the four arcs together
		// total about roundedShapeSegments points.
		int arcSegments = Math.Max(1, roundedShapeSegments / 4); // Arcs needn't be quite so round.

		if (!HasRoundedCorners) {
			// Non-rounded can be achieved with just four points, assuming no stroke joints.
			// If strokeThickness == 0 then there are no stroke joints.
			var bounds = Bounds;
			bounds = bounds.Expand(halfStroke);
			if (strokeThickness > 0 && strokeStyle != StrokeJointStyle.Angled) {
				// A rounded joint on a stroked square corner is produced by rounding the expanded
				// bounds with a radius of half the stroke, then flattening that with no stroke.
				return new Rectangle(bounds) { CornerRadius = new(halfStroke) }
					.ToFlattened(0, StrokeJointStyle.Angled, roundedShapeSegments);
			} else {
				return new Polygon(bounds.Points);
			}
		}

		var cornerSize = CornerRadius;

		var points = new List<Point>();
		var theta = Constants.Tau / (arcSegments * 4);
		// Radii are clamped to half the size, so opposite arcs can meet but never overlap; a 10x4
		// rectangle with radius 3 uses 3 horizontally and 2 vertically.
		var rTL = Math.Min(Width / 2, cornerSize.Width);
		var rBR = Math.Min(Height / 2, cornerSize.Height);
		var centerXR = rTL + halfStroke;
		var centerYR = rBR + halfStroke;

		var lengthX = Width - 2 * rTL;
		var lengthY = Height - 2 * rBR;

		float centerX = X + rTL;
		float centerY = Y + rBR;
		float x = centerXR;
		float y = centerYR;
		// One pass around the circle; points on the right half are shifted by the straight length
		// and points on the lower half down by it, which joins the four arcs with straight edges.
		for (double a = 0; a < Constants.Tau; a += theta) {
			double cos = Math.Cos(a);
			// Sine is negated because Y grows downward, so increasing angle walks the corners
			// counter-clockwise on screen from the right.
			double minsin = -Math.Sin(a);

			double px = centerX + x * cos;
			double py = centerY + y * minsin;
			if (cos > 0) {
				px += lengthX;
			}
			if (minsin > 0) {
				py += lengthY;
			}
			points.Add(new Point((float)px, (float)py));
		}

		return new Polygon(points.ToReadOnly());
	}
	#endregion
	#region FillSerializableFields
	protected override void FillSerializableFields(IDataFields fields) {
		base.FillSerializableFields(fields);
		// Registers CornerRadius under this generic base type, alongside the fields the base class
		// registers.
		fields.ForType<RectangleBase<TSelf>>()
			.Add(nameof(CornerRadius), r => r.CornerRadius, (r, v) => r.CornerRadius = v);
	}
	#endregion
}
