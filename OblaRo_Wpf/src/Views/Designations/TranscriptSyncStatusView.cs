/*
 * Docked at the bottom, this view relays the grid's selection and toolbar clicks to a transcript
 * sync status view model. Each click handler starts one model operation and passes the resulting
 * task to Run. When the attached view model is not the concrete TranscriptSyncStatusViewModel,
 * selection and clicks do nothing.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[DockablePresentation(Position = DockPosition.DockedBottom)]
[ServiceRegistration]
public partial class TranscriptSyncStatusView : TranscriptSyncStatusViewBase
{
    public TranscriptSyncStatusView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when no view model is attached or when it is another implementation of the interface.
    /// </summary>
    private TranscriptSyncStatusViewModel? Model => ViewModel as TranscriptSyncStatusViewModel;

    /// <summary>
    /// Sends the grid's whole current selection on every change rather than the added and removed
    /// items from e; OfType drops any selected item that is not a
    /// TranscriptSyncStatusItemViewModel.
    /// </summary>
    private void TranscriptGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Model?.SelectedDepositions.SetItems(TranscriptGrid.SelectedItems.OfType<TranscriptSyncStatusItemViewModel>().ToReadOnly());

    /// <summary>
    /// A null task means there is no model. Otherwise the task is not awaited, so the click returns
    /// at once and the task goes to HandleFaulted with LogAspect.UI.
    /// </summary>
    private static void Run(Task? task) => task?.HandleFaulted(LogAspect.UI);

    private void HandleAutoSyncSelectedClick(object sender, RoutedEventArgs e) => Run(Model?.AutoSyncSelected());

    private void HandleStopClick(object sender, RoutedEventArgs e) => Run(Model?.StopAutoSync());

    private void HandleRefreshClick(object sender, RoutedEventArgs e) => Run(Model?.Refresh());

    private void HandleLoadHistoryForSelectedClick(object sender, RoutedEventArgs e) => Run(Model?.LoadHistoryForSelected());

    private void HandleLoadHistoryForAllClick(object sender, RoutedEventArgs e) => Run(Model?.LoadHistoryForAll());

    private void HandleDeleteHistoryForSelectedClick(object sender, RoutedEventArgs e) => Run(Model?.DeleteHistoryForSelected());

    private void HandleCopySelectedClick(object sender, RoutedEventArgs e) => Run(Model?.CopySelectedToClipboard());

    private void HandleCopySelectedWithHistoryClick(object sender, RoutedEventArgs e) => Run(Model?.CopySelectedWithHistoryToClipboard());

    private void HandleCopyAllClick(object sender, RoutedEventArgs e) => Run(Model?.CopyAllToClipboard());

    private void HandleCopyAllWithHistoryClick(object sender, RoutedEventArgs e) => Run(Model?.CopyAllWithHistoryToClipboard());

}

/// <summary>
/// Base class bound to ITranscriptSyncStatusViewModel, docked at the bottom by the derived view.
/// </summary>
public abstract class TranscriptSyncStatusViewBase : DockableViewBase<ITranscriptSyncStatusViewModel>;
