using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>
/// Encapsulates quadrilaterals, including squares and rectangles.
/// </summary>
/// <typeparam name="TSelf">The type of the derived class.</typeparam>
public abstract class Rectangular<TSelf> : Geometry<TSelf>, IRectangular
    where TSelf : Rectangular<TSelf>, new()
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangular{TSelf}"/> class.
    /// </summary>
    protected Rectangular()
        : this(0, 0, 0, 0) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangular{TSelf}"/> class.
    /// </summary>
    /// <param name="p">The <see cref="Point"/> instance that specifies the upper-left corner of the rectangle to create.</param>
    /// <param name="s">The <see cref="Size"/> instance that represents the width and height of the rectangle to create.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangular{TSelf}"/> instance whenever its coordinates change.</remarks>
    protected Rectangular(Point p, Size s)
        : this(p.X, p.Y, s.Width, s.Height) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangular{TSelf}"/> class.
    /// </summary>
    /// <param name="rect">The <see cref="Extent"/> instance that specifies the rectangle bounds to create.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangular{TSelf}"/> instance whenever its coordinates change.</remarks>
    protected Rectangular(Extent rect)
        : this(rect.X, rect.Y, rect.Width, rect.Height) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Rectangular{TSelf}"/> class.
    /// </summary>
    /// <param name="x">The X coordinate of this <see cref="Rectangular{TSelf}"/> instance to create.  This value is treated as the left boundary of the rectangular shape.</param>
    /// <param name="y">The Y coordinate of this <see cref="Rectangular{TSelf}"/> instance to create.  This value is treated as the top boundary of the rectangular shape.</param>
    /// <param name="width">The width of this <see cref="Rectangular{TSelf}"/> instance to create.</param>
    /// <param name="height">The height of this <see cref="Rectangular{TSelf}"/> instance to create.</param>
    /// <remarks>The specified coordinates never change.
    /// To synchronize changes, create a new <see cref="Rectangular{TSelf}"/> instance whenever its coordinates change.</remarks>
    protected Rectangular(float x, float y, float width, float height)
        : base(new Extent(x, y, width, height).ToPoints()) { }

    /// <summary>
    /// Returns a string representation of the instance.
    /// </summary>
    /// <returns>The string representation.</returns>
    public override string ToString()
    {
        if (IsEmpty)
        {
            return base.ToString();
        }

        // Numbers use invariant culture with at most three decimals, so the text does not change
        // with locale.
        return $"{{{X.ToStringInvariant("0.###")},{Y.ToStringInvariant("0.###")} {Width.ToStringInvariant("0.###")}x{Height.ToStringInvariant("0.###")}, {Aspect.Ratio.ToStringInvariant("0.###")}}}";
    }

    /// <inheritdoc/>
    public override TSelf FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        // Aspect-preserving fits and empty bounds are passed to the base scaling; any other fit
        // simply takes the target rectangle's corners.
        if (!IsEmpty && (maintainAspectRatio || bounds.IsEmpty))
        {
            return base.FitWithinBounds(bounds, maintainAspectRatio);
        }

        // Returning the same instance when the bounds already match avoids allocating a new shape.
        if (Bounds.IsEquivalent(bounds) && this is TSelf self)
        {
            return self;
        }

        return WithPoints(bounds.Points);
    }

    /// <summary>
    /// Expands this geometry by the specified thickness.
    /// </summary>
    /// <param name="amount">The amount of width and height to add to this rectangle.</param>
    /// <returns>An expanded geometric figure.</returns>
    public TSelf Expand(float amount)
        => Inset(-amount);

    /// <summary>
    /// Expands this geometry by the specified thickness.
    /// </summary>
    /// <param name="amount">The amount of width and height to add to this rectangle.</param>
    /// <returns>An expanded geometric figure.</returns>
    public TSelf Expand(ref Vector amount)
    {
        Vector vector = -amount;

        return Inset(ref vector);
    }

    /// <summary>
    /// Insets the boundaries based on the specified thickness.
    /// </summary>
    /// <param name="amount">The amount of width and height to add to this geometry's bounds.</param>
    /// <returns>A new <typeparamref name="TSelf"/> that has inset boundaries.</returns>
    public TSelf Inset(float amount)
    {
        Vector value = new(amount, amount);

        return Inset(ref value);
    }

    /// <summary>
    /// Insets the boundaries based on the specified thickness.
    /// </summary>
    /// <param name="amount">The amount of width and height to add to this geometry's bounds.</param>
    /// <returns>A new <typeparamref name="TSelf"/> that has inset boundaries.</returns>
    public TSelf Inset(ref Vector amount)
    {
        Guard.IsFalse(IsEmpty);

        var inW = amount.X;
        var inH = amount.Y;

        // check inset values aren't invalid
        if (inW > Width / 2)
        {
            inW = (Width / 2) - Tolerance.DefaultOffset.Value;
        }

        if (inH > Height / 2)
        {
            inH = (Height / 2) - Tolerance.DefaultOffset.Value;
        }

        if (!(inW.IsEquivalent(amount.X) && inH.IsEquivalent(amount.Y)))
        {
            amount = new Vector(inW, inH);
        }

        // The shape is moved by the inset and its bounds kept, then twice the inset is removed
        // from each side. For example, 100 wide with an inset of 10 gives 80 wide, shifted by 10.
        var rect = Translate(ref amount, null).Points.GetBounds();

        var w = rect.Width - 2 * amount.X;
        var h = rect.Height - 2 * amount.Y;

        var extent = new Extent(rect.X, rect.Y, w, h);

        return WithPoints(extent.ToPoints());
    }

    /// <summary>
    /// Insets the boundaries based on the specified thickness.
    /// </summary>
    /// <param name="amount">The amount of width and height to add to this geometry's bounds.</param>
    /// <returns>A new <typeparamref name="TSelf"/> that has inset boundaries.</returns>
    public TSelf Inset(ref Thickness amount)
    {
        Guard.IsFalse(IsEmpty);

        float inW;
        float inH;

        // When left plus right exceed the width, both are rescaled to just under the width,
        // keeping the left share of the total.
        if (amount.Horizontal > Width)
        {
            var hRatio = amount.Left / amount.Horizontal;
            var maxW = Width - Tolerance.DefaultOffset.Value;

            inW = maxW * hRatio;
            inH = amount.Top;

            var thickness = new Thickness(inW, inH, maxW * (1 - hRatio), amount.Bottom);

            amount = thickness;
        }

        if (amount.Vertical > Height)
        {
            var vRatio = amount.Top / amount.Vertical;
            var maxH = Height - Tolerance.DefaultOffset.Value;

            inW = amount.Left;
            inH = maxH * vRatio;

            var thickness = new Thickness(inW, inH, amount.Right, maxH * (1.0f - vRatio));

            amount = thickness;
        }

        // The X offset reads Left and the Y offset reads Top.
        inW = amount.Left;
        inH = amount.Top;

        var inAmt = new Vector(inW, inH);

        Extent bounds;

        bounds = Translate(ref inAmt, null).Points.GetBounds();

        // All insets seem to be factored into "bounds" now, let's
        // reuse them here so that we don't lose information.
        inW = inAmt.X;
        inH = inAmt.Y;

        // The ref argument is rewritten with the offsets actually applied, so the caller sees the
        // clamped thickness.
        amount = new Thickness(inW, inH, amount.Right, amount.Bottom);

        var w = bounds.Width - inW - amount.Right;
        var h = bounds.Height - inH - amount.Bottom;

        // The extent's position is the translated bounds' position, so the result keeps the
        // rectangle's location.
        var extent = new Extent(bounds.X, bounds.Y, w, h);

        return WithPoints(extent.ToPoints());
    }

    /// <inheritdoc/>
    protected override int MinCount
        => 4;

    /// <inheritdoc/>
    protected override int MaxCount
        => 4;

    /// <inheritdoc/>
    public override bool IsRectangular
        => true;

    /// <summary>
    /// Gets a <see cref="Extent"/> within this rectangle's boundaries, so that its sides touch the same sides of this rectangle.
    /// </summary>
    public Extent LargestInsideSquare
    {
        get
        {
            // The square takes the shorter side and is centred on the longer one. For example,
            // 100x60 gives a 60 square at (20, 0) relative to the rectangle.
            var s = SmallestDimension;
            var x = (Width - s) / 2;
            var y = (Height - s) / 2;

            return new(x, y, s, s);
        }
    }

    /// <inheritdoc/>
    public override float Top
        => TopLeft.Y;

    /// <inheritdoc/>
    public override float Bottom
        => BottomRight.Y;

    /// <inheritdoc/>
    public override float Left
        => TopLeft.X;

    /// <inheritdoc/>
    public override float Right
        => BottomRight.X;

    /// <summary>
    /// Gets the X coordinate of this rectangle's first corner as starting at the origin and rotating positively clockwise.
    /// </summary>
    public float X
    {
        get => Left;
        private set
        {
            Extent bounds = Bounds;

            // FitWithinBounds returns a new shape without changing this one, so these setters have
            // no effect on the instance.
            bounds = new(value, bounds.Y, bounds.Width, bounds.Height);

            FitWithinBounds(bounds);
        }
    }

    /// <summary>
    /// Gets the Y coordinate of this rectangle's first corner as starting at the origin and rotating positively clockwise.
    /// </summary>
    public float Y
    {
        get => Top;
        private set
        {
            Extent bounds = Bounds;

            bounds = new(bounds.X, value, bounds.Width, bounds.Height);

            FitWithinBounds(bounds);
        }
    }

    /// <summary>
    /// Gets the horizontal length between this rectangle's Left and Right.
    /// </summary>
    public float Width
    {
        get => Bounds.Width;
        private set
        {
            Extent bounds = Bounds;

            bounds = new(bounds.X, bounds.Y, value, bounds.Height);

            FitWithinBounds(bounds);
        }
    }

    /// <summary>
    /// Gets the vertical length between this rectangle's Top and Bottom.
    /// </summary>
    public float Height
    {
        get => Bounds.Height;
        private set
        {
            Extent bounds = Bounds;

            bounds = new(bounds.X, bounds.Y, bounds.Width, value);

            FitWithinBounds(bounds);
        }
    }

    /// <inheritdoc/>
    public new Size Size
    {
        get => base.Size;
        private set
        {
            // Skipping an equivalent size avoids rebuilding the shape for no change.
            if (Size.IsEquivalent(value))
            {
                return;
            }

            Point pos = TopLeft;
            Extent bounds = new(pos, value);

            FitWithinBounds(bounds);
        }
    }

    /// <inheritdoc/>
    public override bool IsClosed
        => true;
}
