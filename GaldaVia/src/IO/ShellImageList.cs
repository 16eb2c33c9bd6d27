using System;
using System.Drawing;
using System.Runtime.InteropServices;
using OblaRo.Windows.Win32;

namespace OblaRo.IO;

using Constants = OblaRo.Windows.Win32.Constants;

/// <summary>
/// The shell's system image list, which holds the icons that shell items' icon indexes point at.
/// </summary>
public static class ShellImageList
{
	/// <summary>
	/// A copy of the icon at the index, or null when there is none; the caller disposes it.
	/// </summary>
	public static Icon? GetIcon(int index, bool large)
	{
		var flags = Constants.SHGFI.SYSICONINDEX | (large ? Constants.SHGFI.LARGEICON : Constants.SHGFI.SMALLICON);
		var info = default(Constants.SHFILEINFO);
		// Asking for any path's icon index returns the handle of the image list itself.
		var imageList = Shell32.SHGetFileInfo(
			"C:\\",
			Constants.FILE_ATTRIBUTE.None,
			ref info,
			Marshal.SizeOf(typeof(Constants.SHFILEINFO)),
			flags);
		if (imageList == IntPtr.Zero)
			return null;

		var handle = Comctl32.ImageList_GetIcon(imageList, index, Constants.ILD.TRANSPARENT);
		if (handle == IntPtr.Zero)
			return null;

		// FromHandle doesn't own the handle: the clone does, and the handle is freed here.
		using var shared = Icon.FromHandle(handle);
		var icon = (Icon)shared.Clone();
		User32.DestroyIcon(handle);
		return icon;
	}
}
