/*
 * Code-behind for the objection report dialog that turns button clicks into calls on the concrete
 * ObjectionReportViewModel. Report-wide actions go through the Report property. A column's file
 * browse instead goes to the column view model taken from the clicked element's DataContext.
 * Asynchronous calls are handed to HandleFaulted with LogAspect.UI.
 */
using OblaRo.ViewModels.Reporting;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Reporting;

namespace OblaRo.Windows.Views.Reporting
{
    [ServiceRegistration]
    public partial class ObjectionReportView : ObjectionReportViewBase
    {
        public ObjectionReportView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null whenever the view model is not the concrete type, so every handler that uses it
        /// does nothing.
        /// </summary>
        private ObjectionReportViewModel? Report => ViewModel as ObjectionReportViewModel;

        private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => Report?.BrowseForFolder().HandleFaulted(LogAspect.UI);

        /// <summary>
        /// Each Add button carries its column type in Tag.
        /// </summary>
        private void HandleAddColumnClick(object sender, RoutedEventArgs e)
        {
            // A Tag holding anything other than an ObjectionReportColumnType adds no column.
            if (((FrameworkElement)sender).Tag is ObjectionReportColumnType type)
                Report?.AddColumn(type).HandleFaulted(LogAspect.UI);
        }

        /// <summary>
        /// Remove and the two move handlers act on the view model's current column selection, so
        /// they pass no arguments.
        /// </summary>
        private void HandleRemoveSelectedColumnClick(object sender, RoutedEventArgs e) => Report?.RemoveSelectedColumn();

        private void HandleMoveSelectedColumnUpClick(object sender, RoutedEventArgs e) => Report?.MoveSelectedColumnUp();

        private void HandleMoveSelectedColumnDownClick(object sender, RoutedEventArgs e) => Report?.MoveSelectedColumnDown();

        /// <summary>
        /// The target column is whichever ObjectionReportColumnViewModel the clicked element is
        /// bound to; any other DataContext makes the click do nothing.
        /// </summary>
        private void HandleBrowseForColumnFileClick(object sender, RoutedEventArgs e)
            => ((sender as FrameworkElement)?.DataContext as ObjectionReportColumnViewModel)?.BrowseForFile().HandleFaulted(LogAspect.UI);
    }

    /// <summary>
    /// Fixes the dialog's view model type to IObjectionReportViewModel.
    /// </summary>
    public abstract class ObjectionReportViewBase : DialogViewBase<IObjectionReportViewModel>
    {

    }
}
