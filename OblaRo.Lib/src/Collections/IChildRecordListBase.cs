using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// The children of a record, kept in display order.
/// </summary>
public interface IChildRecordListBase
{
    /// <summary>
    /// Numbers the children from 1 in list order and returns those whose number changed.
    /// </summary>
    IReadOnlyArray<IChildRecord> ReassignDisplayOrder();
}
