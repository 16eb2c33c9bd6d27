using System.Collections.Generic;
using OblaRo.Collections;


namespace OblaRo.Spatial
{
	/// <summary>
	///  A function used to validate an extent before it is used within the collection.</summary>
	/// <param name="extent"> Extent to validate.</param>
	/// <returns> <b>True</b> if the extent is valid and can be used in the collection.</returns>
	public delegate bool ValidateExtent(Extent extent);

	/// <summary>
	///  A collection of extents and a constantly synchronized collection boundary.</summary>
	public class ExtentCollection : IBounded
	{
		private readonly object _syncLock = new object();
		private readonly List<Extent> _extents = new List<Extent>();

		public IReadOnlyArray<Extent> GetExtents()
		{
			using (TimedLocker.Lock(_syncLock))
			{
				return ReadOnlyArray.ToReadOnly(_extents);
			}
		}

		public void Add(Extent extent)
		{
			// Bounds is rebuilt from every stored extent after the add, so it is always the exact
			// union, and each Add is a pass over the whole list. The list is never empty here, so
			// the MaxValue and MinValue seeds never reach Bounds.
			using (TimedLocker.Lock(_syncLock, true))
			{
				// Find the current bounds
				float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
				_extents.Add(extent);
				foreach (Extent item in _extents)
				{
					if (item.Left < minX)
					{
						minX = item.Left;
					}

					if (item.Right > maxX)
					{
						maxX = item.Right;
					}

					if (item.Top < minY)
					{
						minY = item.Top;
					}

					if (item.Bottom > maxY)
					{
						maxY = item.Bottom;
					}
				}

				// Set the appropriate visibleBounds
				float width = maxX - minX;
				float height = maxY - minY;
				Bounds = new Extent(minX, minY, width, height);
				Count = _extents.Count;
			}
		}

		public void Clear()
		{
			using (TimedLocker.Lock(_syncLock, true))
			{
				_extents.Clear();
				// Bounds is reset to default so that Bounds, IsEmpty and Count all describe the
				// empty list.
				Bounds = default;
				Count = 0;
			}
		}

		public Extent Bounds
		{
			get; private set;
		}

		public bool IsEmpty => Bounds.IsEmpty;
		public float Top => Bounds.Top;
		public float Bottom => Bounds.Bottom;
		public float Left => Bounds.Left;
		public float Right => Bounds.Right;
		public Size Size => Bounds.Size;
		public Point Center => Bounds.Center;
		public Point TopLeft => Bounds.TopLeft;
		public Point TopRight => Bounds.TopRight;
		public Point BottomLeft => Bounds.BottomLeft;
		public Point BottomRight => Bounds.BottomRight;
		public int Count { get; private set; }
	}
}
