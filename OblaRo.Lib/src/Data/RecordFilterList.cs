using System.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Combines filters with AND or OR. An empty list passes every record.
/// </summary>
public class RecordFilterList : IRecordFilterList
{
    private readonly List<IRecordFilter> _filters = new();

    public RecordFilterList(params IRecordFilter[] filters)
        : this(RecordFilterCombineMethod.And, filters)
    {
    }

    public RecordFilterList(RecordFilterCombineMethod combineMethod, params IRecordFilter[] filters)
    {
        CombineMethod = combineMethod;
        _filters.AddRange(filters);
    }

    public RecordFilterCombineMethod CombineMethod { get; }

    public int Count => _filters.Count;

    public IRecordFilter this[int index] => _filters[index];

    public void Add(IRecordFilter filter) => _filters.Add(filter);

    public void AddRange(IEnumerable<IRecordFilter> filters) => _filters.AddRange(filters);

    public void Insert(int index, IRecordFilter filter) => _filters.Insert(index, filter);

    /// <summary>
    /// An AND list excludes all records when any filter does; an OR list when every filter does.
    /// </summary>
    public bool ExcludesAllRecords => CombineMethod == RecordFilterCombineMethod.And
        ? _filters.Any(f => f.ExcludesAllRecords)
        : _filters.Count > 0 && _filters.All(f => f.ExcludesAllRecords);

    public IRecordFilter Clone() => new RecordFilterList(CombineMethod, _filters.Select(f => f.Clone()).ToArray());

    public bool IsMatch(IRecord record) => CombineMethod == RecordFilterCombineMethod.And
        ? _filters.All(f => f.IsMatch(record))
        : _filters.Count == 0 || _filters.Any(f => f.IsMatch(record));

    public bool IsValidForSource(IRecordSource? source) => _filters.All(f => f.IsValidForSource(source));

    /// <summary>
    /// Filters that exclude all records are left out of an OR expression, since they add nothing.
    /// </summary>
    public string ToDataExpression(IDataExpressionProvider exp)
    {
        var filters = CombineMethod == RecordFilterCombineMethod.Or ? _filters.Where(f => !f.ExcludesAllRecords).ToList() : _filters;
        if (filters.Count == 0)
            return "1=1";

        var expressions = filters.Select(f => "(" + f.ToDataExpression(exp) + ")");
        return CombineMethod == RecordFilterCombineMethod.And ? string.Join(" AND ", expressions) : exp.Or(expressions);
    }

    public IEnumerator<IRecordFilter> GetEnumerator() => _filters.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
