namespace OblaRo.Commands;

/// <summary>
///   Determines the input used when showing the transcript syncher view.
/// </summary>

public enum TranscriptSyncherInput
{
    /// <summary>
    /// Default and None share the value 0, so they cannot be told apart at runtime.
    /// </summary>
    Default = 0,
    None = 0,
    RecordParameter = 1,
}
