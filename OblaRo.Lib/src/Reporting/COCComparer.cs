using System;
using System.Collections;
using OblaRo.Models;

namespace OblaRo.Reporting
{
	/// <summary>
	/// An IComparer implementation for sorting IComparable objects.
	/// </summary>
	public class COCComparer : IComparer
	{
		protected long m_lSortOn;

		/// <summary>
		/// Constructor.
		/// </summary>
		public COCComparer()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="lSortOn">The member of IOCComparable to sort on.</param>
		public COCComparer(long lSortOn)
		{
			m_lSortOn = lSortOn;
		}

		#region IComparer Members

		/// <summary>
		/// Child records are ordered only by DisplayOrder and never reach SortOn. Any exception
		/// sorts the first item before the second.
		/// </summary>
		int IComparer.Compare(object O1, object O2)
		{
			try
			{
				if(O1 == O2)
					return 0;

				// This check comes before the null checks, but pattern matching fails on null, so
				// nulls fall through to them.
				if(O1 is IChildRecord child1 && O2 is IChildRecord child2)
				{
					return child1.DisplayOrder.CompareTo(child2.DisplayOrder);
				}
				
				// Null sorts first. Two nulls already returned 0 through the equality check.
				if(O1 == null)
					return -1;

				if(O2 == null)
					return 1;

				if(O1 is IOCComparable oc1 && O2 is IOCComparable oc2)
				{
					return oc1.Compare(oc2, SortOn);
				}

				// Pairs that are not comparable count as equal.
				return 0;

			}
			catch
			{
				return -1;
			}
		}
		#endregion

		public long SortOn
		{
			get
			{
				return m_lSortOn;
			}
			set
			{
				m_lSortOn = value;
			}
		}
	}
}
