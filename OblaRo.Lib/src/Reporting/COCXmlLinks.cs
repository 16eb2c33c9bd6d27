/*
 * Keeps COCXmlLink items in a COCSortedCollection with KeepSorted off. Besides typed add, remove
 * and lookup, it checks that every link lies in a time range. It also searches by video position
 * (Find) or by PGLN (Locate). Both searches walk outward from a start index and assume the links
 * are in ascending order of the searched key. Find(String) instead scans for a CaseDbID.
 */
using System;

namespace OblaRo.Reporting
{
	public class COCXmlLinks : COCSortedCollection
	{
		public COCXmlLinks()
		{
			KeepSorted = false;
		}

		// Methods

		public COCXmlLink Add(COCXmlLink O)
		{
			try
			{
				base.Add(O);
				return O;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Exceptions from the base Remove are swallowed, so removing an absent link is silent.
		/// </summary>
		public void Remove(COCXmlLink O)
		{
			try
			{
				base.Remove(O);
			}
			catch
			{
			}
		}

		public bool Contains(COCXmlLink O)
		{
			return base.Contains(O);
		}

		public COCXmlLink this[int index] => GetAt(index) as COCXmlLink;

		public int IndexOf(COCXmlLink O)
		{
			return base.IndexOf(O);
		}

		public override void Clear()
		{
			base.Clear();
		}

		/// <summary>
		/// An empty collection returns true. Only an out-of-range link sets the result to false.
		/// </summary>
		public bool CheckRange(double dStartPos, double dStopPos, double dTolerance, COCXmlLinks aOutOfRange)
		{
			bool bAllInRange = true;

			foreach (COCXmlLink CurL in this)
			{
				if (CurL.CheckRange(dStartPos, dStopPos, dTolerance) == false)
				{
					bAllInRange = false;
					if (aOutOfRange == null) // call me if you just need a result
						break; // get outta here, cuz we have a problem

					aOutOfRange.Add(CurL); // keep going, collecting the problem items
				}
			}

			return bAllInRange;
		}

		public bool CheckRange(double dStartPos, double dStopPos, double dTolerance)
		{
			return CheckRange(dStartPos, dStopPos, dTolerance, null);
		}
		public bool CheckRange(double dStartPos, double dStopPos, COCXmlLinks aOutOfRange)
		{
			return CheckRange(dStartPos, dStopPos, 0.0, aOutOfRange);
		}
		public bool CheckRange(double dStartPos, double dStopPos)
		{
			return CheckRange(dStartPos, dStopPos, 0.0, null);
		}


		/// <summary>
		/// Returns the index of a link within tolerance of dVidPos, or -1. With bExact false it
		/// returns the nearest link instead. An empty list, or any exception, gives -1.
		/// </summary>
		public int Find(int iStartAt, double dVidPos, double dTolerance, bool bExact)
		{
			int i = iStartAt;
			int iFound = -1;
			double dTempOffset = 0.0;
			double dWinningOffset = 0.0;
			int iClosestIndex = -1;

			try
			{
				if (m_aList == null || m_aList.Count == 0)
					return -1;

				// An invalid start index restarts the search from the first link instead of
				// failing.
				if ((iStartAt < 0) || (iStartAt >= m_aList.Count))
					iStartAt = 0;

				// start at this position
				if ((dTempOffset = this[iStartAt].CheckPosition(dVidPos, dTolerance)) == 0.0)
					return iStartAt; // exact or close

				// need to expand
				dWinningOffset = dTempOffset;
				iClosestIndex = iStartAt;
				// A positive offset means the target lies after this link, so the scan moves
				// forward until an offset turns negative (overshoot). Example: links at 1.0, 2.0
				// and 3.0, target 2.4, start 0: offsets 1.4, 0.4, then −0.6, and the scan stops at
				// index 2.
				if (dTempOffset > 0.0)
				{
					for (i = iStartAt + 1; i < base.Count; i++)
					{
						if ((dTempOffset = this[i].CheckPosition(dVidPos, dTolerance)) == 0.0)
							return i;

						if (dTempOffset < 0.0)
							break;

						dWinningOffset = dTempOffset;
						iClosestIndex = i;
					}
				}
				else
				{
					for (i = iStartAt - 1; i >= 0; i--)
					{
						if ((dTempOffset = this[i].CheckPosition(dVidPos, dTolerance)) == 0.0)
							return i;

						if (dTempOffset > 0.0)
							break;

						dWinningOffset = dTempOffset;
						iClosestIndex = i;
					}
				}

				// Picks the closer of the last link before the target and the overshooting one,
				// with ties to the former. In the example |0.4| ≤ |−0.6|, so the result is 1.
				if (bExact == false)
				{
					// The two offsets are equal when the scan ran off either end without
					// overshooting. i is then out of range, so the last checked index is used.
					if (dWinningOffset == dTempOffset)
						iFound = iClosestIndex;
					else if (Math.Abs(dWinningOffset) <= Math.Abs(dTempOffset))
						iFound = iClosestIndex;
					else
						iFound = i;
				}
			}
			catch
			{ }

			return iFound;
		}
		public int Find(int iStartAt, double dVidPos, double dTolerance)
		{
			return Find(iStartAt, dVidPos, dTolerance, true);
		}
		public int Find(int iStartAt, double dVidPos, bool bExact)
		{
			return Find(iStartAt, dVidPos, 0.03333, bExact);
		}
		public int Find(int iStartAt, double dVidPos)
		{
			return Find(iStartAt, dVidPos, 0.03333, true);
		}
		public int Find(double dVidPos, double dTolerance, bool bExact)
		{
			return Find(0, dVidPos, dTolerance, bExact);
		}
		public int Find(double dVidPos, double dTolerance)
		{
			return Find(0, dVidPos, dTolerance, true);
		}
		public int Find(double dVidPos, bool bExact)
		{
			return Find(0, dVidPos, 0.03333, bExact);
		}
		public int Find(double dVidPos)
		{
			return Find(0, dVidPos, 0.03333, true);
		}

		/// <summary>
		/// Returns the first link whose CaseDbID matches regardless of case, or null.
		/// </summary>
		public COCXmlLink Find(String strCaseDbID)
		{
			foreach(COCXmlLink CurO in this)
			{
				if(String.Compare(CurO.CaseDbID, strCaseDbID, true) == 0)
					return (CurO);
			}
			return(null);
		}

		/// <summary>
		/// The same outward walk as Find, but over exact PGLN differences. lTolerance is not used
		/// in the comparisons.
		/// </summary>
		public int Locate(int iStartAt, long lPGLN, long lTolerance, bool bExact)
		{
			int i = iStartAt;
			int iFound = (-1);
			long lTempOffset = 0;
			long lOffset = 0;
			int iClosest = (-1);

			try
			{
				if (m_aList == null || m_aList.Count == 0)
					return(-1);

				if ((iStartAt < 0) || (iStartAt >= m_aList.Count))
					iStartAt = 0;

				// A zero difference returns at once. A positive difference means the target PGLN
				// comes after this link, so the walk moves forward, as in Find.
				if ((lTempOffset = (lPGLN - this[iStartAt].PGLN)) == 0)
					return(iStartAt); //exact or close
				else
				{
					lOffset = lTempOffset;
					iClosest = iStartAt;
					if (lTempOffset > 0)
					{
						for (i = iStartAt + 1; i < base.Count; i++)
						{
							if ((lTempOffset = (lPGLN - this[i].PGLN)) == 0)
								return(i);
							else if (lTempOffset > 0)
							{
								lOffset = lTempOffset;
								iClosest = i;
							}
							else //less than
							{
								break;
							}
						}
					}
					else
					{
						for (i = iStartAt - 1; i >= 0; i--)
						{
							if ((lTempOffset = (lPGLN - this[i].PGLN)) == 0)
								return(i);
							else if (lTempOffset < 0)
							{
								lOffset = lTempOffset;
								iClosest = i;
							}
							else //greater than
							{
								break;
							}
						}
					}

					// Chooses between the nearest link on either side the same way Find does,
					// including the equal-offset case at the ends of the list.
					if (bExact == false)
					{
						if (lOffset == lTempOffset)
							iFound = iClosest;
						else if (Math.Abs(lOffset) <= Math.Abs(lTempOffset))
							iFound = iClosest;
						else
							iFound = i;
					}
				}
			}
			catch
			{}

			return(iFound);
		}
		public int Locate(int iStartAt, long lPGLN)
		{
			return(Locate(iStartAt, lPGLN, 0, true));
		}
		public int Locate(long lPGLN)
		{
			return(Locate(0, lPGLN, 0, true));
		}
	}
}
