/*
 * Code-behind for the transcript synchronisation dialog, turning keyboard, mouse and focus events
 * into calls on its ITranscriptSyncherViewModel. Preview key handling provides playback and
 * timecode shortcuts while no text box is the key's source. The transcript grid's selection and
 * the view model's selected lines mirror each other, with checks that keep the two from echoing
 * back and forth. Layout passes push the canvas's render size to the view model, and several text
 * boxes get delayed focus or select-all once they appear.
 */
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.Graphics.Animation;
using OblaRo.Collections;
using TextBox = System.Windows.Controls.TextBox;
using DataGrid = System.Windows.Controls.DataGrid;

namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;
using OblaRo.Spatial;
using System.Windows.Controls;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Controls;

[ServiceRegistration(ServiceInstanceScope.Transient, new Type[] { })]
public partial class TranscriptSyncherView : TranscriptSyncherViewBase
{
    // Last render bounds sent to the view model; it starts at the default value, so the first
    // measurable bounds are always sent.
    private Extent _previousRenderBounds;

    public TranscriptSyncherView()
    {
        this.InitializeComponent();
    }

    // Tunnelling key handling lets these shortcuts act before child controls get the key.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (this.ViewModel is not { } viewModel)
        {
            return;
        }

        if (this.IsVisible == false)
        {
            return;
        }

        // Keys whose source is a text box are left alone, so Space, the arrows and Delete edit the
        // text instead of driving playback.
        if (e.Source is TextBox)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Space:
                viewModel.SetTimecode();
                e.Handled = true;
                break;

            case Key.Delete:
            case Key.Back:
                viewModel.ClearTimecode();
                e.Handled = true;
                break;

            case Key.Up:
                viewModel.SelectPreviousTranscriptLine();
                e.Handled = true;
                break;

            case Key.Down:
                viewModel.SelectNextTranscriptLine();
                e.Handled = true;
                break;

            case Key.Left:
                // Left and Right seek 3 seconds back or forward from the current position; the
                // seek task isn't awaited, and its failure goes to HandleFaulted.
                viewModel.Content.Timeline.Seek(TimeSpan.FromSeconds(-3), TimelineSeekOrigin.Current).HandleFaulted();
                e.Handled = true;
                break;

            case Key.Right:
                viewModel.Content.Timeline.Seek(TimeSpan.FromSeconds(3), TimelineSeekOrigin.Current).HandleFaulted();
                e.Handled = true;
                break;

            case Key.OemComma:
                viewModel.DecreasePlaybackSpeed();
                e.Handled = true;
                break;

            case Key.OemPeriod:
                viewModel.IncreasePlaybackSpeed();
                e.Handled = true;
                break;

            case Key.Oem4:
                // These two keys call StepTimecode with minus and plus 0.1 seconds.
                viewModel.StepTimecode(TimeSpan.FromSeconds(-0.1));
                e.Handled = true;
                break;

            case Key.Oem6:
                viewModel.StepTimecode(TimeSpan.FromSeconds(0.1));
                e.Handled = true;
                break;

            case Key.Return: // A very simple "Play / Pause" control.
                // Pauses when the timeline reports it can pause, and otherwise starts playback.
                if (viewModel.Content.Timeline.CanPause)
                {
                    viewModel.Pause().HandleFaulted();
                }
                else
                {
                    viewModel.Play().HandleFaulted();
                }

                e.Handled = true;
                break;
        }

        // The base handler runs for every key, handled or not.
        base.OnPreviewKeyDown(e);
    }

    private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var handled =
            e.Key == Key.Enter ||
            e.Key == Key.Return;
        // The key isn't marked handled, so Enter still reaches the text box after
        // GoToSelectedPage.
        if (handled)
        {
            this.ViewModel?.GoToSelectedPage();
        }
    }

    private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var handled =
            e.Key == Key.Enter ||
            e.Key == Key.Return;
        // As with the go-to box, Enter runs FindNext without marking the key handled.
        if (handled)
        {
            this.ViewModel?.FindNext();
        }
    }

    // The 100 ms delay makes SelectAll run after the input that focused the box has been
    // processed.
    private async void GoToText_GotFocus(object sender, RoutedEventArgs e)
    {
        await Task.Delay(100);
        (sender as TextBox)?.SelectAll();
    }

    // LayoutUpdated fires after every layout pass, so the size is only sent when the canvas's
    // render bounds differ by more than the tolerance of 1; bounds going from 800 to 800.4 wide
    // send nothing, which keeps repeated passes from resending the same size.
    private void HandleLayoutUpdated(object sender, EventArgs e)
    {
        if (this.ViewModel is not { } viewModel)
        {
            return;
        }

        if (this.IsVisible == false)
        {
            return;
        }

        // Check if the render bounds changed
        if (this.CanvasControl.TryGetRenderBounds(out var renderBounds) &&
            renderBounds.IsEquivalent(this._previousRenderBounds, Tolerance.Offset(1)) == false)
        {
            this._previousRenderBounds = renderBounds;
            viewModel.AvailableSize = renderBounds.Size;
        }
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;

        // Give focus to the inner textbox, if applicable
        if (element as TextBox is { } textbox)
        {
            // Focus and select-all are deferred by 100, so they run after the focus change that
            // raised this event.
            this.InvokeDelayed(() =>
            {
                textbox.Focus();
                textbox.SelectAll();
            }, 100);
        }

        // Select the item so details are displayed in details tab
        if (element.DataContext is IDesignationsTreeItemViewModel viewModel)
        {
            // The focused item becomes the only selected child of its root, passed as a one-item
            // read-only array; items without a root are skipped.
            viewModel.Root?.Children.SetSelection(viewModel.AsReadOnlyArrayOf<ITreeRecordViewModel>());
        }
    }

    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        return;
    }

    private void DepositionFilter_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Return selects the first entry of Depositions, then closes the context menu that hosts
        // the filter box, found by walking up the visual tree.
        if (e.Key == Key.Return)
        {
            var firstDepo = this.ViewModel?.Depositions?. FirstOrDefault();
            if (firstDepo is not null)
            {
                firstDepo.IsSelected = true;
            }

            // Close the drop down
            if ((sender as DependencyObject)?.FindVisualAncestor<ContextMenu>() is { } contextMenu)
            {
                contextMenu.IsOpen = false;
            }
        }
    }

    private void Depositions_DropDownOpened(object sender, EventArgs e)
    {
        // Each opening resets the filters, then focuses the first text box inside the button's
        // drop-down menu after a 100 delay, giving the menu time to show.
        this.ViewModel?.ResetFilters();

        if (sender is SplitToggleButton button &&
            button.DropDownContextMenu.FindVisualChildren<TextBox>().FirstOrDefault() is { }
            textbox)
        {
            this.InvokeDelayed(() => { textbox.Focus(); }, 100);
            ;
        }
    }

    // A line the view model selects (keys, go-to, find) is selected and shown in the grid.
    public override void OnViewModelAttached(ITranscriptSyncherViewModel viewModel)
    {
        base.OnViewModelAttached(viewModel);
        // Only the concrete TranscriptSyncherViewModel exposes SelectedTranscriptLines, so other
        // implementations get no grid syncing.
        if (viewModel is TranscriptSyncherViewModel syncher)
        {
            // The grid update is queued on the dispatcher, so ItemsChanged may be raised from any
            // thread. The inequality check breaks the loop in which setting SelectedItem raises
            // TranscriptGrid_SelectionChanged, which calls SelectLine, which can raise
            // ItemsChanged again.
            syncher.SelectedTranscriptLines.ItemsChanged += (s, e) => this.Dispatcher.InvokeAsync(() =>
            {
                var line = syncher.SelectedTranscriptLines.ReadOnly.FirstOrDefault();
                if (line is not null && this.TranscriptGrid.SelectedItem != line)
                {
                    this.TranscriptGrid.SelectedItem = line;
                    this.TranscriptGrid.ScrollIntoView(line);
                }
            });
        }
    }

    // The grid's selected line is the view model's selected line.
    private void TranscriptGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection or an item that isn't a line passes nothing to the view model.
        if (this.TranscriptGrid.SelectedItem is ITranscriptLineViewModel line)
        {
            this.ViewModel?.SelectLine(line);
        }
    }

    private void HandleFindNextClick(object sender, RoutedEventArgs e) => this.ViewModel?.FindNext();

    private void HandleFindPreviousClick(object sender, RoutedEventArgs e) => this.ViewModel?.FindPrevious();

    private void HandleValidateSyncClick(object sender, RoutedEventArgs e) => this.ViewModel?.ValidateSync().HandleFaulted();

    private void HandleSaveClick(object sender, RoutedEventArgs e) => this.ViewModel?.SaveTranscript().HandleFaulted();

    private void TranscriptGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var viewModel = this.ViewModel;
        var dataGridCell =
            (e.OriginalSource as DependencyObject)?.FindVisualAncestor<DataGridCell>();
        // Only double-clicks inside a cell bound to a transcript line seek, so headers and empty
        // space do nothing. The seek uses the view model's selected line, which the first click
        // normally set through TranscriptGrid_SelectionChanged.
        if ((dataGridCell?.DataContext is ITranscriptLineViewModel transcriptLineViewModel) &&
            (viewModel != null))
        {
            viewModel.SeekToSelectedLine();
        }
    }
}
