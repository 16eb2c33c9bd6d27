/*
 * Compares file system paths and tells whether two paths lead to the same file or volume. Text
 * comparison ignores case and, when the file manager resolves both paths to UNC form, compares
 * those forms instead. IsSameFile adds a physical test: after cheap filters on emptiness, file
 * name and file-ness, it opens both files and compares their Win32 volume serial and file index.
 */
using Microsoft.Win32.SafeHandles;
using OblaRo.Utils;
using OblaRo.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPathComparer))]
public class PathComparer : IPathComparer, IEqualityComparer<string>
{
  public static readonly char[] DirectorySeparators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];
  public static readonly string DirectorySeparator = Path.DirectorySeparatorChar.ToString();

  private readonly StringComparison _comparison;
  private readonly StringComparer _comparer;

  protected IOblaRoContext OblaRoContext { get; }

  public bool IsCaseSensitive { get; }

  public PathComparer(IOblaRoContext appContext)
  {
    // IsCaseSensitive is never assigned in this class, so it reads false here and both fields use
    // OrdinalIgnoreCase.
    this._comparison = this.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
    this._comparer = this.IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    this.OblaRoContext = appContext;
  }

  /// <summary>
  /// Lowercases first, so "C:\A" and "c:\a" hash alike; a resolved UNC path is hashed with the
  /// comparer, anything else with the string's own hash.
  /// </summary>
  public int GetHashCode(string obj)
  {
    if (!this.IsCaseSensitive)
    {
      obj = obj.ToLower();
    }

    if (this.OblaRoContext.FileManager.TryGetUncPath(obj, out string unc))
    {
      return this._comparer.GetHashCode(unc);
    }

    return obj.GetHashCode();
  }

  /// <summary>
  /// Null, empty and whitespace-only paths equal each other and nothing else: null and "  " give
  /// true, null and "C:\" give false.
  /// </summary>
  public bool Equals(string? path1, string? path2)
  {
    var path1Empty = string.IsNullOrWhiteSpace(path1);
    var path2Empty = string.IsNullOrWhiteSpace(path2);

    if (path1Empty != path2Empty)
    {
      return false;
    }

    if (path1Empty)
    {
      return true;
    }

    var path1HasUnc = this.OblaRoContext.FileManager.TryGetUncPath(path1, out string path1unc);
    var path2HasUnc = this.OblaRoContext.FileManager.TryGetUncPath(path2, out string path2unc);

    // Can't compare unc with non-unc
    if (path1HasUnc != path2HasUnc)
    {
      return false;
    }

    // If they are both unc, compare them
    if (path1HasUnc && path2HasUnc)
    {
      path1 = path1unc;
      path2 = path2unc;
    }

    // Unresolved paths are compared as raw text, ignoring case only, so "C:\a" and "C:/a" differ.
    return this._comparer.Equals(path1, path2);
  }

  /// <summary>
  /// Stops at the first test that decides: "C:\x\a.pdf" and "D:\y\A.PDF" reach the handle check,
  /// "a.pdf" and "b.pdf" stop at the name test.
  /// </summary>
  public bool IsSameFile(string path1, string path2)
  {
    if (this.Equals(path1, path2))
    {
      return true;
    }

    if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
    {
      return false;
    }

    var fileName1 = Path.GetFileName(path1);
    var fileName2 = Path.GetFileName(path2);

    // If the filenames are different, it's is obviously not the same file
    if (!fileName1.Equals(fileName2, StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    path1 = this.OblaRoContext.FileManager.PreparePath(path1);
    path2 = this.OblaRoContext.FileManager.PreparePath(path2);

    var path1IsFile = this.OblaRoContext.FileManager.IsFile(path1);
    var path2IsFile = this.OblaRoContext.FileManager.IsFile(path2);

    // One is a file but the other isn't
    if (path1IsFile != path2IsFile)
    {
      return false;
    }

    // Neither are files
    if (!path1IsFile)
    {
      // Directories are never reported as the same here; only files get the identity check.
      return false;
    }

    // Volume serial plus the high and low file index identify one file, so two paths or hard links
    // to it compare equal.
    Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo1 = default, fileInfo2 = default;

    using (SafeFileHandle handle1 = Kernel32.CreateFile(path1,
                                                        FileAccess.Read,
                                                        FileShare.ReadWrite,
                                                        IntPtr.Zero,
                                                        System.IO.FileMode.Open,
                                                        FileAttributes.None,
                                                        IntPtr.Zero))
    {
      if (handle1.IsInvalid)
      {
        // An invalid handle throws from the last Win32 error, so a missing or inaccessible file
        // raises instead of returning false.
        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
      }

      using (SafeFileHandle handle2 = Kernel32.CreateFile(path2,
                                                          FileAccess.Read,
                                                          FileShare.ReadWrite,
                                                          IntPtr.Zero,
                                                          System.IO.FileMode.Open,
                                                          FileAttributes.None,
                                                          IntPtr.Zero))
      {
        if (handle2.IsInvalid)
        {
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        if (!Kernel32.GetFileInformationByHandle(handle1, ref fileInfo1))
        {
          throw new IOException("GetFileInformationByHandle has failed on " + path1);
        }

        if (!Kernel32.GetFileInformationByHandle(handle2, ref fileInfo2))
        {
          throw new IOException("GetFileInformationByHandle has failed on " + path2);
        }

        return fileInfo1.VolumeSerialNumber == fileInfo2.VolumeSerialNumber &&
               fileInfo1.FileIndexHigh == fileInfo2.FileIndexHigh &&
               fileInfo1.FileIndexLow == fileInfo2.FileIndexLow;
      }
    }
  }

  /// <summary>
  /// Opens both paths like IsSameFile but compares only the volume serial; there are no empty or
  /// name checks, so a path that cannot be opened throws.
  /// </summary>
  public bool IsSameVolume(string path1, string path2)
  {
    Kernel32.BY_HANDLE_FILE_INFORMATION fileInfo1 = default, fileInfo2 = default;

    using (SafeFileHandle handle1 = Kernel32.CreateFile(path1,
                                                        FileAccess.Read,
                                                        FileShare.ReadWrite,
                                                        IntPtr.Zero,
                                                        System.IO.FileMode.Open,
                                                        FileAttributes.None,
                                                        IntPtr.Zero))
    {
      if (handle1.IsInvalid)
      {
        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
      }

      using (SafeFileHandle handle2 = Kernel32.CreateFile(path2,
                                                          FileAccess.Read,
                                                          FileShare.ReadWrite,
                                                          IntPtr.Zero,
                                                          System.IO.FileMode.Open,
                                                          FileAttributes.None,
                                                          IntPtr.Zero))
      {
        if (handle2.IsInvalid)
        {
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        if (!Kernel32.GetFileInformationByHandle(handle1, ref fileInfo1))
        {
          throw new IOException("GetFileInformationByHandle has failed on " + path1);
        }

        if (!Kernel32.GetFileInformationByHandle(handle2, ref fileInfo2))
        {
          throw new IOException("GetFileInformationByHandle has failed on " + path2);
        }

        return fileInfo1.VolumeSerialNumber == fileInfo2.VolumeSerialNumber;
      }
    }
  }

  /// <summary>
  /// A plain prefix test, not segment-aware: "C:\Data2" begins with "C:\Data".
  /// </summary>
  public bool PathBeginsWith(string path, string beginsWith)
  {
    return path.StartsWith(beginsWith, this._comparison);
  }
}
