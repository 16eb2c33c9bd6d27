namespace OblaRo;

/// <summary>
/// An object that stands for a location on disk, such as a file, a folder or an export target.
/// </summary>
public interface IHasPath
{
    /// <summary>
    /// Gets the full path of the file or folder.
    /// </summary>
    string Path { get; }
}
