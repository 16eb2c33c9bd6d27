using OblaRo.Settings;

namespace OblaRo.Commands;

/// <summary>
///   Represents the parameter used by the media sidebar view commands.
/// </summary>

public interface IShowMediaSidebarViewCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// When true, the sidebar lists every record, not only those passed in.
    /// </summary>
    bool ShowAllRecords { get; }

    MediaTreeSettings Settings { get; }
}
