using System.Diagnostics.CodeAnalysis;

using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters <see cref="Notebook"/> records by a parent notebook id.
/// </summary>
public class NotebookParentKeyFilter : IntegerRecordFilter
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookParentKeyFilter"/> with the supplied <paramref name="parentId"/>.
    /// </summary>
    /// <param name="parentId">The parent id to filter on.</param>
    public NotebookParentKeyFilter(int parentId)
    : base("ParentId", parentId) { }

    #endregion
    #region Base Overrides
    
    /// <summary>
    /// Clone copies only the parent id, giving a new filter with the same value.
    /// </summary>
    public override IRecordFilter Clone()
    => new NotebookParentKeyFilter(Value);

    /// <summary>
    /// Non-notebook records report no value, so they never match this filter.
    /// </summary>
    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        if (record is not Notebook typed)
        {
            recordValue = 0;
            return false;
        }
        recordValue = typed.ParentId;
        return true;
    }

    public override bool IsValidForSource(IRecordSource source)
    => source.IsSourceForType<Notebook>();

    #endregion
}
