using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OblaRo.Collections;
using OblaRo.Spatial;
using OblaRo.Windows.Win32;

namespace OblaRo.Devices;

/// <summary>
/// A monitor as Windows reports it. The list of all monitors is read once and kept until
/// <see cref="Invalidate"/>.
/// </summary>
public class WindowsDisplay : Display, IWindowsDisplay
{
	private static IReadOnlyArray<IWindowsDisplay>? _displays;

	public WindowsDisplay(IntPtr monitorHandle, ExtentI pixelBounds, ExtentI workingArea, bool isPrimary, Vector dpiScale, string name)
	{
		MonitorHandle = monitorHandle;
		WorkingArea = workingArea;
		PixelBounds = pixelBounds;
		IsPrimary = isPrimary;
		DpiScale = dpiScale;
		Name = name;
	}

	public IntPtr MonitorHandle { get; }

	public ExtentI WorkingArea { get; }

	/// <summary>
	/// Drops the kept list, so the next read of <see cref="AllDisplays"/> asks Windows again.
	/// </summary>
	public static void Invalidate() =>
		_displays = null;

	public static IReadOnlyArray<IWindowsDisplay> AllDisplays =>
		_displays ??= ReadDisplays();

	private static IReadOnlyArray<IWindowsDisplay> ReadDisplays()
	{
		var displays = new List<IWindowsDisplay>();
		User32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr hdc, ref User32.RECT bounds, IntPtr data) =>
		{
			var info = new User32.MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(User32.MONITORINFOEX)) };
			// A monitor whose information can't be read is left out.
			if (User32.GetMonitorInfo(monitor, ref info))
			{
				displays.Add(new WindowsDisplay(
					monitor,
					ToExtent(info.rcMonitor),
					ToExtent(info.rcWork),
					(info.dwFlags & User32.MONITORINFOF_PRIMARY) != 0,
					GetDpiScale(monitor),
					info.szDevice));
			}
			return true;
		}, IntPtr.Zero);

		return displays.ToReadOnly();
	}

	private static ExtentI ToExtent(User32.RECT r) =>
		new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

	/// <summary>
	/// The monitor's effective DPI over 96; 1 where Windows can't tell it (before Windows 8.1).
	/// </summary>
	private static Vector GetDpiScale(IntPtr monitor)
	{
		try
		{
			if (Shcore.GetDpiForMonitor(monitor, Shcore.MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out var dpiX, out var dpiY) == 0)
				return new Vector(dpiX / 96f, dpiY / 96f);
		}
		catch (DllNotFoundException)
		{
		}
		catch (EntryPointNotFoundException)
		{
		}

		return new Vector(1f);
	}
}
