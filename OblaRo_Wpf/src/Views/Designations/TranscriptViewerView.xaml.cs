/*
 * Keeps a docked grid of transcript lines and the view model's selected-line collection in step in
 * both directions, with one flag stopping each side from echoing the other. When the view model
 * changes its top line, the grid scrolls to that line. When the user scrolls, the grid sets the
 * view model's top line from the scroll offset. Find, go-to-page and copy actions are passed to
 * the view model. A plain left click on a selected row deselects it, and a drag over a multi-row
 * selection scrolls by one step near the grid's top or bottom edge.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[DockablePresentation(Position = DockPosition.DockedBottom)]
[ServiceRegistration]
public partial class TranscriptViewerView : TranscriptViewerViewBase
{
    /// <summary>
    /// Set while a sync runs, so the SelectionChanged events raised by RefreshSelection's Clear and
    /// Add calls don't write a partial selection back to the view model.
    /// </summary>
    private bool _isSyncingSelection;

    public TranscriptViewerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the attached view model is some other implementation, which turns both selection
    /// handlers into no-ops.
    /// </summary>
    private TranscriptViewerViewModel? Model => ViewModel as TranscriptViewerViewModel;

    /// <summary>
    /// The grid's selection follows the view model's selected lines (a grid's SelectedItems can't be
    /// bound), and the grid scrolls to the top line the view model asks for (go to page, find).
    /// </summary>
    public override void OnViewModelAttached(ITranscriptViewerViewModel viewModel)
    {
        base.OnViewModelAttached(viewModel);

        // Other implementations of the interface get no selection or scroll wiring.
        if (viewModel is not TranscriptViewerViewModel model)
            return;

        // The refresh is queued on the dispatcher instead of running inside the ItemsChanged
        // event.
        model.SelectedTranscriptLines.ItemsChanged += (_, _) => Dispatcher.InvokeAsync(RefreshSelection);
        model.PropertyChanged += HandleViewModelPropertyChanged;
    }

    private void HandleViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ITranscriptViewerViewModel.TranscriptTopLine))
            Dispatcher.InvokeAsync(() =>
            {
                // The check runs when the queued call executes, so the grid only scrolls if the
                // requested line is in its Items at that moment.
                if (ViewModel?.TranscriptTopLine is { } line && TranscriptGrid.Items.Contains(line))
                    TranscriptGrid.ScrollIntoView(line);
            });
    }

    private void TranscriptGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncingSelection || Model is not { } model)
            return;

        _isSyncingSelection = true;
        try
        {
            // The grid's full selection replaces the view model's set in one call, and OfType
            // drops any item that isn't a transcript line view model.
            model.SelectedTranscriptLines.SetItems(TranscriptGrid.SelectedItems.OfType<ITranscriptLineViewModel>().ToReadOnly());
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    private void RefreshSelection()
    {
        if (_isSyncingSelection || Model is not { } model)
            return;

        _isSyncingSelection = true;
        try
        {
            TranscriptGrid.SelectedItems.Clear();
            foreach (var line in model.SelectedTranscriptLines.ReadOnly.Where(TranscriptGrid.Items.Contains))
                TranscriptGrid.SelectedItems.Add(line);
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    private void HandleFindNextClick(object sender, RoutedEventArgs e) => ViewModel?.FindNext();

    private void HandleFindPreviousClick(object sender, RoutedEventArgs e) => ViewModel?.FindPrevious();

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        // Only a left-button drag without Shift scrolls near the edges, so Shift-extended
        // selection is left to the grid.
        if (e.LeftButton == MouseButtonState.Pressed
            && !Keyboard.IsKeyDown(Key.LeftShift)
            && !Keyboard.IsKeyDown(Key.RightShift))
        {
            try
            {
                // SelectedItems.Count > 1 means multi selection
                if (TranscriptGrid.SelectedItems.Count > 1)
                {
                    // Get the current mouse position
                    var mousePos = e.GetPosition(TranscriptGrid);
                    // Width of the edge band: in a grid 300 units high, Y above 280 scrolls down
                    // and Y below 20 scrolls up.
                    const int delta = 20;

                    if (mousePos.Y > TranscriptGrid.ActualHeight - delta)
                    {
                        // Cursor is at the bottom of the control
                        var uiElement = e.OriginalSource as DependencyObject;

                        // Scrolls only while the pointer is over a row and the grid's ScrollViewer
                        // can be found.
                        if (uiElement?.FindVisualAncestor<DataGridRow>(true) != null
                            && TranscriptGrid.TryFindVisualChild(out ScrollViewer? scrollViewer))
                        {
                            // Moves one offset unit per mouse move and never goes past
                            // ScrollableHeight, so offset 49 of 50 moves to 50 and offset 50 stays
                            // where it is.
                            var destOffset = scrollViewer.VerticalOffset + 1;

                            // scroll down
                            if (destOffset <= scrollViewer.ScrollableHeight)
                            {
                                scrollViewer.ScrollToVerticalOffset(destOffset);
                            }
                        }
                    }
                    else if (mousePos.Y < delta)
                    {
                        // Cursor is at the top the control
                        var uiElement = e.OriginalSource as DependencyObject;

                        if (uiElement?.FindVisualAncestor<DataGridRow>(true) != null
                            && TranscriptGrid.TryFindVisualChild(out ScrollViewer? scrollViewer))
                        {
                            // Same one-unit step upward, stopping at zero.
                            var destOffset = scrollViewer.VerticalOffset - 1;

                            // scroll up
                            if (destOffset >= 0)
                            {
                                scrollViewer.ScrollToVerticalOffset(destOffset);
                            }
                        }
                    }
                }
            }
            catch { } // don't care
        }

        // The base handler runs whether or not any scrolling happened.
        base.OnPreviewMouseMove(e);
    }

    private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
    {
        // Copy is enabled only when the view model reports a contiguous selection, and it stays
        // disabled when there is no view model.
        e.CanExecute = ViewModel?.HasContiguousSelectedLines ?? false;
    }

    private void HandleCopy(object sender, ExecutedRoutedEventArgs e)
    {
        ViewModel?.CopySelectedText(true);
    }

    private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.Enter)
        {
            ViewModel?.GoToSelectedPage();
        }
    }

    private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.Enter)
        {
            ViewModel?.FindNext();
        }
    }

    private void DataGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var row = (e.OriginalSource as Visual)?.FindVisualAncestor<DataGridRow>(null, false);

        // A plain left click on a row that is already selected clears that row, so clicking a
        // selected row toggles it off.
        if (row?.IsSelected == true
            && e.LeftButton == MouseButtonState.Pressed
            && !Keyboard.IsKeyDown(Key.LeftShift)
            && !Keyboard.IsKeyDown(Key.RightShift))
        {
            row.IsSelected = false;
        }
    }

    /// <summary>
    /// The handler returns at once, and the text box selects all of its text 100 ms later.
    /// </summary>
    private async void GoToText_GotFocus(object sender, RoutedEventArgs e)
    {
        // workaround because select all doesn't work the first time ???

        await Task.Delay(100);

        (sender as TextBox)?.SelectAll();
    }

    private void TranscriptGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var topOffset = (int)e.VerticalOffset + 1;

        if (ViewModel is { } vm && vm.TranscriptLines is { } lines && topOffset < lines.Count)
        {
            vm.TranscriptTopLine = lines[topOffset];
        }
    }
}

/// <summary>
/// Closes the generic dockable view base over the viewer's view-model interface so the partial view
/// can derive from it.
/// </summary>
public abstract class TranscriptViewerViewBase : DockableViewBase<ITranscriptViewerViewModel>;
