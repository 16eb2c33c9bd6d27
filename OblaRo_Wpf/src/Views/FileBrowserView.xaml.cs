/*
 * Docked-left panel view that forwards its button clicks, list double clicks and list selection to
 * a FileBrowserViewModel. Each handler goes through the Browser property, so when the bound view
 * model is not a FileBrowserViewModel every handler quietly does nothing.
 */
using OblaRo.ViewModels;
using OblaRo.Windows.Views;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Collections;

namespace OblaRo.Views
{
    /// <summary>
    /// Non-generic base for the XAML root, closing DockableViewBase over IFileBrowserViewModel.
    /// </summary>
    public abstract class FileBrowserViewBase : DockableViewBase<IFileBrowserViewModel>
    {
        protected FileBrowserViewBase() { }
    }

    [ServiceRegistration(ServiceInstanceScope.Singleton)]
    [DockablePresentation(Position = DockPosition.DockedLeft, InsertAtBeginning = true)]
    public partial class FileBrowserView : FileBrowserViewBase
    {
        public FileBrowserView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Read again on each call, so handlers always act on the current ViewModel; a view model
        /// that only implements the interface gives null here.
        /// </summary>
        private FileBrowserViewModel? Browser => this.ViewModel as FileBrowserViewModel;

        private void HandlePathUpClick(object sender, RoutedEventArgs e) => this.Browser?.HandlePathUpClick();

        private void HandleRefreshClick(object sender, RoutedEventArgs e) => this.Browser?.HandleRefreshClick();

        private void HandleAddSelectedPathsClick(object sender, RoutedEventArgs e) => this.Browser?.AddSelectedPaths();

        /// <summary>
        /// No item or mouse data is passed on; the view model acts on its own state.
        /// </summary>
        private void HandleFileListMouseDoubleClick(object sender, MouseButtonEventArgs e) => this.Browser?.HandleFileListMouseDoubleClick();

        /// <summary>
        /// The list's selection is the view model's selected files.
        /// </summary>
        private void HandleFileListSelectionChanged(object sender, SelectionChangedEventArgs e)
            => this.Browser?.SelectedFileNodes.SetItems(((ListBox)sender).SelectedItems.OfType<IFilesystemItemViewModel>().ToReadOnly());
    }
}
