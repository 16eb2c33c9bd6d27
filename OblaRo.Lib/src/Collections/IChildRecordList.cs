using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// The children of a parent record, kept in display order.
/// </summary>
public interface IChildRecordList : IRecordList, IChildRecordListBase, IIndexedList
{
}

/// <summary>
/// The children of type <typeparamref name="TChild"/> of a parent record.
/// </summary>
public interface IChildRecordList<TChild> : IRecordList<TChild>, IChildRecordList
    where TChild : class, IChildRecord
{
}
