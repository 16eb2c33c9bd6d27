using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.ViewModels;

namespace OblaRo.Controls;

/// <summary>
/// A list box that shows a tree: its items are the tree's expanded descendants in order, each
/// indented by its level, and its selection is the tree's.
/// </summary>
public class TreeListBox : ListBox
{
    public static readonly DependencyProperty TreeItemsProperty = DependencyProperty.Register(
        nameof(TreeItems), typeof(ITreeItemViewModelList), typeof(TreeListBox),
        new PropertyMetadata(null, HandleTreeItemsChanged));

    public static readonly DependencyProperty IndentProperty = DependencyProperty.Register(
        nameof(Indent), typeof(double), typeof(TreeListBox), new PropertyMetadata(16d));

    /// <summary>
    /// Set while the list copies the tree's selection into SelectedItems, so the SelectionChanged
    /// this raises is not written back to the tree.
    /// </summary>
    private bool _isSyncingSelection;

    public TreeListBox()
    {
        // Extended lets Shift and Ctrl select several rows, and the tree receives all of them.
        SelectionMode = SelectionMode.Extended;
    }

    /// <summary>
    /// The tree's top-level nodes.
    /// </summary>
    public ITreeItemViewModelList? TreeItems
    {
        get => (ITreeItemViewModelList?)GetValue(TreeItemsProperty);
        set => SetValue(TreeItemsProperty, value);
    }

    /// <summary>
    /// The indent of each tree level.
    /// </summary>
    public double Indent
    {
        get => (double)GetValue(IndentProperty);
        set => SetValue(IndentProperty, value);
    }

    protected override DependencyObject GetContainerForItemOverride() => new TreeListBoxItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeListBoxItem;

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);

        // Changes made by RefreshSelection are not pushed back to the tree. Without a tree there
        // is nothing to update.
        if (_isSyncingSelection || TreeItems is not { } tree)
            return;

        _isSyncingSelection = true;
        try
        {
            tree.SetSelection(SelectedItems.OfType<ITreeNode>().ToReadOnly());
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    /// <summary>
    /// Right expands and Left collapses the focused node.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only unmodified Left and Right on a node that can expand are taken. Other keys and other
        // nodes keep the normal ListBox navigation.
        if (Keyboard.Modifiers == ModifierKeys.None
            && (e.Key == Key.Left || e.Key == Key.Right)
            && (e.OriginalSource as FrameworkElement)?.DataContext is ITreeNode { IsExpandable: true } node)
        {
            node.IsExpanded = e.Key == Key.Right;
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private static void HandleTreeItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var list = (TreeListBox)d;

        // The old tree is unsubscribed so that it no longer refreshes this list once replaced.
        if (e.OldValue is ITreeItemViewModelList oldTree)
        {
            oldTree.ExpandedDescendantCollectionChanged -= list.HandleExpandedDescendantsChanged;
            oldTree.SelectedDescendantCollectionChanged -= list.HandleSelectedDescendantsChanged;
            oldTree.BringDescendantIntoViewRequested -= list.HandleBringDescendantIntoViewRequested;
        }

        if (e.NewValue is ITreeItemViewModelList newTree)
        {
            newTree.ExpandedDescendantCollectionChanged += list.HandleExpandedDescendantsChanged;
            newTree.SelectedDescendantCollectionChanged += list.HandleSelectedDescendantsChanged;
            newTree.BringDescendantIntoViewRequested += list.HandleBringDescendantIntoViewRequested;
        }

        list.RefreshItems();
    }

    /// <summary>
    /// The tree raises its changes on any thread; the list follows on its own.
    /// </summary>
    private void HandleExpandedDescendantsChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(RefreshItems);

    private void HandleSelectedDescendantsChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(RefreshSelection);

    private void HandleBringDescendantIntoViewRequested(object? sender, BringIntoViewRequestEventArgs e)
    {
        // The request is marked handled at once, but the scroll runs later on the UI thread.
        e.IsHandled = true;
        Dispatcher.InvokeAsync(() =>
        {
            // An item that is not shown is not scrolled to.
            if (!Items.Contains(e.Item))
                return;

            // Scrolling to the last item first leaves the requested one at the top.
            if (e.BringToTop && Items.Count > 0)
                ScrollIntoView(Items[Items.Count - 1]);
            ScrollIntoView(e.Item);
        });
    }

    private void RefreshItems()
    {
        // The items are replaced by a snapshot on every change, which drops the ListBox selection,
        // so it is rebuilt from the tree next.
        ItemsSource = TreeItems?.ExpandedDescendants.ToList();
        RefreshSelection();
    }

    private void RefreshSelection()
    {
        if (_isSyncingSelection)
            return;

        _isSyncingSelection = true;
        try
        {
            // Without a tree the selection is cleared.
            var selected = TreeItems?.SelectedDescendants ?? (IReadOnlyList<ITreeNode>)Array.Empty<ITreeNode>();
            SelectedItems.Clear();
            // A ListBox can select only its own items, so selected nodes that are not shown are
            // skipped.
            foreach (var node in selected.Where(Items.Contains))
                SelectedItems.Add(node);
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }
}

/// <summary>
/// An item of a tree list box, indented by its node's level. A double click expands or collapses
/// the node.
/// </summary>
public class TreeListBoxItem : ListBoxItem
{
    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);

        // Outside a TreeListBox this falls back to 16, the default of Indent.
        var indent = ItemsControl.ItemsControlFromItemContainer(this) is TreeListBox list ? list.Indent : 16d;
        var level = (newContent as ITreeNode)?.Level ?? 0;
        // The left padding is level times indent, so level 2 with indent 16 gives 32. A negative
        // level counts as 0, and the other sides are kept.
        Padding = new Thickness(Math.Max(0, level) * indent, Padding.Top, Padding.Right, Padding.Bottom);
    }

    protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
    {
        base.OnMouseDoubleClick(e);

        if (Content is ITreeNode { IsExpandable: true } node)
        {
            node.IsExpanded = !node.IsExpanded;
            e.Handled = true;
        }
    }
}
