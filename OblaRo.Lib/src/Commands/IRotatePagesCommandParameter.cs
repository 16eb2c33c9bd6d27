namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IRotatePagesCommand"/>.
/// </summary>

public interface IRotatePagesCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Null means no angle was given; positive values turn the pages clockwise.
    /// </summary>
    float? DegreesClockwise { get; }
}
