/*
 * Code-behind for a docked designation editor that turns mouse, keyboard, focus and layout events
 * into view model calls. Layout passes report the canvas render size to the view model, and a
 * press on the small seek-forward control held for 500 ms plays the timeline until the next mouse
 * up. The four page/line text boxes enter edit mode on mouse down and leave it when focus is away
 * from all of them after 100 ms; Enter ends the edit and Escape cancels it. The links grid starts
 * an edit on a single click and focuses the label of a newly added link. Two groups of fields
 * carry state between handlers: _mouseDownTime and _playingByLongPress link mouse down, the
 * delayed check and mouse up, and _editingCell links cell preparation, edit ending and grid focus
 * loss.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using OblaRo.Drawing.Animation;
using OblaRo.Windows.Controls;
using OblaRo.ViewModels.Designations;
using Microsoft.Xaml.Behaviors;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Views;

namespace OblaRo.Windows.Views.Designations
{
    using IEditableCollectionView = System.ComponentModel.IEditableCollectionView;
using OblaRo.Windows.Extensions;

    /// <summary>
    /// Interaction logic for DesignationEditorView.xaml
    /// </summary>
    [ServiceRegistration]
    [DockablePresentation(Position = DockPosition.DockedRight)]
    public partial class DesignationEditorView : DesignationEditorViewBase
    {
        /// <summary>
        /// Last render bounds sent to the view model; layout passes whose bounds are within 1 unit
        /// of it are ignored.
        /// </summary>
        private Extent _previousRenderBounds;
        /// <summary>
        /// Stamp of the current seek-forward press. Any mouse up clears it, so the delayed check
        /// can tell whether that same press is still held.
        /// </summary>
        private DateTime? _mouseDownTime;
        /// <summary>
        /// Set only when playback was started by a long press, so a mouse up pauses only that
        /// playback and not playback started some other way.
        /// </summary>
        private bool _playingByLongPress;

        public DesignationEditorView()
        {
            InitializeComponent();
        }

        /* Focusing doesn't work until the Page and Line text boxes are visible. */
        protected async Task FocusDelayed(TextBox textBox)
        {
            // The box only becomes visible after edit mode begins, so wait before focusing and
            // selecting the text.
            await Task.Delay(100);

            // If edit mode ended, or the box is still not shown after the delay, focusing is
            // skipped.
            if (textBox.IsVisible)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            // Clearing the stamp before the 500 ms check runs cancels the pending long press, so a
            // short click never starts playback.
            _mouseDownTime = null;

            if (_playingByLongPress)
            {
                _playingByLongPress = false;
                ViewModel.Content.Timeline.Pause();
            }

            base.OnPreviewMouseUp(e);
        }

        private void HandleLayoutUpdated(object sender, EventArgs e)
        {
            var vm = ViewModel;

            if (vm == null || !IsVisible)
            {
                return;
            }

            // Skips the update when the canvas has no render bounds yet or they barely changed;
            // for example 800x600 followed by 800.4x600 is ignored, which keeps AvailableSize from
            // being set on every layout pass.
            if (!CanvasControl.TryGetRenderBounds(out var renderBounds) ||
                renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1f)))
            {
                return;
            }

            _previousRenderBounds = renderBounds;
            vm.AvailableSize = renderBounds.Size;
        }

        private async Task PlayWhileLongPressed(DateTime time)
        {
            await Task.Delay(500);

            // The check runs on the dispatcher because the fields and the timeline are also used
            // by UI-thread handlers.
            await Dispatcher.InvokeAsync(() =>
            {
                // Plays only if the press that started this wait is still the current one; a mouse
                // up (null) or a newer press (a different stamp) stops it.
                if (_mouseDownTime == time)
                {
                    _playingByLongPress = true;
                    ViewModel.Content.Timeline.ResetCueRange();
                    ViewModel.Content.Timeline.Play();
                }
            });
        }

        private void HandleSeekForwardSmallPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var time = DateTime.Now;
            _mouseDownTime = time;
            // The delayed check is not awaited, so the mouse down handler returns at once.
            PlayWhileLongPressed(time).HandleFaulted();
        }

        private Task AddLinkAndBeginEdit()
        {
            if (ViewModel == null)
            {
                return Task.CompletedTask;
            }

            // AddLink runs on a thread-pool thread. LinksGrid_AddingNewItem later starts editing
            // only the row whose item matches LastAddLink.
            return Task.Run(ViewModel.AddLink);
        }

        private async Task OnEditPageLineFocusLost(TextBox lostFocus)
        {
            // The delay lets focus settle on the next element, so moving between the four boxes
            // does not end edit mode.
            await Task.Delay(100);

            var vm = ViewModel;
            // Editing continues only if another of the four page/line boxes now has focus. Tabbing
            // from start page to start line leaves EditStartLineText focused and different from
            // lostFocus, so edit mode stays.
            var isStillEditing = vm != null &&
                vm.IsEditingPageLine &&
                (EditStartPageText.IsFocused && lostFocus != EditStartPageText
                 || EditStartLineText.IsFocused && lostFocus != EditStartLineText
                 || EditStopPageText.IsFocused && lostFocus != EditStopPageText
                 || EditStopLineText.IsFocused && lostFocus != EditStopLineText);

            if (!isStillEditing && vm != null)
            {
                await vm.EndEditingPageLine();
            }
        }

        private void HandleTuneSaveClick(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;

            if (vm == null)
            {
                return;
            }

            // Ctrl+click saves and selects the next item through the command; a plain click only
            // saves.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                vm.Commands.Designations.SaveTunePositionAndSelectNext.Execute().HandleFaulted();
            }
            else
            {
                vm.SaveTunePosition().HandleFaulted();
            }
        }

        private void DataGrid_LostFocus(object sender, RoutedEventArgs e)
        {
            var grid = (DataGrid) sender;
            // The true argument also leaves edit mode after committing the cell.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
        }

        private void HandleHighlightersPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Prior and Next are Page Up and Page Down; marking them handled in the preview stops
            // them from reaching the control.
            if (e.Key == Key.Up ||
                e.Key == Key.Prior ||
                e.Key == Key.Down ||
                e.Key == Key.Next)
            {
                // Accelerators don't like Up and Down, so unbind them.
                e.Handled = true;
            }
        }

        private void HandleAddLinkClick(object sender, RoutedEventArgs e)
        {
            AddLinkAndBeginEdit().HandleFaulted();
        }

        #region PageLine Events

        /* When editing Page/Line, as long as focus remains on a page/line text box
           or is briefly away (100 ms) to be refocused elsewhere, the control
           remains in edit mode. */
        private void HandlePageLineLostFocus(object sender, EventArgs e)
        {
            OnEditPageLineFocusLost((TextBox)sender).HandleFaulted();
        }

        private void HandlePageLineKeyDown(object sender, KeyEventArgs e)
        {
            var vm = ViewModel;

            if (vm == null)
            {
                return;
            }
            
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    // Enter ends the edit and Escape cancels it; marking the key handled keeps the
                    // text box from also processing it.
                    Task.Run(() => vm.EndEditingPageLine()).HandleFaulted();
                    break;
                
                case Key.Escape:
                    e.Handled = true;
                    Task.Run(vm.CancelEditingPageLine).HandleFaulted();
                    break;
                
                default:
                    break;
            }
        }

        private void HandleEditStartPageMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Edit mode starts first so the boxes become visible, then FocusDelayed waits for
            // them; the other three handlers do the same for their own box.
            ViewModel?.BeginEditingPageLine();
            FocusDelayed(EditStartPageText).HandleFaulted();
        }

        private void HandleEditStartLineMouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel?.BeginEditingPageLine();
            FocusDelayed(EditStartLineText).HandleFaulted();
        }

        private void HandleEditStopPageMouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel?.BeginEditingPageLine();
            FocusDelayed(EditStopPageText).HandleFaulted();
        }

        private void HandleEditStopLineMouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel?.BeginEditingPageLine();
            FocusDelayed(EditStopLineText).HandleFaulted();
        }

        #endregion

        private void HandleTextGridLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var vm = ViewModel;

            if (vm == null)
            {
                return;
            }

            var grid = (DataGrid)sender;

            // Acts only when focus left a text box while the collection was adding or editing an
            // item. SaveText runs only if CommitEdit succeeds, so a rejected commit saves nothing.
            if (CollectionViewSource.GetDefaultView(grid.Items) is IEditableCollectionView editCollection &&
                e.OldFocus is TextBox)
            {
                if (editCollection.IsAddingNew || editCollection.IsEditingItem)
                {
                    if (grid.CommitEdit())
                    {
                        vm.SaveText().HandleFaulted();
                    }
                }
            }
        }

        #region Links Grid

        private void HandleLinksGridLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var vm = ViewModel;

            if (vm == null)
            {
                return;
            }

            var grid = (DataGrid)sender;

            // A cell prepared for editing and not yet ended is committed here, and the rest of the
            // handler is skipped.
            if (_editingCell != null)
            {
                _editingCell = null;
                LinksGrid.CommitEdit();
                return;
            }

            if (CollectionViewSource.GetDefaultView(grid.Items) is IEditableCollectionView editCollection && 
                e.OldFocus is TextBox)
            {
                if (editCollection.IsAddingNew || editCollection.IsEditingItem)
                {
                    grid.CommitEdit();
                }
            }
        }

        private void HandleLinksGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on a cell's TextBlock selects that row, makes the cell current and starts
            // editing, so one click is enough to edit.
            if (e.OriginalSource is TextBlock)
            {
                var cell = (e.OriginalSource as FrameworkElement)?.FindVisualAncestor<DataGridCell>(_ => true);
                if (cell != null)
                {
                    var vm = cell.DataContext as ILinkViewModel;
                    var column = cell.Column;

                    if (vm != null)
                    {
                        LinksGrid.SelectedItem = vm;
                        LinksGrid.CurrentCell = new DataGridCellInfo(vm, column);
                        LinksGrid.BeginEdit();
                    }
                }
            }
        }

        private void LinksGrid_AddingNewItem(object sender, DataGridRowEventArgs e)
        {
            var itemVm = e.Row.DataContext as ILinkViewModel;
            var vm = ViewModel;

            if (vm == null || itemVm == null)
            {
                return;
            }

            // Only the link most recently added through the view model gets focus handling; rows
            // added in other ways are left alone.
            bool addedFromViewModel = vm.LastAddLink == itemVm.Item;
            if (!addedFromViewModel)
            {
                return;
            }

            // Clearing the marker keeps later rows from being treated as the new link.
            vm.LastAddLink = null;

            // Editing starts in the third column.
            var column = LinksGrid.Columns[2];
            
            // Deferred through the dispatcher so that row generation finishes first. After the
            // delays and a layout pass, the grid scrolls to the end and to the new item, then
            // focuses the first visible text box named PART_LinkedLabel, if any.
            Dispatcher.InvokeAsync(async () =>
            {
                var info = new DataGridCellInfo(itemVm, column);

                LinksGrid.CurrentCell = info;
                LinksGrid.BeginEdit();

                await Task.Delay(200);
                await Task.Delay(200);

                LinksGrid.UpdateLayout();

                if (LinksGrid.TryFindVisualChild<ScrollViewer>(out var scroller))
                {
                    scroller.ScrollToEnd();
                }

                LinksGrid.ScrollIntoView(itemVm);
                var edit = LinksGrid.FindVisualChildren<TextBox>(t => t.IsVisible && t.Name == "PART_LinkedLabel").FirstOrDefault();
                edit?.Focus();
            })
            .HandleFaulted();
        }

        private void LinksGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            /* By default the DataGrid commits any text edits when the control loses focus.
               Causing the cell content to alter. When the link mouse callback commits 
               the entire movable stack gets moved. Simply comit any text box changes first. */
            if (e.EditAction == DataGridEditAction.Commit)
            {
                var element = e.EditingElement;
                // Pushes the editing element's values to their sources before the grid commit goes
                // on.
                element.UpdateBindingSources();
            }

            // Cleared on commit and on cancel, so a later grid focus loss does not commit again.
            _editingCell = null;
        }

        private void LinksGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
        }

        private void LinksGrid_CurrentCellChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Cell now in edit mode; set when a cell is prepared for editing and cleared when the edit
        /// ends or the grid loses focus.
        /// </summary>
        private DataGridCell _editingCell;
        private void LinksGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Stays null if the editing element has no DataGridCell ancestor.
            var cell = e.EditingElement?.FindVisualAncestor<DataGridCell>(_ => true);
            _editingCell = cell;
        }


        #endregion
    }
}
