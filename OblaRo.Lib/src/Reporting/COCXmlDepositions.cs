/*
 * Typed list of COCXmlDeposition on COCSortedCollection, kept unsorted. Add returns the item or
 * null when the base add throws, Remove swallows errors, and Clear calls each deposition's Clear
 * before emptying the list.
 */
namespace OblaRo.Reporting
{
	public class COCXmlDepositions: COCSortedCollection
	{
		public COCXmlDepositions()
		{
			KeepSorted = false;
		}
		public COCXmlDeposition Add(COCXmlDeposition O)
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
		public void Remove(COCXmlDeposition O)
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
			foreach (COCXmlDeposition o in this)
			{
				o.Clear();
			}
			base.Clear();
		}
		public bool Contains(COCXmlDeposition O)
		{
			return base.Contains(O);
		}
		public COCXmlDeposition this[int index]
		{
			get { return GetAt(index) as COCXmlDeposition; }
		}
		public int IndexOf(COCXmlDeposition O)
		{
			return base.IndexOf(O);
		}
		public COCXmlDeposition Find(string strID)
		{
			// Case-insensitive linear search by ID; the first match wins, null when none matches.
			foreach (COCXmlDeposition O in this)
			{
				if (string.Compare(O.ID,strID,true) == 0)
				{
					return O;
				}
			}
			return null;
		}
	}
}
