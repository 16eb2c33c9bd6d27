/*
 * Code-behind for the transcript synchronisation view, which turns keyboard, mouse, focus, layout
 * and scroll events into calls on its ITranscriptSyncherViewModel. Enter in the go-to and search
 * boxes triggers navigation, clicks on sync problems select their first or last line, and scrubber
 * drags bracket a timeline scrub. Layout passes report the canvas size, and grid scrolling updates
 * the top transcript line. Each handler that uses ViewModel does nothing when it is null, and
 * several focus steps are deferred by 100 ms.
 */
using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static OblaRo.Extensions.DependencyObjectExtensions;
using static OblaRo.Extensions.WpfExtensions;

namespace OblaRo.Views.Designations
{
    [ServiceRegistration(ServiceInstanceScope.Transient)]
    public partial class TranscriptSyncherView : TranscriptSyncherViewBase
    {
        /// <summary>
        /// Last canvas bounds pushed to the view model; compared on each layout pass so
        /// AvailableSize is only reassigned when the bounds move beyond the tolerance.
        /// </summary>
        private Extent _previousRenderBounds;

        public TranscriptSyncherView()
        {
            InitializeComponent();
        }

        #region Private Methods

        /// <summary>
        /// Awaits the seek before starting playback, so Play runs only after the selected line's
        /// position has been applied.
        /// </summary>
        static async Task SeekToAndPlay(ITranscriptSyncherViewModel vm)
        {
            await vm.SeekToSelectedLine();
            await vm.Play();
        }

        #endregion

        #region Event Handling

        private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                ViewModel?.GoToSelectedPage();
            }
        }

        private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                ViewModel?.FindNext();
            }
        }

        private async void GoToText_GotFocus(object sender, RoutedEventArgs e)
        {
            // Waits 100 ms before selecting all text, so the selection is made after the focus
            // change has been handled.
            await Task.Delay(100);
            (sender as TextBox)?.SelectAll();
        }

        private void HandleLayoutUpdated(object sender, EventArgs e)
        {
            var vm = ViewModel;
            // Skips layout passes while hidden or without a view model, leaving the stored bounds
            // untouched.
            if (vm is null || !IsVisible) { return; }

            // Returns when the canvas has no render bounds or they match the previous ones within
            // Tolerance.Offset(1), avoiding a reassignment on every layout pass.
            if (!CanvasControl.TryGetRenderBounds(out var bounds) ||
                bounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1)))
            { return; }

            _previousRenderBounds = bounds;
            vm.AvailableSize = bounds.Size;
        }

        private void SyncProblemBeginLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe &&
                fe.DataContext is ITranscriptSyncProblemViewModel line)
            {
                // Selects the problem's first line; assumes Lines has at least one entry.
                ViewModel?.SelectLine(line.Lines[0]);
            }
        }

        private void SyncProblemEndLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe &&
                fe.DataContext is ITranscriptSyncProblemViewModel line)
            {
                // Uses the index-from-end operator, so the problem's last line is selected.
                ViewModel?.SelectLine(line.Lines[^1]);
            }
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // this textbox is in a context menu, so go with the slow method
            var fe = (FrameworkElement)sender;
            if (fe is TextBox textbox)
            {
                // Focus and SelectAll are re-applied after 100 ms through InvokeDelayed.
                this.InvokeDelayed(() =>
                {
                    textbox.Focus();
                    textbox.SelectAll();
                }, 100);

            }

            // Hack to select node when text is focused
            if (fe.DataContext is IDesignationsTreeItemViewModel vm)
            {
                // Sets the root's child selection to a one-element read-only array holding this
                // item; nothing happens when Root is null.
                vm.Root?.Children.SetSelection(ReadOnlyArray.AsReadOnlyArrayOf<IDesignationsTreeItemViewModel>(vm));
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void HandleCloseProblemsMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel is not { } vm) { return; }

            // Emptying SyncProblems is the whole effect of this click.
            vm.SyncProblems.Clear();
        }

        private void DepositionFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // On enter, select the first deposition in the filtered list and close the menu
                var d = ViewModel?.Depositions?.FirstOrDefault();
                // With an empty filtered list no deposition is selected, but the menu is still
                // closed.
                if (d is not null)
                {
                    d.IsSelected = true;
                }

                var contextMenu = (sender as DependencyObject)?.FindVisualAncestor<ContextMenu>();
                if (contextMenu is not null)
                {
                    contextMenu.IsOpen = false;
                }
            }
        }

        private void Depositions_DropDownOpened(object sender, EventArgs e)
        {
            // Filters are reset before the menu shows, so the filter box starts from the full
            // list.
            ViewModel?.ResetFilters();

            // Returns unless the sender is a SplitToggleButton whose drop-down menu contains a
            // TextBox; the first TextBox found gets focus.
            if (sender is not SplitToggleButton stb ||
                stb.DropDownContextMenu is not { } contextMenu ||
                contextMenu.FindVisualChildren<TextBox>().FirstOrDefault() is not { } textbox) { return; }

            // The context menu / drop down doesn't immediately get the mouse focus for the text box,
            // so wait little bit before giving focus
            this.InvokeDelayed(() => textbox.Focus(), 100);
        }

        private void Scrubber_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Starts a scrub on the timeline; Scrubber_DragCompleted ends it with EndScrub.
            ViewModel?.TimelineModel.BeginScrub();
        }

        private void Scrubber_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            ViewModel?.TimelineModel.EndScrub();
        }

        private void TranscriptGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The vertical offset is truncated and shifted by one, e.g. offset 4.7 gives 5, so
            // lines[5] becomes the top line.
            int line = (int)(e.VerticalOffset) + 1;

            // The top line is assigned only when the computed index is below the line count.
            if (ViewModel is { } vm &&
                vm.TranscriptLines is { } lines &&
                line < lines.Count)
            {
                vm.TranscriptTopLine = lines[line];
            }
        }
        #endregion

    }
}
