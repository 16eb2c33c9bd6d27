using System.Windows.Media.Imaging;

namespace OblaRo.IO;

/// <summary>
/// A file system item with the icon the shell shows for it.
/// </summary>
public interface IWpfFilesystemItem : IFilesystemItem
{
    BitmapSource Icon { get; }
}
