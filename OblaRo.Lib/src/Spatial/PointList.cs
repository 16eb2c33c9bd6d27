using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Spatial
{
    public class PointList : ObservableList<Point>, ICanBeEmpty, ICanTransform<PointList>, IEquivalence
    {
        /// <summary>
        /// Scale factor between float coordinates and a fixed-point integer grid.
        /// </summary>
        private const float ClipperConversionFactor = 10_000_000.0f;

        private Extent? _bounds;
        /// <summary>
        /// Starts unbounded. Shrinking it through the setter truncates the existing points.
        /// </summary>
        private Extent _maxBounds = Extent.Max;


        public PointList() : base(EqualityComparer<Point>.Default)
        {
            Initialize(ReadOnlyArray<Point>.Empty);
        }

        public PointList(IReadOnlyArray<Point> points) : base(EqualityComparer<Point>.Default)
        {
            Initialize(points);
        }

        public PointList(PointList points) : base(EqualityComparer<Point>.Default)
        {
            Initialize(points.ReadOnly);
        }


        /// <summary>
        /// Shows at most the first two points and the last one. An ellipsis appears only when at
        /// least one point is left out; for example, 4 points show as p0 p1 … p3.
        /// </summary>
        public override string ToString()
        {
            if (IsEmpty)
            {
                return "{Empty " + GetType().Name + "}";
            }
            var components = new List<string>();
            var points = ReadOnly;
            components.AddRange(
                points.Take(2).Select(
                p => p.X.ToStringInvariant("0.###") + "," + p.Y.ToStringInvariant("0.###")
            ));
            if (points.Count > 2)
            {
                if (points.Count > 3)
                {
                    components.Add("…");
                }
                Point lastPoint = points.LastOrDefault();
                components.Add(lastPoint.X.ToStringInvariant("0.###") + "," + lastPoint.Y.ToStringInvariant("0.###"));
            }
            return "{" + string.Join(" ", components) + "}";
        }

        private void Initialize(IReadOnlyArray<Point> points)
        {
            AddRange(points);
        }

        /// <summary>
        /// deepCopy has no effect; the copy always holds the same points. Since Point is a struct,
        /// the new list never shares element storage with this one.
        /// </summary>
        public virtual PointList Clone(bool deepCopy = false) => new PointList(ReadOnly);

        /// <summary>
        /// Two point lists are equivalent when they are the same type (or derived type) of
        /// <see cref="PointList"/> and their <see cref="ICanBeEmpty.IsEmpty"/> values are equal
        /// and, if they are not empty, all of their points are equivalent.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not PointList otherPoints)
            {
                return false;
            }
            if (IsEmpty && otherPoints.IsEmpty)
            {
                return true;
            }
            return ReadOnly.IsSequenceEquivalent(otherPoints.ReadOnly, tolerance);
        }

        /// <summary>
        /// Flips the points horizontally and/or vertically across their absolute midpoint.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If flipped only horizontally or only vertically the point order will be reversed too.
        /// </para>
        /// </remarks>
        public bool Flip(bool horizontally, bool vertically)
        {
            if (!horizontally && !vertically)
            {
                // Avoid doing work, nothing to flip.
                return false;
            }

            using (BeginNotifySuspensionScopeLocked())
            {
                // The count is checked inside the suspension scope so that it reads the same items
                // the flip uses.
                if (Count <= 1)
                {
                    return false;
                }

                float minX = Bounds.Left;
                float minY = Bounds.Top;
                float maxX = Bounds.Right;
                float maxY = Bounds.Bottom;
                var flippedPoints = new Point[Count];
                for (int i = 0; i < flippedPoints.Length; ++i)
                {
                    var point = this[i];
                    float x = point.X;
                    float y = point.Y;
                    if (horizontally)
                    {
                        // This mirrors across the bounds' center. For example, with left 0 and
                        // right 10, x = 2 becomes 8.
                        x = maxX - (x - minX);
                    }
                    if (vertically)
                    {
                        y = maxY - (y - minY);
                    }
                    flippedPoints[i] = new Point(x, y);
                }

                // When both axes flip, the result is a 180° rotation, which keeps the winding.
                // That is why the order is only reversed for a single-axis flip.
                if (!horizontally || !vertically)
                {
                    // Flipping across a single axis inverts the point order, so reverse the points
                    // to keep it.
                    flippedPoints = Enumerable.Reverse(flippedPoints).ToArray();
                }

                return SetItems(flippedPoints.ToReadOnly());
            }
        }

        /// <summary>
        /// Applies a transformation to each point by creating a new instance of <see
        /// cref="PointList"/> and transforming each point with <paramref name="matrix"/>.
        /// </summary>
        public PointList Transform(ITransform matrix) => new PointList(matrix.Transform(ReadOnly).ToReadOnly());

        /// <summary>
        /// Constrains all of the points to the argument values and moves them in relation to each
        /// other as little as possible.
        /// </summary>
        public bool Truncate(
            float minX, float minY, float maxX,
            float maxY)
        {
            // Each bound must be ordered against its partner: min ≤ max on both axes.
            Guard.IsBetween(float.MinValue, maxX, minX);
            Guard.IsBetween(float.MinValue, maxY, minY);
            Guard.IsBetween(minX, float.MaxValue, maxX);
            Guard.IsBetween(minY, float.MaxValue, maxY);
            // Returns false without changing anything when the current bounds already fit. That
            // avoids a change notification.
            var currentBounds = Bounds;
            if (
                currentBounds.Left >= minX &&
                currentBounds.Top >= minY &&
                currentBounds.Right <= maxX &&
                currentBounds.Bottom <= maxY
            )
            {
                return false;
            }

            using (BeginNotifySuspensionScopeLocked())
            {
                var truncatedPoints = new Point[Count];
                for (int i = 0; i < truncatedPoints.Length; ++i)
                {
                    var point = this[i];
                    // Each coordinate is clamped on its own. This can collapse several points onto
                    // an edge, and shapes that extended outside get flattened there.
                    truncatedPoints[i] = new Point(
                        point.X.Constrain(minX, maxX), point.Y.Constrain(minY, maxY)
                    );
                }

                return SetItems(truncatedPoints.ToReadOnly());
            }
        }

        /// <summary>
        /// Translates all of the points using <paramref name="offset"/>.
        /// </summary>
        /// <param name="offset">
        /// The amount to translate each point.
        /// </param>
        /// <param name="constraint">
        /// If specified, modifies the translation amount, in real time, to avoid going outside of
        /// this constraint region, if possible.
        /// </param>
        public bool Translate(ref Vector offset, Extent? constraint = null)
        {
            // The whole constraint calculation and the translate run under one suspension scope,
            // so the bounds cannot change in between.
            using (BeginNotifySuspensionScopeLocked())
            {
                if (constraint.HasValue)
                {
                    Extent bounds = Bounds;
                    float x = offset.X;
                    float y = offset.Y;
                    // Try to shift x or y to get the bounds inside the constraint, but processing
                    // of both x and y is done independently, so the resulting bounds might not
                    // completely satisfy the constraints, but it should try at least. A dimension
                    // that doesn't fit within the constraint isn't moved.
                    if (bounds.Width <= constraint.Value.Width)
                    {
                        // Only one side is corrected. Because the width fits, correcting the left
                        // side can never push the right side out.
                        if ((bounds.Left + offset.X) < constraint.Value.Left)
                        {
                            x = constraint.Value.Left - bounds.Left;
                        }
                        else if ((bounds.Right + offset.X) > constraint.Value.Right)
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
                        if ((bounds.Top + offset.Y) < constraint.Value.Top)
                        {
                            y = constraint.Value.Top - bounds.Top;
                        }
                        else if ((bounds.Bottom + offset.Y) > constraint.Value.Bottom)
                        {
                            y = constraint.Value.Bottom - bounds.Bottom;
                        }
                    }
                    else
                    {
                        y = 0;
                    }
                    // The ref offset is rewritten only when the adjustment moved it beyond
                    // tolerance. Callers compare it to see whether the move was limited.
                    if (x.IsEquivalent(offset.X) == false || y.IsEquivalent(offset.Y) == false)
                    {
                        // If the translation had to get changed, change it to notify the caller.
                        offset = new Vector(x, y);
                    }
                }
                return TranslateScaleTranslateInternal(offset, new Vector(1, 1), new Vector(0, 0));
            }
        }

        /// <summary>
        /// Scales all of the points by the <paramref name="scale"/>.
        /// </summary>
        public bool Scale(Vector scale)
        {
            using (BeginNotifySuspensionScopeLocked())
            {
                return TranslateScaleTranslateInternal(new Vector(0, 0), scale, new Vector(0, 0));
            }
        }

        /// <summary>
        /// Scales all of the points by the <paramref name="scale"/>.
        /// </summary>
        public bool Scale(float scale)
        {
            using (BeginNotifySuspensionScopeLocked())
            {
                return TranslateScaleTranslateInternal(new Vector(0, 0), new(scale, scale), new Vector(0, 0));
            }
        }

        /// <summary>
        /// Scales the points by the amount needed to fit inside a region while maintaining the
        /// overall relative positioning of the points.
        /// </summary>
        /// <param name="maintainAspectRatio">
        /// When <see langword="true"/>, the points will be scaled using the same scalar value for
        /// all dimensions. When <see langword="false"/>, the points will be scaled independently
        /// in their respective dimensions. The default is <see langword="false"/>, meaning the
        /// points are scaled independently in each dimension.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the points were changed, otherwise <see langword="false"/>.
        /// </returns>
        /// <remarks>
        /// <para>
        /// When <paramref name="maintainAspectRatio"/> is <see langword="true"/>, the scalar value
        /// that results in the smallest scale ratio (contracted the most) will be used. For
        /// example, if the points are 1000 x 500, and the desired bounds are 100 x 500, the X
        /// direction uses a ratio of 0.1 and the Y direction uses a ratio of 1. If we were to use
        /// these individually then it would end up being a 100 X 500 shape, because the Y would
        /// be unchanged — this doesn't maintain the aspect ratio. In order to respect the desired
        /// bounds there needs to be a scalar value of at most 0.1, so that the shape doesn't exceed
        /// the bounds along the X direction. When <paramref name="maintainAspectRatio"/> is
        /// <see langword="false"/> the shape would be allowed to assume 100 X 500, ignoring the
        /// aspect ratio.
        /// </para>
        /// </remarks>
        public bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
        {
            // An empty target is rejected up front. A zero-size source is rejected below through
            // the Guard on the old width and height.
            Guard.IsNotNullOrEmpty(bounds);
            using (BeginNotifySuspensionScopeLocked())
            {
                if (IsEmpty)
                {
                    return false;
                }
                Extent initialRectBounds = Bounds;
                if (initialRectBounds.IsEquivalent(bounds) == true)
                {
                    return false;
                }
                float oldWidth = initialRectBounds.Width;
                float oldHeight = initialRectBounds.Height;
                float width = bounds.Width;
                float height = bounds.Height;
                // A list whose points are all on one vertical or horizontal line has zero width or
                // height. It throws here instead of dividing by zero.
                Guard.IsGreaterThanAndNotEquivalent(oldWidth, nameof(oldWidth), 0);
                Guard.IsGreaterThanAndNotEquivalent(oldHeight, nameof(oldHeight), 0);
                if (width.IsLessThanOrEquivalent(0) || height.IsLessThanOrEquivalent(0))
                {
                    return false;
                }
                // Example: old bounds 1000×500 into 100×500 gives ratios 0.1 and 1. With
                // maintainAspectRatio set, both ratios become 0.1.
                float widthRatio = width / oldWidth;
                float heightRatio = height / oldHeight;
                if (maintainAspectRatio)
                {
                    widthRatio = heightRatio = Math.Min(widthRatio, heightRatio);
                }
                Vector translateToOrigin = new(initialRectBounds.X, initialRectBounds.Y);
                Vector scale = new(widthRatio, heightRatio);

                // The end offset centers the scaled shape in the target. For example, width 100
                // with ratio 0.1 on an old width of 1000 gives X + 50 − 50 = X.
                Vector translateToCenter = new(
                    bounds.X + (width / 2) - (widthRatio * (oldWidth / 2)), bounds.Y + (height / 2) - (heightRatio * (oldHeight / 2))
                );
                // The shape is first moved to the origin so that scaling happens around its
                // top-left corner. Then it is moved to the centered position.
                return TranslateScaleTranslateInternal(-translateToOrigin, scale, translateToCenter);
            }
        }

        /// <summary>
        /// De-duplicates the points and removes the duplicates that are immediately after each
        /// other in order. The <see cref="Tolerance.DefaultOffset"/> is used to determine of
        /// two points are duplicates.
        /// </summary>
        /// <param name="isClosed">
        /// Indicates if the shape is closed, if true then if the first point and last point are
        /// equivalent then the last point will be removed.
        /// </param>
        public void DedupeContiguous(bool isClosed = false) => DedupeContiguous(isClosed, Tolerance.DefaultOffset);

        /// <summary>
        /// De-duplicates the points and removes the duplicates that are immediately after each
        /// other in order.
        /// </summary>
        /// <param name="isClosed">
        /// Indicates if the shape is closed, if true then if the first point and last point are
        /// equivalent then the last point will be removed.
        /// </param>
        /// <param name="tolerance">
        /// The <see cref="Tolerance"/> of how close points need to be to be considered duplicates.
        /// </param>
        public void DedupeContiguous(bool isClosed, Tolerance tolerance)
        {
            using (BeginNotifySuspensionScopeLocked())
            {
                List<Point> points = [.. this];
                // Each point, the last one included, is compared with the one before it. Stepping
                // i back after a removal re-checks the shifted point against the same predecessor.
                for (int i = 1; i < points.Count; ++i)
                {
                    if (points[i - 1].IsEquivalent(points[i], tolerance))
                    {
                        points.RemoveAt(i);
                        --i;
                    }
                }
                // Only a closed shape drops a last point that matches the first. An open polyline
                // may legitimately start and end at the same place.
                if (isClosed && points.Count > 1)
                {
                    if (points.First().IsEquivalent(points.Last(), tolerance))
                    {
                        points.RemoveAt(points.Count - 1);
                    }
                }
                // Comparing counts is enough to detect a change, because this method only ever
                // removes points.
                if (points.Count == Count)
                {
                    return;
                }
                SetItems(points.ToReadOnly());
            }
        }

        /// <summary>
        /// Simplifies the shape, removing unnecessary collinear points.
        /// </summary>
        public void Simplify() => Simplify(Tolerance.DefaultOffset);

        /// <summary>
        /// Simplifies the shape, removing unnecessary collinear points.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Algorithm reference : https://en.wikipedia.org/wiki/Ramer%E2%80%93Douglas%E2%80%93Peucker_algorithm.
        /// </para>
        /// </remarks>
        public void Simplify(Tolerance tolerance)
        {
            using (BeginNotifySuspensionScopeLocked())
            {
                if (Count < 3)
                {
                    return;
                }

                // A copy is reduced so that reading indices is not affected by notifications on
                // this list.
                var newPoints = new PointList(this);
                int firstPointIndex = 0;
                int lastPointIndex = newPoints.Count - 1;
                // Both ends are always kept, whatever the reduction decides.
                var pointIndexesToKeep = new List<int>() { firstPointIndex, lastPointIndex };
                // For a closed outline whose last point repeats the first, the end of the span
                // moves back. Otherwise the base line has zero length and every distance becomes
                // undefined.
                while (lastPointIndex > firstPointIndex && newPoints[firstPointIndex].IsEquivalent(newPoints[lastPointIndex]))
                {
                    lastPointIndex--;
                }
                DouglasPeuckerReduction(newPoints, firstPointIndex, lastPointIndex, tolerance, ref pointIndexesToKeep);
                var simplifiedPoints = new List<Point>();
                // Indices are added in recursion order, so they must be sorted to keep the
                // original point order.
                pointIndexesToKeep.Sort();
                pointIndexesToKeep.ForEach(
                    (i) =>
                    {
                        simplifiedPoints.Add(newPoints[i]);
                    }
                );
                if (simplifiedPoints.Count == this.Count)
                {
                    return;
                }
                SetItems(simplifiedPoints.ToReadOnly());
            }
        }

        /// <summary>
        /// Indicates if adjacent items to the one being inserted are equivalent, when true the
        /// item won't be inserted and the insert/add operation will be skipped. This feature
        /// ensures that no two points that are exactly adjacent from one another can be added to
        /// this collection.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This doesn't guarantee that there isn't another (and not adjacent) point that is a
        /// duplicate of the point being inserted as this method only checks adjacent indexes.
        /// </para>
        /// </remarks>
        protected sealed override bool CanInsertItem(Point item, int index)
        {
            var points = ReadOnly;
            if (points.Count == 0 || AutoDedupeAdjacent == false)
            {
                return true;
            }
            // ItemsMatch uses the list's comparer, which is exact equality, so points within
            // tolerance are still inserted.
            if (index > 0 && ItemsMatch(item, points[index - 1]) == true)
            {
                // Previous match.
                return false;
            }
            if (index < Count && ItemsMatch(item, points[index]) == true)
            {
                // Next match.
                return false;
            }
            return true;
        }

        protected override void OnEndChanging(ICollectionChanges<Point> changes)
        {
            // Every change to the items invalidates the cached bounds. The bounds are then rebuilt
            // lazily on the next read.
            _bounds = null;
            base.OnEndChanging(changes);
        }

        private bool TranslateScaleTranslateInternal(Vector beginOffset, Vector scale, Vector endOffset)
        {
            bool applyBeginOffset = beginOffset.IsEquivalentToZeroVector() == false;
            bool applyScale = scale.IsEquivalent(new Vector(1, 1)) == false;
            bool applyEndOffset = endOffset.IsEquivalentToZeroVector() == false;
            // The apply flags are computed before the guards. Even so, a NaN or infinite vector
            // always throws, including when nothing would change.
            Guard.IsFalse(beginOffset.IsNaN());
            Guard.IsFalse(beginOffset.IsInfinity());
            Guard.IsFalse(scale.IsNaN());
            Guard.IsFalse(scale.IsInfinity());
            Guard.IsFalse(endOffset.IsNaN());
            Guard.IsFalse(endOffset.IsInfinity());

            if (Count == 0)
            {
                return false;
            }

            if (applyBeginOffset == false && applyScale == false && applyEndOffset == false)
            {
                return false;
            }

            var newPoints = new Point[Count];
            for (int i = 0; i < newPoints.Length; ++i)
            {
                var point = this[i];
                if (applyBeginOffset)
                {
                    point += beginOffset;
                }
                if (applyScale)
                {
                    point *= scale;
                }
                if (applyEndOffset)
                {
                    point += endOffset;
                }
                newPoints[i] = point;
            }
            // Every point is rewritten, and SetItems decides whether this counts as a change.
            return SetItems(newPoints.AsReadOnlyArray());
        }

        private Extent CreateBounds()
        {
            if (IsEmpty)
            {
                // An empty list reports a zero extent at the origin rather than inverted min and
                // max values.
                return new Extent(0, 0, 0, 0);
            }
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            using (BeginNotifySuspensionScopeLocked())
            {
                foreach (var point in this)
                {
                    if (point.X < minX)
                    {
                        minX = point.X;
                    }
                    if (point.Y < minY)
                    {
                        minY = point.Y;
                    }
                    if (point.X > maxX)
                    {
                        maxX = point.X;
                    }
                    if (point.Y > maxY)
                    {
                        maxY = point.Y;
                    }
                }
            }
            return new Extent(
                    minX,
                    minY,
                    Math.Max(0, maxX - minX),
                    Math.Max(0, maxY - minY)
                );
        }

        /// <summary>
        /// Reduces the points using the Ramer–Douglas–Peucker algorithm.
        /// Reference : https://en.wikipedia.org/wiki/Ramer%E2%80%93Douglas%E2%80%93Peucker_algorithm.
        /// </summary>
        private static void DouglasPeuckerReduction(IList<Point> points, int firstPoint, int lastPoint, Tolerance tolerance, ref List<int> pointIndexsToKeep)
        {
            float maxDistance = 0f;
            int indexFarthest = 0;

            for (int index = firstPoint; index < lastPoint; index++)
            {
                var distance = PerpendicularDistance(points[firstPoint], points[lastPoint], points[index]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = index;
                }
            }

            // The farthest point is kept, and the recursion continues, only while its distance is
            // outside the tolerance. An index of 0 means no point beat a distance of 0, or the
            // farthest point is the span start itself.
            if (!tolerance.AreWithinTolerance(0, maxDistance) && indexFarthest != 0)
            {
                pointIndexsToKeep.Add(indexFarthest);
                DouglasPeuckerReduction(points, firstPoint, indexFarthest, tolerance, ref pointIndexsToKeep);
                DouglasPeuckerReduction(points, indexFarthest, lastPoint, tolerance, ref pointIndexsToKeep);
            }
        }

        private static float PerpendicularDistance(Point point1, Point point2, Point point)
        {
            // Area = |(1/2)(x1y2 + x2y3 + x3y1 - x2y1 - x3y2 - x1y3)| *Area of triangle
            // Base = √((x1-x2)²+(y1-y2)²)   *Base of Triangle*
            // Area = .5*Base*H              *Solve for height
            // Height = Area/.5/Base
            float area = Math.Abs(.5f * (point1.X * point2.Y + point2.X * point.Y + point.X * point1.Y - point2.X * point1.Y - point.X * point2.Y - point1.X * point.Y));
            float bottom = (float)Math.Sqrt(Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2));
            // This is twice the triangle area divided by the base length. When point1 equals
            // point2, the base is 0 and the result is NaN or infinity.
            return area / bottom * 2f;
        }


        public Extent Bounds
        {
            get
            {
                if (_bounds.HasValue)
                {
                    return _bounds.Value;
                }
                var bounds = CreateBounds();
                _bounds = bounds;
                return bounds;
            }
        }

        public Extent MaxBounds
        {
            get => _maxBounds;
            private set
            {
                // Returns early when the value is unchanged, so the existing points are not
                // truncated again.
                if (Notifier.SetProperty(ref _maxBounds, value, out _) == false)
                {
                    return;
                }

                // A new maximum area immediately pulls all points inside it before listeners hear
                // about the change.
                Truncate(MaxBounds.Left, MaxBounds.Top, MaxBounds.Right, MaxBounds.Bottom);
                OnPropertyChanged(nameof(MaxBounds));
            }
        }

        /// <summary>
        /// When <see langword="true"/>, indicates that points that are exactly adjacent to another
        /// added point will not be added.
        /// </summary>
        public bool AutoDedupeAdjacent { get; set; }
    }
}
