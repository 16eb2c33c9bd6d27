/*
 * Typed list of COCXmlDepoVideo on COCSortedCollection, kept unsorted. Add returns the video, or
 * null if the base add throws; Remove ignores failures. Clear empties each video's transcript
 * before dropping the videos.
 */
namespace OblaRo.Reporting
{
	public class COCXmlDepoVideos: COCSortedCollection
	{
		public COCXmlDepoVideos()
		{
			KeepSorted = false;
		}
		public COCXmlDepoVideo Add(COCXmlDepoVideo O)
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
		public void Remove(COCXmlDepoVideo O)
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
			foreach (COCXmlDepoVideo o in this)
			{
				o.Clear();
			}
			base.Clear();
		}
		public bool Contains(COCXmlDepoVideo O)
		{
			return base.Contains(O);
		}
		public COCXmlDepoVideo this[int index]
		{
			get { return GetAt(index) as COCXmlDepoVideo; }
		}
		public COCXmlDepoVideo this[string strID]
		{
			get
			{
				return Find(strID); 
			}
		}
		public int IndexOf(COCXmlDepoVideo O)
		{
			return base.IndexOf(O);
		}
		public COCXmlDepoVideo Find(string strID)
		{
			// Linear, case-insensitive match on ID that returns the first hit, or null; the string
			// indexer uses this.
			foreach (COCXmlDepoVideo O in this)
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
