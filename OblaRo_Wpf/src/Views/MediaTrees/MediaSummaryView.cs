/*
 * Forwards each copy button's click to the concrete MediaSummaryViewModel and hands the returned
 * result to HandleFaulted with the UI log aspect.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees
{
	[ServiceRegistration( ServiceInstanceScope.Singleton )]
	public partial class MediaSummaryView : ViewBase<IMediaSummaryViewModel>
	{
		/// <summary>
		/// Singleton view; InitializeComponent loads the XAML that uses the category template
		/// selector.
		/// </summary>
		public MediaSummaryView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Null when no view model is set or it is another IMediaSummaryViewModel type; the ?.
		/// calls below then skip the click.
		/// </summary>
		private MediaSummaryViewModel? Summary => this.ViewModel as MediaSummaryViewModel;

		private void HandleCopyMissingFilenamesClick( object sender, RoutedEventArgs e ) => this.Summary?.CopyMissingFilenamesToClipboard().HandleFaulted( LogAspect.UI );

		private void HandleCopyLinkedDocIdsClick( object sender, RoutedEventArgs e ) => this.Summary?.CopyLinkedDocIdsToClipboard().HandleFaulted( LogAspect.UI );
	}
}
