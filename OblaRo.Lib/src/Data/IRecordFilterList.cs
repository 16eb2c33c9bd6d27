namespace OblaRo.Data;

/// <summary>
/// A filter made of other filters.
/// </summary>
public interface IRecordFilterList : IRecordFilter, IReadOnlyList<IRecordFilter>
{
    RecordFilterCombineMethod CombineMethod { get; }
}
