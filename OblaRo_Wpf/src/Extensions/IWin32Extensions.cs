/*
 * Wraps the window handle behind a WPF visual in the IWin32Window interface that WinForms APIs
 * accept as an owner.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace OblaRo.Extensions;

public static class IWin32Extensions
{
	public static WinForms.IWin32Window? GetIWin32Window(this Visual visual)
	{
		var source = PresentationSource.FromVisual(visual) as HwndSource;
		// Null when the visual is not connected to an HwndSource, so there is no handle to wrap.
		if (source == null)
			return null;

		return new OldWindow(source.Handle);
	}

	private class OldWindow : WinForms.IWin32Window
	{
		private readonly IntPtr _handle;

		public OldWindow(IntPtr handle)
		{
			this._handle = handle;
		}
		IntPtr WinForms.IWin32Window.Handle
		{
			get
			{
				return _handle;
			}
		}
	}
}
