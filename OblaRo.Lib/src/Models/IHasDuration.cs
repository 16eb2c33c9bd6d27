namespace OblaRo.Models;

/// <summary>
/// A record that plays for a length of time.
/// </summary>
public interface IHasDuration
{
    /// <summary>
    /// Gets the span of time that the record plays.
    /// </summary>
    TimeRange TimeRange { get; }

    TimeSpan Duration { get; }
}
