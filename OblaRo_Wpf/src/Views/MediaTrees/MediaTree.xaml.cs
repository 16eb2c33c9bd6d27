/*
 * Tree list box code-behind that narrows a multi-selection on left clicks and opens the contextual
 * menu when the right button is released. A press with no modifier keys on an already selected
 * item is remembered. The release handler checks that item and the tree's selected descendants to
 * decide whether to narrow the selection to the clicked item, either immediately or after a short
 * delay. FindItem maps an event's original source to its view model.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.Immutable;
using OblaRo.Collections;
using OblaRo.ViewModels;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Controls;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees {
  /// <summary>
  /// Interaction logic for MediaTree.xaml
  /// </summary>
  public partial class MediaTree: TreeListBox {
    /// <summary>
    /// Item already selected when the left button went down with no modifiers; it is read on
    /// release and then reset.
    /// </summary>
    ITreeRecordViewModel _lastMouseDownOnSelected = null;

    public MediaTree() : base() {

      this.InitializeComponent();
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {

      base.OnPreviewMouseLeftButtonDown(e);

      // Only unmodified presses are recorded, so Ctrl or Shift clicks never trigger the delayed
      // narrowing on release.
      if (Keyboard.Modifiers == ModifierKeys.None) {

        var item = FindItem(e) as ITreeRecordViewModel;
        if (item != null) {

          if (item.IsSelected) {
            _lastMouseDownOnSelected = item;
          }
        }
      }
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e) {

      base.OnPreviewMouseLeftButtonUp(e);

      try {

        var vm = FindItem(e) as ITreeRecordViewModel;
        var tree = DataContext as IMediaTreeViewModel;



        if (vm == null || tree == null) {
          return;
        }

        var selectedDescendants = tree.TreeItems.SelectedDescendants;
        // Example: if only the clicked item is selected, the count is 1 and element 0 is that
        // item, so the selection is cleared and set back to it alone.
        bool deselectOtherSelectedItems 
          = (selectedDescendants.Count == 1 && selectedDescendants[0] == vm);

        // Example: pressing and releasing on B while A, B and C are selected gives a count of 3
        // with B present, so after 200 ms the selection becomes just B.
        bool enterRenameMode = (_lastMouseDownOnSelected == vm && selectedDescendants.Count > 1
          && selectedDescendants.IndexOf(vm) >= 0);


        if (deselectOtherSelectedItems) {
          tree.TreeItems.ClearSelection();
          tree.InvalidateSelection();
          tree.TreeItems.SetSelection(vm.AsReadOnlyArrayOf<ITreeRecordViewModel>());

        } else if (enterRenameMode) {
            // The delay runs on a thread-pool task, so the selection change is posted back through
            // the Dispatcher.
            Task.Run(async () => {
              await Task.Delay(200);
              await Dispatcher.InvokeAsync(() => {
                tree.TreeItems.ClearSelection();
                tree.InvalidateSelection();
                tree.TreeItems.SetSelection(vm.AsReadOnlyArrayOf<ITreeRecordViewModel>());
              });
            });
        }
      } finally {
        // Reset in finally, including on the early return, so a press remembered here never
        // affects a later release.
        _lastMouseDownOnSelected = null;
      }
    }

    /// <summary>
    /// A right-click opens the tree's contextual menu on its selection, which the list box sets on
    /// the right button's press.
    /// </summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {

      base.OnMouseRightButtonUp(e);
      (DataContext as IViewModel)?.ContextualMenuModel.ShowContextualMenu(this);
    }

    /// <summary>
    /// Reads the DataContext of the hit element, whether a FrameworkElement or a
    /// FrameworkContentElement such as a text run; returns null if neither yields an IViewModel.
    /// </summary>
    IViewModel FindItem(MouseButtonEventArgs e) {

      var element = e.OriginalSource as FrameworkElement;
      var elementContent = e.OriginalSource as FrameworkContentElement;
      return (element?.DataContext ?? elementContent?.DataContext) as IViewModel;
    }
  }
}
