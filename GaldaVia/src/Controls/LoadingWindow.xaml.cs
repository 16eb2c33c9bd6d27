/*
 * Shows a loading window with a zero-height caption area, placed off-screen when it is created and
 * moved to the centre of a display's working area once its content first renders. The WindowChrome
 * is applied only on the Microsoft WPF runtime, and before InitializeComponent runs. The native
 * window handle is captured in OnSourceInitialized and exposed through Hwnd.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using MvvmCross.Platforms.Wpf.Views;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Controls
{
	/// <summary>
	/// Interaction logic for LoadingWindow.xaml
	/// </summary>
	public partial class LoadingWindow : MvxWindow, ILoadingWindow
	{
		private IntPtr _hwnd;

		public LoadingWindow()
		{
			if ( Globals.Platform.Runtime.IsMicrosoftWpf )
			{
				var chrome = new WindowChrome
				{
					CaptionHeight = 0,
				};
				WindowChrome.SetWindowChrome( this, chrome );
			}

			InitializeComponent();

			// The window starts far off-screen. OnContentRendered later centres it, and it stays
			// off-screen if no display is found or positioning fails.
			Left = -10000;
			Top = -10000;
		}

		protected override void OnSourceInitialized( EventArgs e )
		{
			_hwnd = new WindowInteropHelper( this ).Handle;
			base.OnSourceInitialized( e );
		}

		private void MvxWindow_Loaded( object sender, RoutedEventArgs e )
		{
		}

		protected override void OnContentRendered( EventArgs e )
		{
			base.OnContentRendered( e );

			try
			{
				var displays = WindowsDisplay.AllDisplays;
				// Falls back to the first display when none is marked primary.
				var display = displays.FirstOrDefault( d => d.IsPrimary ) ?? displays.FirstOrDefault();
				if ( display == null )
					return;

				// For example, a working-area centre of (960, 540) and a 400×200 window give a
				// top-left corner of (760, 440).
				var screenArea = display.WorkingArea.Center;
				var windowSize = new SizeI( (int) Width, (int) Height );
				var windowArea = new PointI( screenArea.X - windowSize.Width / 2,
					screenArea.Y - windowSize.Height / 2 );
				var windowExtent = new ExtentI( windowArea, windowSize );

				if ( !windowExtent.IsEmpty )
					this.MoveWindow( windowExtent );
			}
			catch ( Exception ex )
			{
				Log.Warning( "Error occurred while setting initial window position.", LogAspect.Exception, ex.ToString() );
			}
		}

		/// <summary>
		/// IntPtr.Zero until OnSourceInitialized has run.
		/// </summary>
		public IntPtr Hwnd => _hwnd;
	}
}
