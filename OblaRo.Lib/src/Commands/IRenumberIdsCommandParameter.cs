namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IRenumberIdsCommand"/>.
/// </summary>

public interface IRenumberIdsCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Null means no explicit start value was given.
    /// </summary>
    int? StartingId { get; }
}
