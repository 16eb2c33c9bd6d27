using System.Diagnostics.CodeAnalysis;

using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A <see cref="IRecordFilter"/> that filters <see cref="Notebook"/> records by a parent id.
/// </summary>
public class NotebookParentKeyInFilter : IntegerInRecordFilter
{
    #region Init and Cleanup

    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookParentKeyInFilter"/> with the supplied <paramref name="parentIds"/>.
    /// </summary>
    /// <param name="parentIds">The parent ids to filter on.</param>
    public NotebookParentKeyInFilter(params int[] parentIds)
    : base("ParentId", parentIds) { }

    #endregion
    #region Base Overrides
    
    /// <summary>
    /// Values is copied into a new array so the clone does not share the original's list.
    /// </summary>
    public override IRecordFilter Clone()
    => new NotebookParentKeyInFilter(Values.ToArray());

    /// <summary>
    /// Non-notebook records report no value, so they are never matched by the id list.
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
