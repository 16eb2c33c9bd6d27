using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IAddNewRecordCommand"/>: the one new record, the parent it is
///   added to, and the id the search for a free one starts at.
/// </summary>

public interface IAddNewRecordCommandParameter : IRecordCommandParameter
{
    IParentRecord? ParentRecord { get; }

    string? DefaultId { get; }
}
