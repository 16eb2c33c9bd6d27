using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>
///     A geometric shape as a collection of <see cref="Point"/>s.
/// </summary>
public abstract class Geometry<TSelf> 
    : Transformable<TSelf>, IGeometry
    where TSelf : Geometry<TSelf>, new()
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="Geometry{TSelf}" /> class.
    /// </summary>
    public Geometry()
        : this(Array.Empty<Point>())
    {
    }

    /// <summary>
    /// Left at the default reading of bounds because an empty list cannot be measured; the
    /// parameterless constructor still sets Points, which calls GetBounds on an empty list.
    /// </summary>
    private IReadOnlyList<Point> _points = Array.Empty<Point>();
    
    /// <summary>
    ///     Initializes a new instance of the <see cref="Geometry{TSelf}" /> class.
    /// </summary>
    /// <param name="points">The points of the geometry.</param>
    protected Geometry(IReadOnlyList<Point> points)
    {
        // Going through the setter keeps Bounds in step with the points from the start.
        Points = points;
    }

    /// <summary>
    ///     Returns a new <see cref="Geometry{TSelf}"/> instance with the specified <paramref name="points"/>.
    /// </summary>
    /// <param name="points">The replacement points.</param>
    /// <returns>A new geometry.</returns>
    public TSelf WithPoints(IReadOnlyList<Point> points)
    {
        // The new instance gets its own points and bounds; this instance stays unchanged.
        return CloneWith(g => g.Points = points, true);
    }

    /// <inheritdoc />
    public TSelf Truncate(Extent bounds)
    {
        // A shape with no width and no height is returned as is rather than clamped.
        if (Size.IsEquivalentToZero())
        {
            return (TSelf) this;
        }
        
        return WithPoints(Points.Truncate(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom));
    }

    /// <inheritdoc />
    public TSelf Truncate(float minX, float minY, float maxX, float maxY)
    {
        if (Size.IsEquivalentToZero())
        {
            return (TSelf) this;
        }
        
        return WithPoints(Points.Truncate(minX, minY, maxX, maxY));
    }

    /// <summary>Returns a string that represents the geometry.</summary>
    /// <returns>A string that represents the geometry.</returns>
    public override string ToString()
    {
        // The "Empty" text here depends on a zero size, so a shape whose points all sit on one
        // spot shows as empty even though it has points.
        return Size.IsEquivalentToZero() ? $"{{Empty {GetType().Name}}}" : this.ToDiagnostic(Points);
    }

    #region IReadOnlyList<Point>, ICanBeEmpty

    /// <summary>Maxiumum number of allowed points.</summary>
    protected virtual int MaxCount => int.MaxValue;
    
    /// <summary>Minimum number of required points.</summary>
    protected virtual int MinCount => 0;

    /// <summary>The points comprising the geometry.</summary>
    /// <param name="index">The index of the point.</param>
    protected virtual Point this[int index] { get => Points[index]; }
    
    /// <summary>Number of points defining the geometry.</summary>
    public int Count => Points.Count;
    
    /// <inheritdoc />
    public void CopyTo(Point[] array, int arrayIndex)
    {
        Points.CopyTo(array, arrayIndex);
    }

    /// <inheritdoc />
    public int IndexOf(Point item)
    {
        return Points.IndexOf(item);
    }
    
    #endregion

    #region Convenience Properties
    
    /// <summary>Determines if the geometry is rectangular.</summary>
    public virtual bool IsRectangular { get => false; }
    
    /// <inheritdoc/>
    public Point TopLeft { get => Bounds.TopLeft; }

    /// <inheritdoc/>
    public Point TopRight { get => Bounds.TopRight; }

    /// <inheritdoc/>
    public Point BottomLeft { get => Bounds.BottomLeft; }

    /// <inheritdoc/>
    public Point BottomRight { get => Bounds.BottomRight; }

    /// <inheritdoc/>
    public virtual float Top { get => Bounds.Top; }

    /// <inheritdoc/>
    public virtual float Bottom { get => Bounds.Bottom; }

    /// <inheritdoc/>
    public virtual float Left { get => Bounds.Left; }

    /// <inheritdoc/>
    public virtual float Right { get => Bounds.Right; }

    /// <inheritdoc/>
    public Point Center { get => Bounds.Center; }

    /// <inheritdoc/>
    public float Width { get => Bounds.Width; }

    /// <inheritdoc/>
    public float Height { get => Bounds.Height; }

    /// <inheritdoc/>
    public float LargestDimension { get => Bounds.LargestDimension; }

    /// <inheritdoc/>
    public float SmallestDimension { get => Bounds.SmallestDimension; }

    /// <inheritdoc/>
    public Aspect Aspect { get => Bounds.Aspect; }

    /// <inheritdoc/>
    public Size Size { get => Bounds.Size; }

    /// <summary>Determines if the collection contains any data.</summary>
    /// <remarks>A shape is empty when it has no points.</remarks>
    public bool IsEmpty { get => Points.Count == 0; }

    /// <summary>The points representing geometry boundaries.</summary>
    public IReadOnlyList<Point> Points
    {
        get => _points;
        private set
        {
            _points = value;
            // Bounds is recomputed on every assignment, so an empty list throws from GetBounds and
            // the shape keeps its old points.
            Bounds = value.GetBounds();
        }
    }
    
    /// <summary>The bounding extent of the shape.</summary>
    public Extent Bounds { get; private set; }
    
    /// <summary>Determines if the shape is defined as still within a closed path.</summary>
    public virtual bool IsClosed { get => false; }
    
    #endregion
    
    #region ICanTransform
    
    /// <summary>Applies the transform to the properties of the transformed instance.</summary>
    /// <param name="transformed">The new instance.</param>
    /// <param name="matrix">The transform to apply.</param>
    protected override void TransformProperties(TSelf transformed, ITransform matrix)
    {
        base.TransformProperties(transformed, matrix);
        // The points are set through the setter so the transformed copy also gets new bounds.
        transformed.Points = matrix.Transform(transformed.Points);
    }
    #endregion
    
    #region Methods
    
    /// <summary>Creates the convex hull enclosing the geometry.</summary>
    /// <returns>A polygon forming the convex hull.</returns>
    public Polygon ToConvexHull()
    {
        return Polygon.CreateConvexHull(new IGeometry[] { this });
    }
    
    /// <summary>Moves the geometry by the offset, optionally kept inside a constraint.</summary>
    public virtual TSelf Translate(ref Vector offset, Extent? constraint = null)
    {
        // The offset is passed by reference and may come back clamped, so the caller sees the
        // distance actually moved.
        var points = Points.Translate(ref offset, constraint);
        return WithPoints(points);
    }
    
    /// <summary>Moves the geometry by the x and y distances.</summary>
    public virtual TSelf Translate(float x, float y)
    {
        var offset = new Vector(x, y);
        var points = Points.Translate(ref offset);
        return WithPoints(points);
    }
    
    /// <summary>Scales the geometry by the x and y factors.</summary>
    public virtual TSelf Scale(Vector scale)
    {
        // A zero-sized shape is returned as is, because scaling about the origin would only move a
        // single spot.
        return Size.IsEquivalentToZero() ? (TSelf) this : WithPoints(Points.Scale(scale));
    }
    
    /// <summary>Scales the geometry uniformly.</summary>
    public virtual TSelf Scale(float scale)
    {
        return Size.IsEquivalentToZero() ? (TSelf) this : WithPoints(Points.Scale(scale));
    }
    
    /// <summary>Scales the geometry by the x and y factors.</summary>
    public virtual TSelf Scale(float scaleX, float scaleY)
    {
        return Size.IsEquivalentToZero() ? (TSelf) this : WithPoints(Points.Scale(new Vector(scaleX, scaleY)));
    }
    
    /// <summary>Scales and moves the geometry to fit within the bounds.</summary>
    public virtual TSelf FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        var points = Points.FitWithinBounds(bounds, maintainAspectRatio);
        return WithPoints(points);
    }
    
    /// <summary>Removes contigious, dupliacte points.</summary>
    public TSelf DedupeContiguous(bool isClosed = false) => DedupeContiguous(isClosed, Tolerance.DefaultOffset);
    
    /// <summary>Removes contigious, dupliacte points.</summary>
    /// <param name="isClosed">If the geometry is to be treated as a closed path.</param>
    public virtual TSelf DedupeContiguous(bool isClosed, Tolerance tolerance)
    {
        if (IsEmpty)
        {
            return (TSelf) this;
        }
        
        var points = Points.DedupeContiguous(isClosed, tolerance);
        // If removing duplicates would break the point-count limits, the original shape is kept
        // unchanged.
        return points.Count < MinCount || points.Count > MaxCount ? (TSelf) this : WithPoints(points);
    }

    /// <summary>Removes points that add no value to forming the shape.</summary>
    /// <returns>A new instance of the collection with removed points.</returns>
    public virtual TSelf Simplify() => Simplify(Tolerance.DefaultOffset);
    
    /// <summary>Removes points that add no value to forming the shape.</summary>
    /// <param name="tolerance">The tolerance for identifying points to remove.</param>
    /// <returns>A new instance of the collection with removed points.</returns>
    public virtual TSelf Simplify(Tolerance tolerance)
    {
        var points = Points.Simplify(tolerance);
        return WithPoints(points);
    }

    #endregion
    
    #region Serialization/Deserialization
    
    /// <summary>Registers the serializable fields of the geometry.</summary>
    /// <param name="fields">The storage mechanism holding the documents properties.</param>
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<TSelf>()
            .Add("Path", GetSerializedPoints,SetSerializedPoints);
    }
    
    private static string GetSerializedPoints(TSelf i)
    {
        var points = i.Points;
        // Points are written as "x,y" pairs separated by spaces, using the invariant culture and
        // up to three decimals, so (1.23456, 2) is written "1.235,2". Detail finer than that is
        // lost on a round trip.
        return string.Join(" ", points.Select((p,_) => $"{p.X.ToStringInvariant("0.###")},{p.Y.ToStringInvariant("0.###")}"));
    }

    private static void SetSerializedPoints(TSelf i, string value)
    {
        // Text that cannot be parsed leaves the existing points in place instead of clearing them.
        if (Point.TryParseEach(value, out var points))
        {
            i.Points = points;
        }
    }
    #endregion
}
