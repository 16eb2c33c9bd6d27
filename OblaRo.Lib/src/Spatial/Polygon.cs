/*
 * Builds the convex hull of a set of points as a closed Polygon. HullCull first drops points lying
 * strictly inside a box bounded by the four diagonal extreme points, which cannot be on the hull.
 * CreateConvexHull then wraps around the remaining points, starting from the smallest Y. At each
 * step it takes the candidate with the smallest pseudo-angle from AngleValue that is not below the
 * previous step's angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
    /// <summary>
    /// A shape with at least three points and all points are connected sequentially and the last
    /// point is connected back to the first point.
    /// </summary>
    public class Polygon : FreeformShape<Polygon>
    {
        public Polygon() : base() { }

        public Polygon(Point point1, Point point2) : base(point1, point2) { }

        public Polygon(IReadOnlyArray<Point> points) : base(points) { }

        public Polygon(PointList points) : base(points.ReadOnly) { }


        /// <summary>
        /// A polygon is always closed.
        /// </summary>
        public override bool IsClosed => true;

        /// <summary>
        /// Creates a <see cref="Polygon"/> that encloses the points of the provided shapes.
        /// </summary>
        public static Polygon CreateConvexHull(params Shape[] shapes) =>
            CreateConvexHull(ReadOnlyArray.Create(shapes.SelectToArray(s => s.Points)));

        /// <summary>
        /// Creates a <see cref="Polygon"/> that encloses the provided points.
        /// </summary>
        public static Polygon CreateConvexHull(IReadOnlyArray<Point> p)
        {
            var HullPoints = HullCull(p);
            Point startPoint = HullPoints[0];
            foreach (var point in HullPoints)
            {
                // The start has the smallest Y, and the smallest X among equal Y, so no hull edge
                // turns back past it.
                if (point.Y < startPoint.Y || (point.Y.IsEquivalent(startPoint.Y) && point.X < startPoint.X))
                {
                    startPoint = point;
                }
            }
            var convexHull = new PointList() { startPoint };
            HullPoints.Remove(startPoint);

            float angleIncrement = 0f;
            do
            {
                float x = convexHull[convexHull.Count - 1].X;
                float y = convexHull[convexHull.Count - 1].Y;
                // If no candidate meets the angle test, this default is added unless the closing
                // check breaks first.
                startPoint = HullPoints.Count != 0 ? HullPoints[0] : startPoint;

                float minAngle = 3600f;
                foreach (var point in HullPoints)
                {
                    float angle = AngleValue(x, y, point.X, point.Y);
                    // Requiring at least the previous angle keeps the wrap turning one way. Strict
                    // comparison picks the first of equal angles.
                    if (angle >= angleIncrement && minAngle > angle)
                    {
                        minAngle = angle;
                        startPoint = point;
                    }
                }

                float firstPointAngle = AngleValue(x, y, convexHull[0].X, convexHull[0].Y);
                // Stops when returning to the first hull point needs no larger angle than the best
                // remaining candidate, which closes the hull.
                if (firstPointAngle >= angleIncrement && minAngle >= firstPointAngle)
                {
                    break;
                }
                convexHull.Add(startPoint);
                HullPoints.Remove(startPoint);
                angleIncrement = minAngle;

            } while (HullPoints.Count != 0);

            return new Polygon(convexHull);
        }



        /// <summary>
        /// Returns a pseudo-angle from 0 to 360 that grows with the true angle without
        /// trigonometry. For example, a step of (1,1) gives 0.5*90=45, (-1,0) gives 2*90=180, and
        /// (0,-1) gives (4-1)*90=270.
        /// </summary>
        private static float AngleValue(float x1, float y1, float x2, float y2)
        {
            float x = x2 - x1;
            float absX = Math.Abs(x);
            float y = y2 - y1;
            float absY = Math.Abs(y);
            float angleValue;
            // Matches only when both offsets are zero, meaning coincident points. These get
            // 40*90=3600, which never beats the 3600 start value of minAngle.
            if (absX.IsEquivalent(-absY))
            {
                angleValue = 40f;
            }
            else
            {
                angleValue = y / (absX + absY);
            }
            if (x < 0f)
            {
                angleValue = 2f - angleValue;
            }
            else
            {
                if (y < 0f)
                {
                    angleValue = 4f + angleValue;
                }
            }
            return angleValue * 90f;
        }

        /// <summary>
        /// Each corner maximises one diagonal sum. ul has the smallest X+Y and lr the largest. ur
        /// has the largest X-Y and ll the largest Y-X.
        /// </summary>
        private static void GetMinMaxCorners(IEnumerable<Point> points, ref Point ul, ref Point ur, ref Point ll, ref Point lr)
        {
            ul = points.First();
            ur = ul;
            ll = ul;
            lr = ul;

            foreach (Point point in points)
            {
                if (-point.X - point.Y > -ul.X - ul.Y)
                    ul = point;
                if (point.X - point.Y > ur.X - ur.Y)
                    ur = point;
                if (-point.X + point.Y > -ll.X + ll.Y)
                    ll = point;
                if (point.X + point.Y > lr.X + lr.Y)
                    lr = point;
            }
        }

        private static List<Point> HullCull(IEnumerable<Point> points)
        {
            float x = 0f;
            float y = 0f;
            float width = 0f;
            float height = 0f;
            var listPoints = new List<Point>();

            // If the corners give no box with non-negative size, every point is kept.
            if (!TryGetMinMaxBox(points, ref x, ref y, ref width, ref height))
            {
                listPoints.AddRange(points);
                return listPoints;
            }

            foreach (Point point in points)
            {
                // Points on a box edge are kept, which includes all four corner points.
                if (point.X <= x || point.X >= x + width || point.Y <= y || point.Y >= y + height)
                {
                    listPoints.Add(point);
                }
            }
            return listPoints;
        }

        private static bool TryGetMinMaxBox(IEnumerable<Point> points, ref float x, ref float y, ref float width, ref float height)
        {
            Point ul;
            ul = default;
            Point ur = ul, ll = ul, lr = ul;

            GetMinMaxCorners(points, ref ul, ref ur, ref ll, ref lr);

            float minX = ul.X;
            float minY = ul.Y;
            float maxX = ur.X;
            // The inner box uses the inner edges. Left is the larger of ul.X and ll.X, right is
            // the smaller of ur.X and lr.X, top is the larger of ul.Y and ur.Y, and bottom is the
            // smaller of lr.Y and ll.Y.
            if (minY < ur.Y)
                minY = ur.Y;
            if (maxX > lr.X)
                maxX = lr.X;
            float maxY = lr.Y;
            if (minX < ll.X)
                minX = ll.X;
            if (maxY > ll.Y)
                maxY = ll.Y;
            float w = maxX - minX;
            float h = maxY - minY;

            if (w >= 0f && h >= 0f)
            {
                x = minX;
                y = minY;
                width = w;
                height = h;
                return true;
            }
            return false;
        }
    }
}
