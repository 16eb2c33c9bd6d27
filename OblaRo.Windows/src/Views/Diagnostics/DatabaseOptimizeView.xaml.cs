/*
 * Code-behind for the database optimize view, whose browse and optimize button clicks call into
 * the concrete DatabaseOptimizeViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo;
using OblaRo.Extensions;
using OblaRo.ViewModels.Diagnostics;
using MvvmCross.Platforms.Wpf.Views;

namespace OblaRo.Windows.Views.Diagnostics
{
	[ServiceRegistration]
	public partial class DatabaseOptimizeView : ViewBase<IDatabaseOptimizeViewModel>
	{
		public DatabaseOptimizeView()
		{
			// Builds the XAML tree; lbl_DbPath stays null until this runs.
			InitializeComponent();
		}

		/// <summary>
		/// This is null when the view model is unset or is another IDatabaseOptimizeViewModel
		/// implementation, so both click handlers then do nothing.
		/// </summary>
		private DatabaseOptimizeViewModel? Optimize => this.ViewModel as DatabaseOptimizeViewModel;

		/// <summary>
		/// The task is not awaited; HandleFaulted is chained on it and the handler returns at once.
		/// </summary>
		private void HandleBrowseClick(object sender, RoutedEventArgs e) => this.Optimize?.BrowseForDatabase().HandleFaulted();

		private void HandleOptimizeClick(object sender, RoutedEventArgs e) => this.Optimize?.OptimizeDatabase().HandleFaulted();
	}
}
