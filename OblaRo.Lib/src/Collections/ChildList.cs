/*
 * Specialises the owner-and-child list for trees whose nodes share one type, so owner and children
 * are both TItem; every constructor passes straight through to the base.
 */
using System;

namespace OblaRo.Collections;

[Serializable]
public class ChildList<TItem> : ChildList<TItem, TItem>
	where TItem : class, IParent, IChild
{
	#region Construction

	public ChildList(TItem owner)
		: base(owner)
	{
	}

	public ChildList(TItem owner, Func<IndexedList<TItem>, ListIndex<TItem>> indexFactory)
		: base(owner, indexFactory)
	{
	}

	protected ChildList()
		: base()
	{
	}

	protected ChildList(Func<IndexedList<TItem>, ListIndex<TItem>> indexFactory)
		: base(indexFactory)
	{
	}

	#endregion
}
