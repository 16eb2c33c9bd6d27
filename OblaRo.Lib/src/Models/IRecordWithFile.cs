using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Represents an <see cref="IRecord"/> that references a file.
/// </summary>
/// <remarks>
/// An <see cref="IRecordWithFile{TFile}"/> does not necessarily have its own file, and instead
/// may share a file with another <see cref="IRecordWithFile{TFile}"/> instance.
/// The <see cref="OwnsFile"/> member can be used to test this scenario.
/// </remarks>
public interface IRecordWithFile : IRecord
{
    /// <summary>
    /// Absolute forms resolve against the case folder; relative forms are relative to it.
    /// </summary>
    string GetAbsoluteFolderPath();
    string GetAbsoluteFilePath();
    string GetRelativeFolderPath();
    string GetRelativeFilePath();

    /// <summary>
    /// Checks whether the resolved file is present on disk.
    /// </summary>
    bool FileExists { get; }
    string Filename { get; set; }
    /// <summary>
    /// False when the file is shared with another record; see the type remarks.
    /// </summary>
    bool OwnsFile { get; }
}
