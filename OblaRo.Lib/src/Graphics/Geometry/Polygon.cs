using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>
/// Represents a geometric figure of 3 or more sides that may be convex or concave.
/// </summary>
/// <remarks>Valid values for <see cref="RenderMethod"/> include:
/// <list type="bullet">
///   <item><description><see cref="FigureStyle.RuleEvenOdd"/>: Only odd regions are filled - even regions are not filled.</description></item>
///   <item><description><see cref="FigureStyle.RuleNonZero"/>: All regions are filled - there are no blank spots in the fill.</description></item>
/// </list></remarks>
public sealed class Polygon : Polygonal<Polygon>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Polygon"/> class.
    /// </summary>
    public Polygon() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Polygon"/> class.
    /// </summary>
    /// <param name="point1">The first corner of the polygon to create</param>
    /// <param name="point2">The second corner of the polygon to create</param>
    /// <remarks><para>The specified coordinates never change. </para>
    /// <para>To synchronize changes, create a new <see cref="Polygon"/> instance whenever point1 or point2 changes.</para></remarks>
    public Polygon(Point point1, Point point2)
        : base(point1, point2) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Polygon"/> class.
    /// </summary>
    /// <param name="points">A collection that specifies the desired points in the polygon</param>
    /// <remarks><para>The specified coordinates never change. </para>
    /// <para>To synchronize changes, create a new <see cref="Polygon"/> instance whenever a coordinate in the array changes.</para></remarks>
    public Polygon(IReadOnlyList<Point> points)
        : base(points) { }

    /// <summary>
    /// Creates a new polygon made from the outer most points of the specified shapes.
    /// </summary>
    /// <param name="shapes">A collections of shapes.</param>
    /// <returns>A closed <see cref="Polygon"/> encapsulating each geometry passed in.</returns>
    public static Polygon CreateConvexHull(params IGeometry[] shapes)
    {
        // Each shape's points are wrapped as one combined read-only view, so the hull sees every
        // point of every shape as a single sequence.
        return CreateConvexHull(
            new CompositeReadOnlyArray<Point>(shapes.SelectToArray(s => s.Points.ToReadOnly()), true));
    }

    /// <summary>
    /// Creates a new polygon made from the outer most points of the specified points.
    /// </summary>
    /// <param name="p">The points to incorporate in the hull.</param>
    /// <returns><para>A closed <see cref="Polygon"/> encapsulating each point passed in.</para>
    /// <para>Points at equivalent locations are overlapped.</para></returns>
    /// <remarks>This is an O(n * h) gift-wrapping algorithm.</remarks>
    public static Polygon CreateConvexHull(IReadOnlyArray<Point> p)
    {
        //step 1: Cull collection to improve performance of sorting algorithm.
        var list = HullCull(p);
        // Reading the first element throws when the culled list is empty, so the input must hold
        // at least one point.
        var pt0 = list[0];

        // Step 2: find the point with the smallest Y and leftmost X.
        foreach (var test in list)
        {
            // Smaller Y wins first; X only breaks ties, so the start point is the topmost and then
            // leftmost one.
            if (test.Y < pt0.Y)
            {
                pt0 = test;
            }
            else if (test.Y.IsEquivalent(pt0.Y))
            {
                if (test.X < pt0.X)
                {
                    pt0 = test;
                }
            }
        }

        // The start point is moved into the hull and out of the candidates, so it is never picked
        // again while wrapping.
        List<Point> hull = [pt0];

        list.Remove(pt0);

        // Step 3: gift wrap the hull.
        var max = 0f;

        do
        {
            var topX = hull[^1].X;
            var topY = hull[^1].Y;

            // Search the array
            pt0 = list.Count != 0 ? list[0] : pt0;
            // 3600 is above any value AngleValue returns (0 to 360), so the first candidate at or
            // above max always replaces it.
            var min = 3600f;

            foreach (var test in list)
            {
                var newAngle = AngleValue(topX, topY, test.X, test.Y);
                // Only angles at or above the previous edge's angle count, which keeps the wrap
                // turning one way; the smallest of these is the next hull corner.
                if (newAngle >= max && min > newAngle)
                {
                    min = newAngle;
                    pt0 = test;
                }
            }

            // Have we come back to the beginning?  If so, we're done:
            var currentToStart = AngleValue(topX, topY, hull[0].X, hull[0].Y);
            // Stop once turning back to the start is no wider than the best candidate, so the
            // start closes the hull before any further point is taken.
            if (currentToStart >= max && min >= currentToStart)
            {
                break;
            }

            hull.Add(pt0);
            list.Remove(pt0);
            // The chosen angle becomes the lower bound for the next step, so angles never decrease
            // around the hull.
            max = min;
        }
        while (list.Count != 0);

        return new Polygon(hull.AsReadOnlyArray());
    }

    /// <summary>
    /// Utility function for determining the angle difference between two points scan.
    /// Value lies between 0 and 360.
    /// </summary>
    private static float AngleValue(float x1, float y1, float x2, float y2)
    {
        var deltaX = x2 - x1;
        float test;
        var absDeltaX = Math.Abs(deltaX);
        var deltaY = y2 - y1;
        var absDeltaY = Math.Abs(deltaY);

        // The two sides can only match when both are zero, i.e. the points coincide; 40 then
        // stands in for the angle, since the division below would be 0/0.
        if (absDeltaX.IsEquivalent(-absDeltaY))
        {
            test = 40;
        }
        else
        {
            // This is a pseudo-angle from the slope ratio, not a trigonometric angle. For example,
            // dx=1, dy=1 gives 0.5, which becomes 45 after the final scaling.
            test = deltaY / (absDeltaX + absDeltaY);
        }

        // Folding by quadrant maps the ratio onto a 0..4 range that rises monotonically with the
        // true angle. For example, dx=-1, dy=0 gives 2 - 0 = 2, which is 180.
        if (deltaX < 0)
        {
            test = 2 - test;
        }
        else if (deltaY < 0)
        {
            test = 4 + test;
        }

        // Scaling by 90 turns each unit of the 0..4 range into one quadrant of 0..360.
        return test * 90; // Convert to a degree scale
    }

    private static void GetMinMaxCorners(IEnumerable<Point> points, ref Point ul, ref Point ur, ref Point ll, ref Point lr)
    {
        // First() throws on an empty sequence; each corner then starts at the first point.
        ul = points.First();
        ur = ul;
        ll = ul;
        lr = ul;

        foreach (var pt in points)
        {
            // Each test keeps the point extreme along a diagonal: ul minimises x+y, ur maximises
            // x-y, ll maximises y-x and lr maximises x+y.
            if (-pt.X - pt.Y > -ul.X - ul.Y)
            {
                ul = pt;
            }

            if (pt.X - pt.Y > ur.X - ur.Y)
            {
                ur = pt;
            }

            if (-pt.X + pt.Y > -ll.X + ll.Y)
            {
                ll = pt;
            }

            if (pt.X + pt.Y > lr.X + lr.Y)
            {
                lr = pt;
            }
        }
    }

    private static List<Point> HullCull(IEnumerable<Point> points)
    {
        var left = 0f;
        var top = 0f;
        var width = 0f;
        var height = 0f;
        List<Point> culledArray = [];

        // When the corners span no inner box, nothing can be culled, so every point is kept.
        if (!TryGetMinMaxBox(points, ref left, ref top, ref width, ref height))
        {
            culledArray.AddRange(points);
            return culledArray;
        }

        // Keep only the points on or outside the box spanned by the min/max points
        foreach (var point in points)
        {
            // Points strictly inside the box lie inside the quadrilateral of the four corners, so
            // they cannot be hull vertices. Boundary points are kept so the corners themselves
            // survive.
            if ((point.X <= left) || (point.X >= left + width) || (point.Y <= top) || (point.Y >= top + height))
            {
                culledArray.Add(point);
            }
        }

        return culledArray;
    }

    private static bool TryGetMinMaxBox(IEnumerable<Point> points, ref float x, ref float y, ref float width, ref float height)
    {
        Point ul = new();
        Point ur = new();
        Point ll = new();
        Point lr = new();

        GetMinMaxCorners(points, ref ul, ref ur, ref ll, ref lr);

        // The min and Max values based on the gathered corners
        var left = ul.X;

        var top = ul.Y;
        // The top is the lower of the two upper corners and the right is the nearer of the two
        // right corners, so the box fits inside all four corners.
        top = top > ur.Y ? top : ur.Y;

        var right = ur.X;
        right = right < lr.X ? right : lr.X;

        var bottom = lr.Y;

        left = left > ll.X ? left : ll.X;
        bottom = bottom < ll.Y ? bottom : ll.Y;

        var w = right - left;
        var h = bottom - top;

        // If the corners do not span an inner box, then no area can be created
        if ((w < 0) || (h < 0))
        {
            // A negative span means the corners overlap, so no box strictly inside them exists.
            return false;
        }

        x = left;
        y = top;
        width = w;
        height = h;

        return true;
    }

    /// <inheritdoc/>
    public override bool IsClosed
        => true;
}
