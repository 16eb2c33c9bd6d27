/*
 * Keeps COCXmlDesignation items in a COCSortedCollection that has KeepSorted off. Add and Remove
 * swallow exceptions from the base collection. Lookups scan the items in list order and return the
 * first match. GetDuration sums the items' own durations.
 */
using System;

namespace OblaRo.Reporting
{
	public class COCXmlDesignations : COCSortedCollection
	{
		public COCXmlDesignations()
		{
			KeepSorted = false;
		}

		// Methods

		public COCXmlDesignation Add(COCXmlDesignation O)
		{
			try
			{
				// Returns null instead of throwing when the base Add fails, so callers must check
				// the result.
				base.Add(O);
				return O;
			}
			catch
			{
				return null;
			}
		}

		public void Remove(COCXmlDesignation O)
		{
			try
			{
				base.Remove(O);
			}
			catch
			{
			}
		}

		public override void Clear()
		{
			// Each designation is cleared first, so it releases its own contents before it leaves
			// the list.
			foreach (COCXmlDesignation CurD in this)
			{
				CurD.Clear();
			}

			base.Clear();
		}

		public bool Contains(COCXmlDesignation O)
		{
			return base.Contains(O);
		}

		public COCXmlDesignation this[int index] => GetAt(index) as COCXmlDesignation;

		public int IndexOf(COCXmlDesignation O)
		{
			return base.IndexOf(O);
		}

		public COCXmlDesignation SearchForVideoID(string strVideoID)
		{
			foreach (COCXmlDesignation CurD in this)
			{
				// Matching ignores case.
				if (string.Compare(strVideoID, CurD.VideoID, true) == 0)
					return CurD;
			}
			return null;
		}

		public COCXmlDesignation SearchForPGLN(long lPGLN)
		{
			foreach (COCXmlDesignation CurD in this)
			{
				// The bounds are inclusive. If ranges overlap, the earliest designation in the
				// list wins.
				if (lPGLN >= CurD.FirstPGLN && lPGLN <= CurD.LastPGLN)
					return CurD;
			}
			return null;
		}

		public double GetDuration()
		{
			double dDur = 0.0;
			foreach (COCXmlDesignation CurD in this)
			{
				dDur += CurD.GetDuration();
			}
			return dDur;
		}
	}
}
