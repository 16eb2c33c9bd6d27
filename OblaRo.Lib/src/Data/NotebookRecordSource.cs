using System.Data;

using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A data source for <see cref="Notebook"/> objects.
/// </summary>
public class NotebookRecordSource : RecordSource<Notebook, Notebook>
{
    /// <summary>
    /// 1. Instantiates a new <see cref="NotebookRecordSource"/> object with the specified
    /// <paramref name="dataContext"/>.
    /// </summary>
    /// <param name="dataContext">The data context for the new record source.</param>
    public NotebookRecordSource(IDataContext dataContext)
    : base(RecordSourceLocation.Notebooks, dataContext.CreateFieldsInfo<Notebook>(true), dataContext)
    { ParentRecordSource = this; }

    /// <exclude/>
    public override IRecordFilter GetDefaultFilter(bool includeDescendantFilters, out IReadOnlyArray<RecordSearchFilter> searchFilters)
    {
        // With descendants, every notebook with a positive key is included.
        if (includeDescendantFilters) {
            searchFilters = RecordSearchFilter.ForAnyNotebook();
            return new PrimaryKeyInequalityFilter(0, ComparisonOperator.GreaterThan);
        }
        searchFilters = ReadOnlyArray.AsReadOnlyArrayOf(
            new RecordSearchFilter(null, notebookType: RecordSearchNotebookType.Container, isRoot: true));
        // Without descendants, only top-level notebooks, those with a parent of 0, are returned.
        return new ParentKeyFilter(this, 0);
    }

    /// <exclude/>
    public override IRecordOrder GetDefaultOrder()
    => RecordOrder.ByDisplayOrder(descending: false);

    /// <exclude/>
    public override Notebook CreateRecord(IDataRecord data)
    {
        var record = base.CreateRecord(data);
        // A notebook stored as its own parent is treated as top-level, so walks up the tree stop
        // here rather than looping.
        if (record.ParentId == record.AutoId) {
            record.ParentId = 0;
        }
        return record;
    }

    /// <exclude/>
    protected override Notebook CreateRecordInstance(IDataRecord data)
    => new(DataContext);
}
