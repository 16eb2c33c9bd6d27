using System.Diagnostics;
using OblaRo.Collections;


namespace OblaRo.Spatial
{
	/// <summary>
	///  A freeform shape that can create and clone instances of its concrete type <typeparamref name="TSelf" />.</summary>
	public abstract class FreeformShape<TSelf> : FreeformShape, ICanClone<TSelf>, ICanClone where TSelf : FreeformShape<TSelf>, new()
	{
		protected FreeformShape()
		{
		}
		protected FreeformShape(Point point1, Point point2)
			: base(ReadOnlyArray.AsReadOnlyArray(point1, point2))
		{
		}
		protected FreeformShape(IReadOnlyArray<Point> points)
			: base(points)
		{
		}

		public override Shape CloneEmpty()
		{
			return new TSelf();
		}
		TSelf ICanClone<TSelf>.Clone(bool deepCopy)
		{
			// The cast goes through object so it compiles whatever Clone's declared type is. An
			// instance that is not TSelf throws InvalidCastException.
			return (TSelf)(object)Clone(deepCopy);
		}
	}

	/// <summary>
	///  A shape defined by a number of vertices, such as lines or polygons.</summary>
	public abstract class FreeformShape : Shape
	{
		protected FreeformShape()
		{
		}
		/// <summary>
		///  Initializes a new instance of the <see cref="FreeformShape" /> class with specified points.</summary>
		/// <param name="point1"> First point.</param>
		/// <param name="point2"> Second point.</param>
		protected FreeformShape(Point point1, Point point2)
			: base(ReadOnlyArray.AsReadOnlyArray(point1, point2))
		{
		}

		/// <summary>
		///  Initializes a new instance of the <see cref="FreeformShape" /> class with specified points.</summary>
		/// <param name="points"> Data points.</param>
		protected FreeformShape(IReadOnlyArray<Point> points)
			: base(points)
		{
		}

		public override bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
		{
			// An empty shape is not fitted. It takes the top-left and bottom-right corners of
			// bounds as its points.
			if (IsEmpty && !bounds.IsEmpty)
			{
				return SetPoints(bounds.Diagonal);
			}

			return base.FitWithinBounds(bounds, maintainAspectRatio);
		}

		/// <summary>
		///  Removes the last point from the shape, as long as more than three points remain.</summary>
		/// <returns> <b>True</b> if the last point was removed.</returns>
		public bool RemoveLast()
		{
			using (TimedLocker.Lock(SyncLock))
			{
				// A shape with three or fewer points is left alone, so removal never takes it
				// below three.
				if (Count <= 3)
				{
					return false;
				}

				PointsInternal.RemoveAt(Count - 1);
			}

			return true;
		}

		/// <summary>
		///  Updates the last point in the shape, adds a new point if the collection is empty.</summary>
		/// <param name="item"> New point to use to update the last point.</param>
		/// <param name="isAngleConstraintPreferred"> When <b>true</b> enables angle constraints.</param>
		/// <returns> just return false if setting point is rejected due to not meeting constraints.</returns>
		public bool UpdateLast(Point item, bool isAngleConstraintPreferred = false, Vector? snapPadding = default)
		{
			using (BeginNotifySuspensionScopeLocked())
			{
				// With no last point to replace, the point is appended without any constraint
				// check.
				if (Count == 0)
				{
					Add(item);
					return true;
				}

				var index = Count - 1;
				return SetPoint(ref index, item, isAngleConstraintPreferred, snapPadding);
			}
		}

		/// <summary>
		///  Adds a new point to the shape.</summary>
		/// <param name="item"> The point to add to the shape.</param>
		/// <param name="isAngleConstraintPreferred"> When <b>true</b> enables angle constraints.</param>
		public void Add(Point item, bool isAngleConstraintPreferred = false, Vector? snapPadding = null)
		{
			using (BeginNotifySuspensionScopeLocked())
			{
				PointsInternal.Add(item);
				// The raw point is appended first, so Count is at least one and UpdateLast
				// replaces it through SetPoint with the constraint applied. The result of that
				// update is not returned to the caller.
				if (isAngleConstraintPreferred)
				{
					UpdateLast(item, true, snapPadding);
				}
			}
		}

		/// <summary>
		///  Adds the specified points to the end of the shape.</summary>
		public bool AddRange(IReadOnlyArray<Point> items) =>
			PointsInternal.AddRange(items);

		/// <summary>
		///  Removes the given point.</summary>
		public bool Remove(Point item) =>
			PointsInternal.Remove(item);

		/// <summary>
		///  Inserts a new point.</summary>
		/// <param name="index"> Index of insert point.</param>
		/// <param name="item"> Point to insert.</param>
		public void Insert(int index, Point item) => PointsInternal.Insert(index, item);

		/// <summary>
		///  Removes the point at the given index.</summary>
		public void RemoveAt(int index)
		{
			PointsInternal.RemoveAt(index);
		}

		/// <summary>
		///  Determines whether the freeform shape contains the specified point.</summary>
		public bool HasPoint(Point item) =>
			!IsEmpty && PointsInternal.Contains(item);

		public bool IsReadOnly => false;

		public new Point this[int index]
		{
			[DebuggerStepThrough] get => base[index];
			[DebuggerStepThrough] set => base[index] = value;
		}

		public PointList Points => PointsInternal;
	}
}
