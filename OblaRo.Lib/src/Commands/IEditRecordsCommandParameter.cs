using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IEditRecordsCommand"/>.</para>
/// </summary>

public interface IEditRecordsCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Title and Prompt are the caption and message shown when asking the user for the new value.
    /// </summary>
    string Title { get; }

    string Prompt { get; }

    /// <summary>
    /// The record field whose value is edited across all supplied records.
    /// </summary>
    EditRecordCommandField Field { get; }
}
