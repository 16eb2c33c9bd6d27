/*
 * Holds a record's child records and keeps their link fields current. Once constructed with an
 * owner, the list listens for that owner's primary key being set and copies the key into every
 * child, and ReassignDisplayOrder renumbers children by their position in the list.
 */
using System;
using System.Collections.Generic;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Collections;

[Serializable]
public class ChildRecordList<TOwner, TChild> : CaseRecord<TOwner, TChild>.ChildRecordListInternal, IChildRecordList<TChild>
	where TOwner : CaseRecord<TOwner, TChild>
	where TChild : class, IChildRecord
{
	#region Construction

	public ChildRecordList(TOwner owner)
		:base(owner)
	{
		if (owner is not null)
		{
			owner.PrimaryKeySet += HandlePrimaryKeySet;
		}
	}

	#endregion

	#region Methods

	IReadOnlyArray<IChildRecord> IChildRecordListBase.ReassignDisplayOrder() => ReassignDisplayOrder();
	/// <summary>
	/// Numbers the children 1, 2, 3 in list order and returns only those whose DisplayOrder
	/// changed; for stored orders 1, 3, 3 only the second child changes, to 2, and it alone is
	/// returned.
	/// </summary>
	public IReadOnlyArray<TChild> ReassignDisplayOrder()
	{
		int order = 0;
		var items = this.ReadOnly;
		var reassigned = new List<TChild>();

		foreach (var item in items)
		{
			++order;

			if (item.DisplayOrder != order)
			{
				item.DisplayOrder = order;
				reassigned.Add(item);
			}
		}

		return ReadOnlyArray.AsReadOnlyArray(reassigned);
	}

	/// <summary>
	/// A null record passes; a child record needs a DisplayOrder between 1 and Int32.MaxValue, and
	/// a media record a BarcodeId in the same range.
	/// </summary>
	private bool CheckFields(
		IRecord? r)
	{
		if (r is null)
		{
			return true;
		}

		if ((r is IChildRecord label) &&
			!label.DisplayOrder.IsBetween(1, Int32.MaxValue))
		{
			return false;
		}

		if ((r is IChildMediaRecord media) &&
			!media.BarcodeId.IsBetween(1, Int32.MaxValue))
		{
			return false;
		}

		if (r is IRecordWithAttachment recordWithFlag)
		{
			CheckFields(recordWithFlag.Attachment);
		}

		return true;
	}

	#endregion

	#region Event Handlers

	private void HandlePrimaryKeySet(object? sender, ValueChangeEventArgs<int> e)
	{
		// An owner that is null yields 0, which is then written into every child.
		var parentPk = Owner?.PrimaryKey ?? 0;

		foreach (var child in ReadOnly)
		{
			child.ParentPrimaryKey = parentPk;
		}
	}

	#endregion
}
