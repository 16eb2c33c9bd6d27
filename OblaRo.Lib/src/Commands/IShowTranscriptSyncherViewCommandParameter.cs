namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the <see cref="IShowTranscriptSyncherViewCommand"/>.
/// </summary>

public interface IShowTranscriptSyncherViewCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Decides whether the syncher starts with no input or with the passed records.
    /// </summary>
    TranscriptSyncherInput InputMode { get; }
}
