/*
 * Code-behind for the video export dialog; besides loading its XAML, it passes the
 * browse-for-folder click to the view model.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels;

using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;

namespace OblaRo.Windows.Views {
  /// <summary>
  /// Interaction logic for VideoExportView.xaml
  /// </summary>
  [OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.None)]
  public partial class VideoExportView : VideoExportViewBase {

    public VideoExportView () {
      this.InitializeComponent();
    }

    /// <summary>
    /// If the view model is not an ExportViewModelBase, the cast gives null and the click does
    /// nothing. The result is not awaited; it is passed to HandleFaulted with LogAspect.UI.
    /// </summary>
    private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => (this.ViewModel as ExportViewModelBase)?.BrowseForFolder().HandleFaulted(LogAspect.UI);

  }


}
