/*
 * ItemsEventArgs specialized for IFile, built from one file or a read-only array.
 */
using OblaRo.Collections;
using OblaRo.IO;

namespace OblaRo;

public class FileEventArgs : ItemsEventArgs<IFile>
{
  public FileEventArgs(IFile item) : base(item) { }
  public FileEventArgs(IReadOnlyArray<IFile> items) : base(items) { }
}
