using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Spatial;
using OblaRo.Extensions;

namespace OblaRo.Graphics.Geometry;

/// <summary>
/// Foundation class that represents a shape with 3 or more sides.
/// </summary>
/// <typeparam name="TSelf">The type of the derived class.</typeparam>
public abstract class Polygonal<TSelf> : Geometry<TSelf>, IPolygonal
    where TSelf : Polygonal<TSelf>, new()
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Polygonal{TSelf}"/> class.
    /// </summary>
    protected Polygonal() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Polygonal{TSelf}"/> class.
    /// </summary>
    /// <param name="point1">The first corner of the polygon to create.</param>
    /// <param name="point2">The second corner of the polygon to create.</param>
    /// <remarks>
    /// <para>The specified coordinates never change.</para>
    /// <para>To synchronize changes, create a new <see cref="Polygon"/> instance whenever <paramref name="point1"/> or <paramref name="point2"/> changes.</para>
    /// </remarks>
    protected Polygonal(Point point1, Point point2)
        : base(new[] { point1, point2 }.AsReadOnlyArray()) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Polygonal{TSelf}"/> class.
    /// </summary>
    /// <param name="points">A collection that specifies the desired points in the polygon to create.</param>
    /// <remarks>
    /// <para>The specified coordinates never change.</para>
    /// <para>To synchronize changes, create a new <see cref="Polygon"/> instance whenever a element in the <paramref name="points"/> array changes.</para>
    /// </remarks>
    protected Polygonal(IReadOnlyList<Point> points)
        : base(points) { }

    /// <inheritdoc/>
    public override TSelf FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        // An empty polygon takes the two diagonal points of the bounds, because scaling nothing
        // would produce nothing.
        if (IsEmpty && !bounds.IsEmpty)
        {
            return WithPoints(bounds.Diagonal);
        }

        return base.FitWithinBounds(bounds, maintainAspectRatio);
    }

    /// <summary>
    /// Returns a new polygon with the last point removed.
    /// </summary>
    /// <returns>A new polygon, equivalent to this one, but with the last node removed.</returns>
    /// <remarks>If the count is fewer than 4 points, this function does not modify the polygon.</remarks>
    public TSelf RemoveLast()
    {
        var points = Points;
        var count = points.Count;

        // Three points are kept as a minimum, so removing stops there and the same instance is
        // returned unchanged.
        if (count > 3)
        {
            List<Point> newPoints = [];

            newPoints.AddRange(points.Take(count - 1));

            return WithPoints(new ReadOnlyArray<Point>(newPoints));
        }

        return (TSelf)this;
    }

    /// <summary>
    /// Returns a new polygon with the last point replaced with the one given.
    /// </summary>
    /// <param name="item">The point to replace the last one with.</param>
    /// <param name="isAngleConstraintPreferred">Specifies whether the last point is affected by angle constraints.</param>
    /// <param name="snapPadding">May be used to constrain movement to snapping lines/points to the specified distance.</param>
    /// <returns>A new polygon, equivalent to this one, but with the last node updated.</returns>
    /// <remarks>If there are no points, the point is added, instead of replaced.</remarks>
    public TSelf UpdateLast(Point item, bool isAngleConstraintPreferred = false, Vector? snapPadding = null)
    {
        var points = Points;
        var count = points.Count;

        if (count == 0)
        {
            return Add(item);
        }

        List<Point> newPoints = [];

        // Take(count - 1) drops only the final point before the new one is appended; the point
        // order is otherwise kept.
        newPoints.AddRange(points.Take(count - 1).Append(item));

        return WithPoints(new ReadOnlyArray<Point>(newPoints));
    }

    /// <summary>
    /// Returns a new polygon with the specified point appended.
    /// </summary>
    /// <param name="item">The point to append.</param>
    /// <param name="isAngleConstraintPreferred">Specifies whether the new point is affected by angle constraints.</param>
    /// <param name="snapPadding">May be used to constrain movement to snapping lines/points to the specified distance.</param>
    /// <returns>A new polygon, equivalent to this one, but with the point added.</returns>
    public TSelf Add(Point item, bool isAngleConstraintPreferred = false, Vector? snapPadding = null)
    {
        List<Point> newPoints = [];

        newPoints.AddRange(Points.Append(item));

        return WithPoints(new ReadOnlyArray<Point>(newPoints));
    }

    /// <summary>
    /// Returns a new polygon with the specified points appended.
    /// </summary>
    /// <param name="items">The points to append.</param>
    /// <returns>A new polygon, equivalent to this one, but with the points added.</returns>
    public TSelf AddRange(IReadOnlyList<Point> items)
    {
        List<Point> newPoints = [];

        newPoints.AddRange(Points.Concat(items));

        return WithPoints(new ReadOnlyArray<Point>(newPoints));
    }

    /// <summary>
    /// Returns a new polygon with the specified point removed.
    /// </summary>
    /// <param name="item">The point to remove.</param>
    /// <returns>A new polygon, equivalent to this one, but without the point.</returns>
    public TSelf Remove(Point item)
    {
        var pts = Points.ToList();

        // List.Remove deletes only the first equal point and ignores a point that is absent,
        // returning an unchanged copy.
        pts.Remove(item);

        return WithPoints(pts);
    }

    /// <summary>
    /// Returns a new polygon with the specified point inserted at the specified index.
    /// </summary>
    /// <param name="index">The index to insert the point at.</param>
    /// <param name="item">The point to insert.</param>
    /// <returns>A new polygon, equivalent to this one, but with the point inserted.</returns>
    public TSelf Insert(int index, Point item)
    {
        var pts = Points.ToList();

        // List.Insert throws for an index below zero or above the count.
        pts.Insert(index, item);

        return WithPoints(pts);
    }

    /// <summary>
    /// Returns a new polygon with the point at the specified index removed.
    /// </summary>
    /// <param name="index">The index of the point to remove.</param>
    /// <returns>A new polygon, equivalent to this one, but with the point removed.</returns>
    public TSelf RemoveAt(int index)
    {
        List<Point> newPoints = [];

        // Take and Skip clamp out-of-range indexes, so an invalid index yields an unchanged copy
        // rather than throwing.
        newPoints.AddRange(Points.Take(index).Concat(Points.Skip(index + 1)));

        return WithPoints(new ReadOnlyArray<Point>(newPoints));
    }

    /// <summary>
    /// Determines whether the polygon contains the specified point.
    /// </summary>
    /// <param name="item">The point to locate in the polygon.</param>
    /// <returns><see langword="true"/> if the point exists in the polygon; otherwise, <see langword="false"/>.</returns>
    public bool HasPoint(Point item)
        => !IsEmpty && Points.ContainsEquivalent(item);
}
