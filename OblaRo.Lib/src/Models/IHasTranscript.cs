namespace OblaRo.Models;

/// <summary>
/// Represents a type with an OblaRo transcript.
/// </summary>
public interface IHasTranscript
{
    /// <summary>
    /// Gets the transcript.
    /// </summary>
    /// <remarks>
    /// May be null if the record has not
    /// loaded or instantiated its transcript already.
    /// </remarks>
    Transcript Transcript { get; set; }

    /// <summary>
    /// Creates a new transcript for the type.
    /// </summary>
    Transcript CreateTranscript();
}
