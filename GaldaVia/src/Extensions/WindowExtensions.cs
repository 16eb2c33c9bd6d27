using System.Windows;
using System.Windows.Interop;
using OblaRo.Spatial;
using OblaRo.Windows.Win32;

namespace OblaRo.Extensions;

public static class WindowExtensions
{
	/// <summary>
	/// Places the window at a box in screen pixels (the displays' pixel bounds and working areas),
	/// making its window handle first if it has none yet.
	/// </summary>
	public static void MoveWindow(this Window window, ExtentI box)
	{
		var hwnd = new WindowInteropHelper(window).EnsureHandle();
		User32.MoveWindow(hwnd, box.X, box.Y, box.Width, box.Height, true);
	}
}
