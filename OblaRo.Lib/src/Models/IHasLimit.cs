namespace OblaRo.Models;

/// <summary>
/// Represents a media record with a limit.
/// </summary>
public interface IHasLimit : IMediaRecord, IHasDuration
{
    /// <summary>
    /// Creates a new limit for the type.
    /// </summary>
    Limit CreateLimit();

    /// <summary>
    /// Gets or sets the limit.
    /// </summary>
    ILimit Limit { get; set; }
}
