using System;
using System.Windows;
using System.Windows.Interop;

using MvvmCross.Platforms.Wpf.Views;

namespace OblaRo.Windows.Controls
{
	/// <summary>
	/// Interaction logic for LoadingWindow.xaml
	/// </summary>
	public partial class LoadingWindow : MvxWindow, IWpfWindow
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LoadingWindow"/> class.
		/// </summary>
		public LoadingWindow() {
			InitializeComponent();
			// Placing the window far outside the visible desktop lets it load and run without
			// being seen.
			Left = -10000;
			Top = -10000;
		}

		/// <inheritdoc/>
		protected override void OnSourceInitialized(EventArgs e) {
			// The window handle exists only from this point on. Before it, Hwnd is IntPtr.Zero.
			var interop = new WindowInteropHelper(this);
			_hwnd = interop.Handle;

			base.OnSourceInitialized(e);
		}

		private void MvxWindow_Loaded(object sender, RoutedEventArgs e) {
		}

		/// <inheritdoc/>
		public IntPtr Hwnd => _hwnd;

		System.Windows.Threading.Dispatcher IWpfWindow.Dispatcher => Dispatcher;

		IntPtr _hwnd;
	}
}
