using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>
/// Encapsulates a closed rectangular shape.
/// </summary>
public sealed class Rectangle : Rectangle<Rectangle>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle"/> class.
    /// </summary>
    public Rectangle() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle"/> class.
    /// </summary>
    /// <param name="x">The X coordinate of this <see cref="Rectangle"/> instance to create.  This value is treated as the left boundary of the rectangle.</param>
    /// <param name="y">The Y coordinate of this <see cref="Rectangle"/> instance to create.  This value is treated as the top boundary of the rectangle.</param>
    /// <param name="width">The width of this <see cref="Rectangle"/> instance to create.</param>
    /// <param name="height">The height of this <see cref="Rectangle"/> instance to create.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangle"/> instance whenever its coordinates change.</remarks>
    public Rectangle(float x, float y, float width, float height)
        : base(x, y, width, height) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle"/> class.
    /// using the coordinates, width and height specified by the <paramref name="bounds"/> parameter.
    /// </summary>
    /// <param name="bounds">The <see cref="Extent"/> instance that represents the boundaries, width and height of this rectangle to use to create the new rectangle.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangle"/> instance whenever its coordinates change.</remarks>
    public Rectangle(Extent bounds)
        : this(bounds.X, bounds.Y, bounds.Width, bounds.Height) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle"/> class.
    /// using the <paramref name="s"/> parameter.
    /// </summary>
    /// <param name="s">The <see cref="Size"/> instance that represents the width and height of this rectangle.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangle"/> instance whenever its coordinates change.</remarks>
    public Rectangle(Size s)
        : base(Point.Origin, s) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle"/> class.
    /// using the <paramref name="p"/> and <paramref name="s"/> parameters.
    /// </summary>
    /// <param name="p">The <see cref="Point"/> instance that specifies the upper-left corner of this <see cref="Rectangle"/> instance.</param>
    /// <param name="s">The <see cref="Size"/> instance that represents the width and height of this rectangle.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangle"/> instance whenever its coordinates change.</remarks>
    public Rectangle(Point p, Size s)
        : base(p, s) { }
}

/// <summary>
/// Encapsulates a closed rectangular shape.
/// </summary>
/// <typeparam name="TSelf">The type of the derived class.</typeparam>
public abstract class Rectangle<TSelf> : Rectangular<TSelf>
    where TSelf : Rectangle<TSelf>, new()
{
    private Size _cornerRadius;

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle{TSelf}"/> class.
    /// </summary>
    protected Rectangle() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle{TSelf}"/> class.
    /// </summary>
    /// <param name="x">The X coordinate of this <see cref="Rectangle{TSelf}"/> instance to create.  This value is treated as the left boundary of the rectangle.</param>
    /// <param name="y">The Y coordinate of this <see cref="Rectangle{TSelf}"/> instance to create.  This value is treated as the top boundary of the rectangle.</param>
    /// <param name="width">The width of this <see cref="Rectangle{TSelf}"/> instance to create.</param>
    /// <param name="height">The height of this <see cref="Rectangle{TSelf}"/> instance to create.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangle{TSelf}"/> instance whenever its coordinates change.</remarks>
    protected Rectangle(float x, float y, float width, float height)
        : base(x, y, width, height) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle{TSelf}"/> class.
    /// using the coordinates, width and height specified by the <paramref name="bounds"/> parameter.
    /// </summary>
    /// <param name="bounds">The <see cref="Extent"/> instance that represents the boundaries, width and height of this rectangle to use to create the new rectangle.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangle{TSelf}"/> instance whenever its coordinates change.</remarks>
    protected Rectangle(Extent bounds)
        : this(bounds.X, bounds.Y, bounds.Width, bounds.Height) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangle{TSelf}"/> class.
    /// using the <paramref name="p"/> and <paramref name="s"/> parameters.
    /// </summary>
    /// <param name="p">The <see cref="Point"/> instance that specifies the upper-left corner of this <see cref="Rectangle{TSelf}"/> instance.</param>
    /// <param name="s">The <see cref="Size"/> instance that represents the width and height of this rectangle.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangle{TSelf}"/> instance whenever its coordinates change.</remarks>
    protected Rectangle(Point p, Size s)
        : base(p, s) { }

    /// <summary>
    /// Gets a new <see cref="Rectangle"/> with the bounds of this shape.
    /// </summary>
    /// <returns>A new <see cref="Rectangle"/>.</returns>
    public Rectangle ToRectangle()
        => new(Bounds);

    /// <inheritdoc/>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        // The type check runs after the base comparison, so only rectangles of the same generic
        // family are compared by corner radius.
        if (other is not Rectangle<TSelf> r)
        {
            return false;
        }

        return CornerRadius.IsEquivalent(r.CornerRadius, tolerance);
    }

    /// <summary>
    /// Exports an outline of this rectangle with a stroke thickness of zero.
    /// </summary>
    /// <param name="roundedShapeSegments">When corners are present, determines the quality of the generated result.</param>
    /// <returns><para><see cref="Polygon"/> object equivalent to the one produced by the equivalent <see cref="ToFlattened"/> API with stroke thickness of zero.</para>
    /// <para>When this instance does not have rounded corners, an equivalent rectangular polygon is returned.</para></returns>
    public Polygon ToOutline(int roundedShapeSegments)
        => ToFlattened(0, StrokeJointStyle.Angled, roundedShapeSegments);

    /// <summary>
    /// Exports an outline of this rectangle based on the specified thickness, opacity and quality parameters.
    /// </summary>
    /// <param name="strokeThickness">The thickness to apply to the stroke.</param>
    /// <param name="strokeStyle">The joint style to use when stroke thickness is used.</param>
    /// <param name="roundedShapeSegments">When corners are present, determines the quality of the generated result.</param>
    /// <returns><para>A <see cref="Polygon"/> object approximating the outline of this rectangle.</para>
    /// <para>When this instance does not have rounded corners, an equivalent rectangular polygon is returned.</para></returns>
    public Polygon ToFlattened(float strokeThickness, StrokeJointStyle strokeStyle, int roundedShapeSegments)
    {
        // Half the stroke falls on each side of the outline, so the bounds grow by half the
        // thickness.
        var radius = strokeThickness / 2;

        // Segments are split across four corners with at least one each. For example, 10 gives 2
        // per corner and 2 gives 1.
        var md = Math.Max(1, roundedShapeSegments / 4);

        if (!HasRoundedCorners)
        {
            var bounds = Bounds;

            bounds = bounds.Expand(radius);

            if (strokeThickness > 0 && strokeStyle != StrokeJointStyle.Angled)
            {
                // A rounded stroke on a sharp rectangle is drawn as a rectangle with corners
                // rounded by the stroke radius, flattened at the requested segment count.
                var r = new Rectangle(bounds) { CornerRadius = new(radius) };

                return r.ToFlattened(0, StrokeJointStyle.Angled, roundedShapeSegments);
            }

            return new Polygon(bounds.Points);
        }

        var radial = CornerRadius;

        List<Point> pointsArray = [];

        //split our step into 4 pieces, one for each corner, and we will use symmetry to
        //partially calculate our coordinates.
        var fullCircle = 2 * (float)Math.PI;
        // This gives md steps per quarter turn. For example, md = 2 gives a step of PI/4, which
        // yields 8 points in total.
        var step = fullCircle / (md * 4f);

        // The corner radius is clamped to half of each side, so opposite corners never overlap and
        // the straight spans below stay non-negative.
        var innerWidth = Math.Min(Width / 2, radial.Width);
        var innerHeight = Math.Min(Height / 2, radial.Height);

        var outerRadialX = innerWidth + radius;
        var outerRadialY = innerHeight + radius;

        var straightX = Width - 2 * innerWidth;
        var straightY = Height - 2 * innerHeight;

        var left = X + innerWidth;
        var top = Y + innerHeight;

        //We start at the bottom, as this is where the renderer begins drawing the paths.
        var x = outerRadialX;
        var y = outerRadialY;

        // inline method - returns points per specified path elements:
        for (var rad = 0.0; rad < fullCircle; rad += step)
        {
            var cos = Math.Cos(rad);
            // The sine is negated so angles turn the opposite way in the Y-down coordinates.
            var sin = -Math.Sin(rad);

            var h = left + (x * cos);
            var v = top + (y * sin);

            // Points on the right or lower half are pushed across the straight span, placing each
            // quarter arc at its own corner.
            if (cos > 0)
            {
                h += straightX;
            }

            if (sin > 0)
            {
                v += straightY;
            }

            pointsArray.Add(new((float)h, (float)v));
        }

        return new Polygon(pointsArray.ToReadOnly());
    }

    /// <inheritdoc/>
    protected override void TransformProperties(TSelf transformed, ITransform matrix)
    {
        base.TransformProperties(transformed, matrix);
        // The radius is run through the same transform as the points, so it keeps its proportion
        // after scaling.
        transformed.CornerRadius = matrix.Transform(transformed.CornerRadius);
    }

    /// <inheritdoc/>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields
            .ForType<TSelf>()
            .Add(nameof(CornerRadius), r => r.CornerRadius, (r, v) => r.CornerRadius = v);
    }

    /// <summary>
    /// Gets or sets the radius for the corners of the rectangle.
    /// </summary>
    public Size CornerRadius
    {
        get => _cornerRadius;
        set => _cornerRadius = value;
    }

    /// <summary>
    /// Gets a value indicating whether the rectangle has a valid radius value.
    /// </summary>
    public bool HasRoundedCorners
        => !CornerRadius.IsEmpty;
}
