namespace OblaRo.Commands;

/// <summary>
///   Represents a command parameter that carries records, along with the allowed number of records.
/// </summary>

public interface IRecordCommandParameter : IHasRecords
{
    /// <summary>
    /// MinCount and MaxCount bound how many records the command accepts; outside the range it
    /// should not execute.
    /// </summary>
    int MinCount { get; }

    int MaxCount { get; }
}
