using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace OblaRo.Spatial
{
	/// <summary>
	/// Represents a readonly/fixed list of <seealso cref="Point"/>s that makeup a shape.
	/// </summary>
	public abstract class Shape : PlatformBase<Shape>, ISerializable
	{
		#region Fields
		/// <summary>
		/// Built once per concrete type in the constructor and reused for serialization and CopyTo,
		/// so the field list follows the runtime type rather than Shape itself.
		/// </summary>
		private readonly IDataFieldProvider _fieldProvider;
		public event EventHandler? Changing;
		#endregion

		#region ISerializable Implementation
		DataObjectType ISerializable.Type => _fieldProvider.SerializingType;
		string? ISerializable.SubType => _fieldProvider.SerializingSubType;
		IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;
		#endregion

		#region Constructors
		public Shape() : this(ReadOnlyArray<Point>.Empty) { }
		protected Shape(IReadOnlyArray<Point> points)
		{
			// The list must exist before the field provider is built, and it carries a back
			// reference so that any change to the points runs this shape's OnChanged.
			PointsInternal = new ShapePointList(this, points);
			// FillSerializableFields is virtual, so derived overrides run here before their own
			// constructors have finished and must not depend on their own fields.
			_fieldProvider = DataFieldProvider.Create(GetType(), DataObjectType.Shape, FillSerializableFields);
		}
		#endregion

		#region CopyTo
		/// <inheritdoc />
		public override void CopyTo(Shape destination, bool copyPlatformInstanceReference, bool deepCopy = false)
		{
			// Base state is copied before the serialized fields, so the "Path" points are the last
			// values written to the destination.
			base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
			_fieldProvider.CopyValues(this, destination, deepCopy);
		}
		#endregion

		#region Methods
		/// <summary>
		/// A zero-size shape, such as an empty one or a single point, is never truncated and
		/// reports false without touching the points.
		/// </summary>
		public bool Truncate(Extent bounds) => !Size.IsEquivalentToZero()
				   && PointsInternal.Truncate(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);

		public bool Truncate(float minX, float minY, float maxX, float maxY) => !Size.IsEquivalentToZero()
					&& PointsInternal.Truncate(minX, minY, maxX, maxY);

		/// <inheritdoc />
		public override string ToString() => Size.IsEquivalentToZero() ? $"{{Empty {GetType().Name}}}" : this.ToDiagnostic(PointsInternal);

		/// <summary>
		/// Flips the X and/or Y values within this instance. NOTE: This action may alter the positional relationship between <see cref="Polygon.Points"/> and the location they are drawn!
		/// </summary>
		/// <param name="horizontally">If set to <c>true</c>, [horizontally].</param>
		/// <param name="vertically">If set to <c>true</c>, [vertically].</param>
		public virtual bool Flip(bool horizontally, bool vertically)
		{
			return PointsInternal.Flip(horizontally, vertically);
		}

		public bool TryAdd(Point item) => PointsInternal.TryAdd(item);
		public bool TryInsert(int index, Point item)
		{
			// Inserting needs room for one more point, so Count must already be below MaxCount;
			// the index may be at most MaxCount - 1.
			Guard.IsBetween(MinCount, (MaxCount - 1), Count);
			Guard.IsBetween(0, (MaxCount - 1), index);
			return PointsInternal.TryInsert(index, item);
		}

		/// <inheritdoc />
		public override bool IsEquivalent(object? other, Tolerance tolerance)
		{
			if (other is not Shape shape)
				return false;
			// An empty shape is equivalent only to another empty shape; the point lists are
			// compared only when both have bounds.
			if (IsEmpty != shape.IsEmpty)
				return false;
			if (IsEmpty && shape.IsEmpty)
				return true;
			return PointsInternal.IsEquivalent(shape.PointsInternal, tolerance);
		}
		#endregion

		#region Constrain and Set
		public virtual bool Contrain(ref int index, Point point, bool isAngleConstraintPreferred = false)
		{
			// The index must refer to an existing point, from 0 to Count - 1 inclusive.
			Guard.IsBetween(0, Count - 1, index);

			// Notifications are held back while the point is adjusted, and the lock is held on the
			// point list's SyncRoot.
			using var _ = BeginNotifySuspensionScopeLocked();
			// An unchanged point returns false and raises no change notification.
			if (PointsInternal[index].IsEquivalent(point))
				return false;

			// Optionally allow drawing angles only so that we can make nice horizontal/vertical lines
			// and the only time you're here with this value is if the shift key is pressed...
			if (isAngleConstraintPreferred)
			{
				// The first point pairs with the last one, wrapping round the list; with a single
				// point prevIndex equals index and no snapping happens.
				int prevIndex = index > 0 ? index - 1 : PointsInternal.Count - 1;
				if (prevIndex != index)
				{
					Point previous = this[prevIndex];
					// The aspect of the offset to the previous point picks the snap. For example,
					// an offset of 10 wide by 40 high gives a ratio of 0.25, which snaps to
					// vertical.
					Aspect aspect = new((Size)(previous - point));
					if (aspect.Ratio <= 0.5d)
					{
						// If we're basically drawing a vertical line (square is 1.0),
						// then reset the X value to make it a proper line...
						point = new Point(previous.X, point.Y);
					}
					else if (aspect.Ratio >= 2f)
					{
						// If we're basically drawing a horizontal line (square is 1.0),
						// then reset the Y value to make it a proper line...
						point = new Point(point.X, previous.Y);
					}
					else
					{
						// Calculate a new point that keeps us moving at a 45 degree angle
						float deltaX = point.X - previous.X;
						float deltaY = point.Y - previous.Y;
						// Each polarity is +1 or -1. A zero delta divides 0 by 0 and gives NaN,
						// which then flows into the new point.
						float xPolarity = deltaX / Math.Abs(deltaX);
						float yPolarity = deltaY / Math.Abs(deltaY);
						float minimumDelta = Math.Min(Math.Abs(deltaX), Math.Abs(deltaY));
						// This moves the shorter distance along both axes. For example, a delta of
						// (30, -10) gives (previous.X + 10, previous.Y - 10).
						point = new Point(previous.X + (minimumDelta * xPolarity), previous.Y + (minimumDelta * yPolarity));
					}
				}
			}

			// Setting through the list already raises OnChanged via ShapePointList, so the
			// explicit call below runs a second notification pass inside the suspension scope.
			PointsInternal[index] = point;
			OnChanged();
			return true;
		}

		/// <summary>
		/// Sets the point.
		/// NOTE: There is no validation of the neighboring points. It is the caller's responsibility to ensure this point adheres to the rules of the <see cref="Shape"/> matching this constraint.
		/// </summary>
		/// <param name="index">Index.</param>
		/// <param name="point">The desired <see cref="Point"/>.</param>
		/// <param name="isAngleConstraintPreferred">If set to <c>true</c>, [limit to vertical or horizontal angle].</param>
		/// <param name="snapPadding">Used to snap to a neighboring point.</param>
		/// <returns></returns>
		public virtual bool SetPoint(ref int index, Point point, bool isAngleConstraintPreferred = false, Vector? snapPadding = null)
		{
			Guard.IsBetween(0, Count - 1, index);

			using var _ = BeginNotifySuspensionScopeLocked();
			if (PointsInternal[index].IsEquivalent(point))
				return false;

			if (isAngleConstraintPreferred)
			{
				// Neighbours wrap round as in a closed ring: index 0 pairs with the last point,
				// and the last point pairs with index 0.
				int totalPointCount = PointsInternal.Count;
				int prev = index > 0 ? index - 1 : totalPointCount - 1;
				int next = index < totalPointCount - 1 ? index + 1 : 0;

				int preferredNeighborIndex = -1;      // The index of the point we'll AngleConstrain with.
				int alternativeNeighbor = -1;   // The index of the point we may SnapTo, as it may be closer to our desired final location.
				// With one point both neighbours are the point itself, so there is nothing to snap
				// to and both are cleared to -1.
				if (prev == index && next == index)
				{
					prev = next = -1;
				}
				else if (prev == index && next != index)
				{
					prev = -1;
					preferredNeighborIndex = next;
				}
				else if (prev != index && next == index)
				{
					next = -1;
					preferredNeighborIndex = prev;
				}
				else
				{
					Point prevPoint = this[prev];
					Point nextPoint = this[next];
					Vector deltaPrev = prevPoint - point;
					Vector deltaNext = point - nextPoint;
					float prevRatio = deltaPrev.Aspect.Ratio;
					float nextRatio = deltaNext.Aspect.Ratio;

					// First try to figure out which direction we prefer to use
					// depending on which is closer to having a proper horizontal/vertical angle...
					float prevWeight = prevRatio > 1 ? 1f / prevRatio : prevRatio;
					float nextWeight = nextRatio > 1 ? 1f / nextRatio : nextRatio;

					float prevScore = prevWeight;
					float nextScore = nextWeight;
					// Only the nearer neighbour's score is scaled down by the length ratio. For
					// example, lengths 5 and 20 multiply prevScore by 0.25, so a close neighbour
					// is preferred.
					if (deltaPrev.Length < deltaNext.Length)
					{
						prevScore *= deltaPrev.Length / deltaNext.Length;
					}
					else
					{
						nextScore *= deltaNext.Length / deltaPrev.Length;
					}

					// A lower score wins only when its weight is at most 0.5, meaning close to
					// horizontal or vertical. Otherwise the neighbour with the larger weight,
					// which is closer to square, is kept.
					if (prevScore < nextScore && prevWeight <= 0.5d)
					{
						preferredNeighborIndex = prev;
						alternativeNeighbor = next;
					}
					else if (nextScore < prevScore && nextWeight <= 0.5d)
					{
						preferredNeighborIndex = next;
						alternativeNeighbor = prev;
					}
					else if (prevWeight > nextWeight)
					{
						preferredNeighborIndex = prev;
						alternativeNeighbor = next;
					}
					else
					{
						preferredNeighborIndex = next;
						alternativeNeighbor = prev;
					}
				}

				// Optionally allow drawing angles only so that we can make nice horizontal/vertical lines
				// and the only time you're here with this value is if the shift key is pressed...
				if (preferredNeighborIndex >= 0)
				{
					Point preferredPoint = this[preferredNeighborIndex];
					Vector delta = preferredPoint - point;
					// Ratio 0.5 or less snaps to vertical, 2 or more snaps to horizontal, and
					// anything in between snaps to a 45 degree diagonal.
					if (delta.Aspect.Ratio <= 0.5)
					{
						point = new Point(preferredPoint.X, point.Y);
					}
					else if (delta.Aspect.Ratio >= 2f)
					{
						point = new Point(point.X, preferredPoint.Y);
					}
					else
					{
						// Calculate a new point that keeps us moving at a 45 degree angle
						float deltaX = point.X - preferredPoint.X;
						float deltaY = point.Y - preferredPoint.Y;
						float xPolarity = deltaX / Math.Abs(deltaX);
						float yPolarity = deltaY / Math.Abs(deltaY);
						float minimumDelta = Math.Min(Math.Abs(deltaX), Math.Abs(deltaY));
						float proposedX = preferredPoint.X + (minimumDelta * xPolarity);
						float proposedY = preferredPoint.Y + (minimumDelta * yPolarity);
						Point proposedPoint = new Point(proposedX, proposedY);
						// We only want to snap to our new point if it isn't equivalent to where we started
						// otherwise the constrained results end up not matching.
						if (proposedPoint.IsValid)
						{
							point = proposedPoint;
						}
					}
				}

				// Snap padding
				if (snapPadding != null &&
					alternativeNeighbor >= 0 &&
					totalPointCount > 3)
				{
					Point alternativePoint = this[alternativeNeighbor];
					Vector delta = alternativePoint - point;
					if (Math.Abs(delta.X) <= snapPadding.Value.X)
						point = new Point(alternativePoint.X, point.Y);
					else if (Math.Abs(delta.Y) <= snapPadding.Value.Y)
						point = new Point(point.X, alternativePoint.Y);
				}
			}

			// The point stored here is the snapped one, so a caller gets back what was drawn and
			// not the raw input.
			PointsInternal[index] = point;
			OnChanged();
			return true;
		}
		#endregion

		#region SetPoints
		/// <summary>
		/// Sets the points.
		/// NOTE: There is no validation of the new points. It is the caller's responsibility to ensure these points adhere to the rules of the <see cref="Shape"/>!
		/// </summary>
		public virtual bool SetPoints(IReadOnlyArray<Point> points)
		{
			Guard.IsNotNull(points, nameof(points));
			// SetPoints rejects counts outside MinCount to MaxCount, both inclusive, by throwing.
			// Create and SetSerializedPoints call SetItems directly and skip this check.
			Guard.IsCountBetween(MinCount, MaxCount, points, nameof(points));
			return PointsInternal.SetItems(points);
		}
		#endregion

		#region To...
		/// <inheritdoc cref="PointList.CopyTo"/>
		public void CopyTo(Point[] array, int arrayIndex) => PointsInternal.CopyTo(array, arrayIndex);
		public int IndexOf(Point item) => PointsInternal.IndexOf(item);
		public Polygon ToConvexHull() => Polygon.CreateConvexHull(this);
		#endregion

		#region Transform/Translate/Scale/Fit
		public virtual Shape Transform(ITransform matrix)
		{
			// The clone is a deep copy, so when the matrix is identity the result is an untouched
			// copy and never this instance.
			var clone = Clone(true);

			// Don't overwrite points unless the transformation is valid...
			if (!matrix.IsIdentity)
				clone.SetPoints(this.PointsInternal.Transform(matrix).ReadOnly);
			return clone;
		}

		public virtual bool Translate(ref Vector offset, Extent? constraint = null) => PointsInternal.Translate(ref offset, constraint);

		public virtual bool Translate(float x, float y)
		{
			Vector offset = new Vector(x, y);
			return PointsInternal.Translate(ref offset);
		}

		/// <summary>
		/// A zero-size shape has no extent to scale about, so it returns false and leaves the
		/// points as they are.
		/// </summary>
		public virtual bool Scale(Vector scale) => !Size.IsEquivalentToZero() && PointsInternal.Scale(scale);

		public virtual bool Scale(float scale) => !Size.IsEquivalentToZero() && PointsInternal.Scale(scale);

		public virtual bool Scale(float scaleX, float scaleY) => !Size.IsEquivalentToZero() && PointsInternal.Scale(new Vector(scaleX, scaleY));

		public virtual bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false) => PointsInternal.FitWithinBounds(bounds, maintainAspectRatio);
		#endregion

		#region DedupeContiguous
		/// <summary>
		/// Removes any points that are right next to each other and are roughly equivalent.
		/// </summary>
		/// <param name="isClosed">If <c>true</c>, then the shape is regards as being closed (and therefore the last point is right next to the first).</param>
		/// <returns><c>true</c> if the number of points were able to be reduced, <c>false</c> if they're fine as is.</returns>
		public bool DedupeContiguous(bool isClosed = false) => DedupeContiguous(isClosed, Tolerance.DefaultOffset);

		/// <summary>
		/// Removes any points that are right next to each other and are roughly equivalent.
		/// </summary>
		/// <param name="isClosed">If <c>true</c>, then the shape is regards as being closed (and therefore the last point is right next to the first).</param>
		/// <returns><c>true</c> if the number of points were able to be reduced, <c>false</c> if they're fine as is.</returns>
		public virtual bool DedupeContiguous(bool isClosed, Tolerance tolerance)
		{
			if (IsEmpty)
				return false;
			using var _ = BeginNotifySuspensionScopeLocked();
			// The work is done on a copy, so the shape's points are not changed when the result
			// would break the count limits.
			var list = new PointList(PointsInternal);
			list.DedupeContiguous(isClosed, tolerance);
			// Only act on the new points if there are still at least min points and less than our maximum...
			if (list.Count < MinCount || list.Count > MaxCount)
				return false;
			return PointsInternal.SetItems(list.ReadOnly);
		}
		#endregion

		#region Simplify
		/// <summary>
		/// Attempts to reduce/eliminate as many points as possible when the line is straight enough.
		/// </summary>
		public virtual bool Simplify() => Simplify(Tolerance.DefaultOffset);

		/// <summary>
		/// Attempts to reduce/eliminate as many points as possible when the line is straight enough.
		/// </summary>
		public virtual bool Simplify(Tolerance tolerance)
		{
			if (IsEmpty)
				return false;
			using var _ = BeginNotifySuspensionScopeLocked();
			// Simplification runs on a copy for the same reason as in DedupeContiguous: the shape
			// keeps its points when the result falls outside MinCount to MaxCount.
			var list = new PointList(PointsInternal);
			list.Simplify(tolerance);
			// Only act on the new points if there are still at least min points and less than our maximum...
			if (list.Count < MinCount || list.Count > MaxCount)
				return false;
			return PointsInternal.SetItems(list.ReadOnly);
		}
		#endregion

		#region FillSerializableFields, OnChanged, GetSerializedPoints, SetSerializedPoints
		protected virtual void FillSerializableFields(IDataFields fields)
		{
			fields.ForType<Shape>()
			.Add("Path", GetSerializedPoints, SetSerializedPoints);
		}

		protected override void OnChanged(bool raiseEventSynchronously = false)
		{
			// Every change checks the count rules. A point list whose count falls outside MinCount
			// to MaxCount throws here, after the change has already been stored.
			Guard.IsBetween(MinCount, MaxCount, Count);
			Notifier.RaiseEvent(Changing, raiseEventSynchronously);
			base.OnChanged(raiseEventSynchronously);
		}

		private static string GetSerializedPoints(Shape shape)
		{
			// Points are written as invariant "x,y" pairs separated by spaces, with up to three
			// decimals. For example, (1.5, 2) becomes "1.5,2", so values finer than 0.001 are
			// rounded away.
			return string.Join(" ", shape.Points.Select((p, _) => $"{p.X.ToStringInvariant("0.###")},{p.Y.ToStringInvariant("0.###")}"));
		}

		private static void SetSerializedPoints(Shape s, string value)
		{
			// Text that cannot be parsed leaves the existing points untouched, and no error is
			// reported.
			if (Point.TryParseEach(value, out var points))
				s.PointsInternal.SetItems(points);
		}
		#endregion

		#region Static
		/// <summary>
		/// Creates a shape through its parameterless constructor; with an empty list the new shape
		/// keeps its default points.
		/// </summary>
		public static TShape Create<TShape>() where TShape : Shape, new() => Create<TShape>(ReadOnlyArray<Point>.Empty);
		/// <summary>
		/// A new empty line: the shape of the line kind, which line annotations take.
		/// </summary>
		public static Line Line => new();
		public static TShape Create<TShape>(IReadOnlyArray<Point> points) where TShape : Shape, new()
		{
			var shape = new TShape();
			// An empty list is skipped, so a TShape whose constructor seeds default points keeps
			// them.
			if (points.Count > 0)
			{
				shape.PointsInternal.SetItems(points);
			}
			return shape;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets the sequence of <seealso cref="Points"/>. This property is for internal usage. Use the <seealso cref="Points"/> property for external usage.
		/// </summary>
		/// <value>The points.</value>
		protected PointList PointsInternal { get; }
		/// <summary>
		/// Every suspension scope locks the point list's SyncRoot, so shape-level locking and list
		/// locking share the same monitor.
		/// </summary>
		protected override object SyncLock => PointsInternal.SyncRoot;

		protected virtual int MaxCount => int.MaxValue;
		protected virtual int MinCount => 0;
		protected virtual Point this[int index]
		{
			get => PointsInternal[index];
			set
			{
				int i = index;
				// The indexer routes through SetPoint, so a derived override of SetPoint also runs
				// here; the index copy shields the caller from the ref parameter.
				SetPoint(ref i, value);
			}
		}

		/// <summary>
		/// Gets the number of points in this instance.
		/// </summary>
		public int Count => PointsInternal.Count;

		public virtual bool IsRectangular => false;
		/// <summary>
		/// Emptiness follows the bounds and not Count, so points that make up zero-area bounds can
		/// count as empty.
		/// </summary>
		public virtual bool IsEmpty => PointsInternal.Bounds.IsEmpty;
		public virtual IReadOnlyArray<Point> Points => PointsInternal.ReadOnly;

		public virtual float Top => Bounds.Top;
		public virtual float Bottom => Bounds.Bottom;
		public virtual float Left => Bounds.Left;
		public virtual float Right => Bounds.Right;
		public float Width => Bounds.Width;
		public float Height => Bounds.Height;
		/// <inheritdoc cref="Extent.LargestDimension"/>
		public float LargestDimension => Bounds.LargestDimension;
		/// <inheritdoc cref="Extent.SmallestDimension"/>
		public float SmallestDimension => Bounds.SmallestDimension;
		/// <inheritdoc cref="Extent.Aspect"/>
		public Aspect Aspect => Bounds.Aspect;
		public Extent Bounds => PointsInternal.Bounds;
		public Extent MaxBounds => PointsInternal.MaxBounds;
		public Size Size => Bounds.Size;

		/// <summary>
		/// Gets a value indicating whether this instance is closed.
		/// </summary>
		/// <value><c>true</c> if this instance is closed; otherwise, <c>false</c>.</value>
		public virtual bool IsClosed => false;

		/// <summary>
		/// Gets the center point this shape.
		/// </summary>
		public Point Center => Bounds.Center;
		#endregion

		private class ShapePointList : PointList
		{
			#region Constructors
			public ShapePointList(Shape owner, IReadOnlyArray<Point> points) : base(points)
			{
				Owner = owner;
			}
			#endregion

			/// <inheritdoc />
			protected override void OnCollectionChanged(ICollectionChanges<Point> changes)
			{
				base.OnCollectionChanged(changes);
				// This forwards every list change to the shape, which runs the count guard and
				// raises Changing.
				Owner?.OnChanged();
			}

			#region Properties
			public Shape? Owner { get; }
			#endregion
		}
	}
}
