using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>Shared point extensions</summary>
public static class PointExtensions
{
    /// <summary>Flips the points horizontally and/or vertically about their combined frame.</summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="horizontally">Determines if the points should be flipped about the vertical axis.</param>
    /// <param name="vertically">Determines if the points should be flipped about the horizontal axis.</param>
    /// <returns>New points relocated as required.</returns>
    public static IReadOnlyList<Point> Flip(this IReadOnlyList<Point> source, bool horizontally, bool vertically)
    {
        // Check for easy outs
        if (!horizontally && !vertically)
        {
            // No flip is needed, so the same list instance is returned rather than a copy.
            return source;
        }

        if (source.Count <= 1)
        {
            return source;
        }

        var bounds = source.GetBounds();
        var left = bounds.Left;
        var top = bounds.Top;
        var right = bounds.Right;
        var bottom = bounds.Bottom;

        var flipped = new List<Point>(source.Count);
        foreach (var p in source)
        {
            var x = p.X;
            var y = p.Y;
            if (horizontally)
            {
                // The point is mirrored inside its own bounds. With left 10 and right 50, an x of
                // 20 becomes 40, so the bounds stay the same.
                x = right - (x - left);
            }

            if (vertically)
            {
                y = bottom - (y - top);
            }

            flipped.Add(new Point(x, y));
        }
        
        // Reverse so that hit-tests work the same when the points are not contiguous within the bounds.
        if (horizontally != vertically)
        {
            // Only flip the points if either of the axis was allowed, otherwise it's a redundant double flip.
            // If both are true, or both are false it's a bit of a coin toss as to which order to run the points for
            // any shape type where the points are not always of a single outline plane (circle, rect, poly, etc) 
            flipped.Reverse();
        }

        // A flip on one axis turns the winding direction round, and the reverse restores it;
        // flipping both axes is a rotation, which keeps the winding.
        return flipped;
    }
    
    /// <summary>Truncates the point coordinates to within the <paramref name="minX"/>, <paramref name="minY"/>, <paramref name="maxX"/>, and <paramref name="maxY"/> range.</summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="minX">The minimum X-coordinate.</param>
    /// <param name="minY">The minimum Y-coordinate.</param>
    /// <param name="maxX">The maximum X-coordinate.</param>
    /// <param name="maxY">The maximum Y-coordinate.</param>
    /// <returns>An equivalent set or points bound by the <paramref name="minX"/> to <paramref name="maxX"/>, <paramref name="minY"/> to <paramref name="maxY"/> range.</returns>
    public static IReadOnlyList<Point> Truncate(this IReadOnlyList<Point> source, float minX, float minY, float maxX, float maxY)
    {
        // Each minimum must not exceed its maximum; the four guards check both ends of each range.
        Guard.IsBetween(float.MinValue, maxX, minX);
        Guard.IsBetween(float.MinValue, maxY, minY);
        Guard.IsBetween(minX, float.MaxValue, maxX);
        Guard.IsBetween(minY, float.MaxValue, maxY);
        
        var bounds = source.GetBounds();
        // If every point is already inside the range, the same list is returned and nothing is
        // allocated.
        if (bounds.Left >= minX && bounds.Top >= minY && bounds.Right <= maxX && bounds.Bottom <= maxY)
        {
            return source;
        }
        
        var points = new Point[source.Count];
        for (var i = 0; i < points.Length; i++)
        {
            var p = source[i];
            points[i] = new Point(p.X.Constrain(minX,maxX), p.Y.Constrain(minY,maxY));
        }

        return points.ToReadOnly();
    }
    
    /// <summary>Translates the points by the given <paramref name="offset"/>.</summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="offset">The x and y translation along each axis.</param>
    /// <param name="constraint">If provied, constrains the <paramref name="offset"/> to inside the <paramref name="constraint"/>.</param>
    /// <returns>New points translated the x and y distances.</returns>
    public static IReadOnlyList<Point> Translate(this IReadOnlyList<Point> source, ref Vector offset, Extent? constraint = null)
    {
        if (constraint != null)
        {
            var bounds = source.GetBounds();
            var x = offset.X;
            var y = offset.Y;
            // A shape wider than the constraint cannot fit, so it is not moved horizontally at all
            // instead of being pushed to one edge.
            if (bounds.Width <= constraint.Value.Width)
            {
                if (bounds.Left + offset.X < constraint.Value.Left)
                {
                    // The offset is cut back so the shape stops at the edge. With the left edge at
                    // 10, the shape's left at 15 and an offset of -20, x becomes -5.
                    x = constraint.Value.Left - bounds.Left;
                }
                else if (bounds.Right + offset.X > constraint.Value.Right)
                {
                    x = constraint.Value.Right - bounds.Right;
                }
            }
            else
            {
                x = 0;
            }
            
            if (bounds.Height <= constraint.Value.Height)
            {
                if (bounds.Top + offset.Y < constraint.Value.Top)
                {
                    y = constraint.Value.Top - bounds.Top;
                }
                else if (bounds.Bottom + offset.Y > constraint.Value.Bottom)
                {
                    y = constraint.Value.Bottom - bounds.Bottom;
                }
            }
            else
            {
                y = 0;
            }
            
            // The offset is written back only when it changed, so the caller's value is left
            // exactly as given in all other cases.
            if (!x.IsEquivalent(offset.X) || !y.IsEquivalent(offset.Y))
            {
                offset = new Vector(x, y);
            }
        }
        
        // Scale 1 and an end offset of zero make this a pure translation; a zero offset returns
        // the source unchanged.
        return TranslateScaleTranslateInternal(source, offset, new Vector(1,1), new Vector(0,0));
    }
    
    /// <summary>Scales the points by the given <paramref name="scale"/>.</summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="scale">The x and y scale along each axis.</param>
    /// <returns>New points scaled the x and y factors.</returns>
    public static IReadOnlyList<Point> Scale(this IReadOnlyList<Point> source, Vector scale)
    {
        // Scaling is about the origin (0,0), not about the shape's center, so a shape away from
        // the origin also moves.
        return TranslateScaleTranslateInternal(source, new Vector(0,0), scale, new Vector(0,0));
    }
    
    /// <summary>Scales the points by the given <paramref name="scale"/>.</summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="scale">The x and y scale along each axis.</param>
    /// <returns>New points scaled the x and y factors.</returns>
    public static IReadOnlyList<Point> Scale(this IReadOnlyList<Point> source, float scale)
    {
        return TranslateScaleTranslateInternal(source, new Vector(0,0), new Vector(scale, scale), new Vector(0,0));
    }
    
    /// <summary>Scales and translates the points so that the shape fits exactly within the specified <paramref name="bounds"/>.</summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="bounds">The bounding rectangle for the new shape.</param>
    /// <param name="maintainAspectRatio">Determines if the existing aspect ratio should be honored when fitting the new shape
    ///     within the bounds</param>
    /// <returns>New points scaled and translated to fit within the specified <paramref name="bounds"/>.</returns>
    public static IReadOnlyList<Point> FitWithinBounds(this IReadOnlyList<Point> source, Extent bounds,
        bool maintainAspectRatio = false)
    {
        Guard.IsNotNullOrEmpty(bounds);

        if (source.Count == 0)
        {
            // At least one point is needed, because scaling works from the source bounds.
            throw new ArgumentException("Collection contains no points.");
        }
        
        var oldBounds = source.GetBounds();
        if (oldBounds.IsEquivalent(bounds))
        {
            return source;
        }

        var oldWidth = oldBounds.Width;
        var oldHeight = oldBounds.Height;
        var newWidth = bounds.Width;
        var newHeight = bounds.Height;
        // A shape with no width or no height cannot be scaled to fit, because the scale would need
        // division by zero; such shapes are rejected here.
        Guard.IsGreaterThanAndNotEquivalent(oldWidth, nameof(oldWidth), 0f);
        Guard.IsGreaterThanAndNotEquivalent(oldHeight, nameof(oldHeight), 0f);
        // When the target area has no size, the source is returned unchanged.
        if (newWidth.IsLessThanOrEquivalent(0) || newHeight.IsLessThanOrEquivalent(0))
        {
            return source;
        }

        var xScale = newWidth / oldWidth;
        var yScale = newHeight / oldHeight;
        if (maintainAspectRatio)
        {
            // Keeping the aspect ratio uses the smaller factor, so a 100x50 shape fitted into
            // 200x200 scales by 2 to 200x100.
            xScale = yScale = Math.Min(xScale, yScale);
        }

        var startOffset = new Vector(oldBounds.X, oldBounds.Y);
        var scale = new Vector(xScale, yScale);
        // The scaled shape is centered in the target. In the example above, the 100 high result
        // sits 50 below the target's top.
        var endOffset = new Vector(bounds.X + (newWidth / 2f) - (xScale * oldWidth / 2f), bounds.Y + (newHeight / 2f) - (yScale * oldHeight / 2f));
        // The shape is first moved to the origin so that scaling does not shift it, then moved
        // into place.
        return TranslateScaleTranslateInternal(source, -startOffset, scale, endOffset);
    }
    
    /// <summary>Removes contigious, dupliacte points.</summary>
    /// <returns>A new instance of the collection without duplicate points.</returns>
    public static IReadOnlyList<Point> DedupeContiguous(this IReadOnlyList<Point> source, bool isClosed = false)
        => source.DedupeContiguous(isClosed, Tolerance.DefaultOffset);
    
    /// <summary>Removes contigious, dupliacte points.</summary>
    /// <param name="isClosed">If the geometry is to be treated as a closed path.</param>
    /// <returns>A new instance of the collection without duplicate points.</returns>
    public static IReadOnlyList<Point> DedupeContiguous(this IReadOnlyList<Point> source, bool isClosed, Tolerance tolerance)
    {
        var squashed = new List<Point>(source);
        // Each point, the last one included, is compared with the one before it.
        for (var i = 1; i < squashed.Count; i++)
        {
            if (squashed[i - 1].IsEquivalent(squashed[i], tolerance))
            {
                squashed.RemoveAt(i);
                // The index steps back after a removal so that the point now at this position is
                // compared with the same kept neighbour, which collapses runs of duplicates.
                i--;
            }
        }

        if (isClosed && squashed.Count > 1)
        {
            // For a closed path, an end point equal to the first one repeats it and is dropped.
            if (squashed.First().IsEquivalent(squashed.Last(), tolerance))
            {
                squashed.RemoveAt(squashed.Count - 1);
            }
        }

        return squashed;
    }

    /// <summary>Removes points that add no value to forming the shape.</summary>
    /// <returns>A new instance of the collection with removed points.</returns>
    public static IReadOnlyList<Point> Simplify(this IReadOnlyList<Point> source)
        => Simplify(source, Tolerance.DefaultOffset);
    
    /// <summary>Removes points that add no value to forming the shape.</summary>
    /// <param name="tolerance">The tolerance for identifying points to remove.</param>
    /// <returns>A new instance of the collection with removed points.</returns>
    public static IReadOnlyList<Point> Simplify(this IReadOnlyList<Point> source, Tolerance tolerance)
    {
        // https://stackoverflow.com/questions/32171834/what-is-the-fastest-algorithm-to-find-points-that-define-a-convex-hull-in-a-simp
        // Not overly interested in quad/sqr mehtods, but Ramer-Douglas-Peucker
        if (source.Count < 3)
        {
            return source;
        }

        var newPoints = new List<Point>(source);
        var firstPointIndex = 0;
        var lastPointIndex = newPoints.Count - 1;
        // Both end points are always kept; the recursion adds only the points in between that
        // matter.
        var pointIndexsToKeep = new List<int> {firstPointIndex, lastPointIndex};

        // Eliminate end points that are identical and don't weight the simplification
        while (lastPointIndex > firstPointIndex && newPoints[firstPointIndex].IsEquivalent(newPoints[lastPointIndex]))
        {
            lastPointIndex -= 1;
        }

        DouglasPeuckerReduction(newPoints, firstPointIndex, lastPointIndex, tolerance, ref pointIndexsToKeep);
        var simplifiedPoints = new List<Point>();
        // The recursion adds indexes in visiting order, so they are sorted to restore path order.
        pointIndexsToKeep.Sort();
        pointIndexsToKeep.ForEach(i => simplifiedPoints.Add(newPoints[i]));
        return simplifiedPoints;
    }
    
    /// <summary>Gets the bounds of the collection of points.</summary>
    /// <returns>The bounds of the collection of point as an extent.</returns>
    public static Extent GetBounds(this IReadOnlyList<Point> source)
    {
        if (source.Count == 0)
        {
            throw new ArgumentException("Collection contains no points.");
        }
        
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        foreach (var p in source)
        {
            if (p.X < minX) { minX = p.X; }
            if (p.X > maxX) { maxX = p.X; }
            if (p.Y < minY) { minY = p.Y; }
            if (p.Y > maxY) { maxY = p.Y; }
        }

        // Width and height are the spread of the points; a single point gives a zero-sized extent
        // at that point.
        return new Extent(minX, minY, maxX - minX, maxY - minY);
    }

    private static void DouglasPeuckerReduction(IList<Point> points, int firstPoint, int lastPoint, 
        Tolerance tolerance, ref List<int> pointIndexsToKeep)
    {
        float maxDistance = 0;
        var indexFarthest = 0;

        // The last point is left out of the search because it is the end of the line and its
        // distance is zero.
        for (var index = firstPoint; index < lastPoint; index++)
        {
            var distance = PerpendicularDistance(points[firstPoint], points[lastPoint], points[index]);
            if (distance > maxDistance)
            {
                maxDistance = distance;
                indexFarthest = index;
            }
        }

        // If the farthest point lies within tolerance of the line, the points between are dropped.
        // Index 0 means no point stood off the line.
        if (tolerance.AreWithinTolerance(0, maxDistance) || indexFarthest == 0)
        {
            return;
        }
        
        pointIndexsToKeep.Add(indexFarthest);

        // Both halves share the farthest point as an end point, so it is kept once and each half
        // is simplified on its own.
        DouglasPeuckerReduction(points, firstPoint, 
            indexFarthest, tolerance, ref pointIndexsToKeep);
        DouglasPeuckerReduction(points, indexFarthest, 
            lastPoint, tolerance, ref pointIndexsToKeep);
    }

    private static float PerpendicularDistance(Point point1, Point point2, Point point)
    {
        //Area = |(1/2)(x1y2 + x2y3 + x3y1 - x2y1 - x3y2 - x1y3)|   *Area of triangle
        //Base = √((x1-x2)²+(y1-y2)²)                               *Base of Triangle*
        //Area = .5*Base*H                                          *Solve for height
        //Height = Area/.5/Base
		
        var area = Math.Abs(0.5f
                            * (point1.X * point2.Y + point2.X * point.Y + point.X * point1.Y 
                               - point2.X * point1.Y - point.X * point2.Y - point1.X * point.Y));
        
        // magnitude of a vector is just the distance between two points
        // eg. sqrt( (x1 - x2)^2 + (y1 - y2)^2 )
        // magnitude/length of line segment = distance between two points
        var bottom = (float) Math.Sqrt(Math.Pow((point1.X - point2.X), 2) 
                                       + Math.Pow((point1.Y - point2.Y), 2));
        
        //Height
        return area / bottom * 2;
    }
    
    /// <summary>Translates, scales, and then translates the points by the given <paramref name="beginOffset"/>, <paramref name="scale"/>, and <paramref name="endOffset"/>.</summary>
    /// <param name="source">The source to act on.</param>
    /// <param name="beginOffset">The x and y translation along each axis, prior to scaling.</param>
    /// <param name="scale">The x and y scale along each axis.</param>
    /// <param name="endOffset">The x and y translation along each axis, after scaling.</param>
    /// <returns>New points relocated and scaled as specified. If they points match the provided arguments no offset operations are run.</returns>
    private static IReadOnlyList<Point> TranslateScaleTranslateInternal(IReadOnlyList<Point> source, 
        Vector beginOffset, Vector scale, Vector endOffset)
    {
        // Each step runs only when it changes something, which avoids rounding work and lets an
        // identity call return the source itself.
        var translateStart = !beginOffset.IsEquivalentToZeroVector();
        var scaleNeeded = !scale.IsEquivalent(new Vector(1,1));
        var translateEnd = !endOffset.IsEquivalentToZeroVector();
        
        // NaN or infinite values would spread into every point, so they are refused before any
        // point is changed.
        Guard.IsFalse(beginOffset.IsNaN());
        Guard.IsFalse(beginOffset.IsInfinity());
        Guard.IsFalse(scale.IsNaN());
        Guard.IsFalse(scale.IsInfinity());
        Guard.IsFalse(endOffset.IsNaN());
        Guard.IsFalse(endOffset.IsInfinity());
        
        if (source.Count == 0 || (!translateStart && !translateEnd && !scaleNeeded))
        {
            return source;
        }
        
        var transformed = new List<Point>(source.Count);
        foreach (var p in source)
        {
            var result = p;
            if (translateStart)
            {
                // The order is shift, then scale, then shift again. FitWithinBounds relies on this
                // order so that it scales about the old top-left corner.
                result += beginOffset;
            }

            if (scaleNeeded)
            {
                result *= scale;
            }

            if (translateEnd)
            {
                result += endOffset;
            }
            transformed.Add(result);
        }
        return transformed;
    }
}
