namespace OblaRo.Data;

/// <summary>
/// The kind of notebook entry a search filter looks for.
/// </summary>
public enum RecordSearchNotebookType
{
    None = 0,
    Container = 1,
    Media = 2,
    NativeFile = 3,
    Smart = 4,
}
