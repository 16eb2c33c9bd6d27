/*
 * Connects the GongSolutions drag-drop library to the app's own drag-drop events. As a drag
 * source, StartDrag builds the payload from the selected source items. As a drop target, DragOver
 * and Drop turn each IDropInfo into a DragDropInfo through ToDragDropInfo and raise the base class
 * events. When a handler marks the event handled, SetInfo writes the chosen operation, adorner and
 * message back to the library. The _isDragging and _isDropping flags are true only while those
 * handlers run. ToDragDropInfo types the payload by its first item, looks for a better target when
 * no item was hit, and for tree nodes rewrites indexes relative to the parent's children.
 */
using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.ViewModels;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections;
using System.Windows.Media;
using System.Collections.Generic;

using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.Context, typeof(IDragDropListener))]
public class GongDragDropListener : DragDropListener, IDropTarget, IDragSource
{
    private bool _isDropping;
    private bool _isDragging;

    //-----------------------------------------------------------------------

    public GongDragDropListener(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
    }

    //-----------------------------------------------------------------------

    void IDragSource.StartDrag(IDragInfo dragInfo)
    {
        // Both copy and move are offered here; the drop target narrows the effect later in
        // SetInfo.
        var dragDropEffects = DragDropEffects.Copy | DragDropEffects.Move;
        // Items that implement ISelectable are kept only when selected, and other items always
        // pass. For example, three selectable items with one selected give a one-element list.
        var dataList = TypeUtilities.CreateDynamicallyTypedList(dragInfo.SourceItems)
            .Cast<object>()
            .Where(o => (o as ISelectable)?.IsSelected ?? true)
            .ToList();

        // A single item travels bare unless it is itself a non-string sequence. Such a sequence
        // stays wrapped in the list so that ToDragDropInfo treats it as one item and does not
        // enumerate it as the whole payload.
        if (dataList.Count > 1)
            dragInfo.Data = dataList;
        else
        {
            // An empty list yields null here, which makes the effects None below.
            object? data = dataList.FirstOrDefault();
            if (data is IEnumerable && data is not string)
                dragInfo.Data = dataList;
            else
                dragInfo.Data = data;
        }

        dragInfo.Effects = dragInfo.Data != null ? dragDropEffects : DragDropEffects.None;
    }

    bool IDragSource.CanStartDrag(IDragInfo dragInfo)
    {
        // Every drag may start; filtering happens in StartDrag and on the drop side.
        return true;
    }

    void IDragSource.Dropped(IDropInfo dropInfo)
    {
    }

    void IDragSource.DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
    {
        try
        {
            // Reflection finds the library's non-public static DragDropPreview property and sets
            // it to null. If the property is absent, the null-conditional skips it, and any
            // exception is swallowed so that finishing a drag never throws.
            typeof(GongSolutions.Wpf.DragDrop.DragDrop).GetProperty
            (
                "DragDropPreview", 
                System.Reflection.BindingFlags.Static | 
                System.Reflection.BindingFlags.NonPublic
            )?.SetValue(null, null);
        }
        catch { }
    }

    void IDragSource.DragCancelled()
    {
    }

    void IDropTarget.DragEnter(IDropInfo dropInfo)
    {
    }

    void IDropTarget.DragLeave(IDropInfo dropInfo)
    {
    }

    bool IDragSource.TryCatchOccurredException(Exception exception)
    {
        // Returning false reports that the exception was not handled here.
        return false;
    }

    void IDropTarget.DragOver(IDropInfo dropInfo)
    {
        try
        {
            // The flag is true only while the base handlers run, and finally resets it even when
            // they throw.
            _isDragging = true;
            var dragDrop = dropInfo.ToDragDropInfo();
            var args = new DragDropEventArgs(dragDrop);
            RaiseDragOver(args);

            // Effects change only when a handler marked the args handled; otherwise dropInfo keeps
            // its current effects.
            if (args.IsHandled)
                SetInfo(dropInfo, dragDrop);
        }
        catch (OperationCanceledException)
        {
            // SetTreeItemDraggedFromCollection throws OperationCanceledException when the tree and
            // the source collection disagree, and that rejects the drop. Other exceptions are
            // logged and leave the effects as they were.
            dropInfo.Effects = DragDropEffects.None;
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
        finally
        {
            _isDragging = false;
        }
    }

    void IDropTarget.Drop(IDropInfo dropInfo)
    {
        try
        {
            _isDropping = true;

            var dragDrop = dropInfo.ToDragDropInfo();

            var args = new DragDropEventArgs(dragDrop);
            // Dropping and Dropped share one args object, so Dropped handlers see what the
            // Dropping handlers set.
            RaiseDropping(args);
            RaiseDropped(args);

            // Unlike DragOver, this also requires IsValidDrop before any effects are applied.
            if (args.IsHandled && dragDrop.IsValidDrop)
                SetInfo(dropInfo, dragDrop);
        }
        catch (OperationCanceledException)
        {
            dropInfo.Effects = DragDropEffects.None;
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
        finally
        {
            _isDropping = false;
        }
    }

    private void SetInfo(IDropInfo dropInfo, IDragDropInfo dragDrop)
    {
        switch (dragDrop.Operation)
        {
            // The app's operation maps onto a WPF effect, and any unlisted operation gives None.
            case DragDropOperation.Copy:
                dropInfo.Effects = DragDropEffects.Copy;
                break;
            case DragDropOperation.Link:
                dropInfo.Effects = DragDropEffects.Link;
                break;
            // Reparenting and reordering both move the dragged items.
            case DragDropOperation.Reparent:
            case DragDropOperation.Reorder:
                dropInfo.Effects = DragDropEffects.Move;
                break;
            default:
                dropInfo.Effects = DragDropEffects.None;
                break;
        }

        // OnItem is tested first, so a position that combines OnItem with Before or After gets the
        // highlight adorner. Both adorner names resolve to the subclasses declared below in this
        // namespace.
        if (dragDrop.DropPosition.HasFlag(DropPosition.OnItem))
            dropInfo.DropTargetAdorner = typeof(DropTargetHighlightAdorner);
        else if (dragDrop.DropPosition.HasFlag(DropPosition.BeforeItem) || dragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
            dropInfo.DropTargetAdorner = typeof(DropTargetInsertionAdorner);
        else
            dropInfo.DropTargetAdorner = null;

        dropInfo.EffectText = dragDrop.Message;
    }

    protected override bool IsDragging => _isDragging;
    protected override bool IsDropping => _isDropping;
}

/// <summary>
/// Highlight adorner that SetInfo picks for drops onto an item.
/// </summary>
public class DropTargetHighlightAdorner : GongSolutions.Wpf.DragDrop.DropTargetHighlightAdorner
{
    public DropTargetHighlightAdorner(UIElement adornedElement, DropInfo dropInfo) : base(adornedElement, dropInfo)
    {
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        try
        {
            // The result is discarded, and a cancellation is ignored so that layout still
            // completes.
            _ = DropInfo.ToDragDropInfo();
        }
        catch (OperationCanceledException)
        {
        }
        return base.ArrangeOverride(finalSize);
    }
}

public class DropTargetInsertionAdorner : GongSolutions.Wpf.DragDrop.DropTargetInsertionAdorner
{
    public DropTargetInsertionAdorner(UIElement adornedElement, DropInfo dropInfo) : base(adornedElement, dropInfo)
    {
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        try
        {
            var dragDrop = DropInfo.ToDragDropInfo();
            // Each tree level adds 19 units of left indent. For example, a node at Level 1 gets a
            // margin of (1+1)*19 = 38.
            if (dragDrop.DroppedOnto is ITreeNode node)
                Margin = new Thickness((node.Level + 1) * 19, 0, 0, 0);
        }
        catch (OperationCanceledException)
        {
        }
        return base.ArrangeOverride(finalSize);
    }
}

public static class DropListenerExtensions
{
    /// <summary>
    /// Each flag is translated on its own, so combinations survive. For example,
    /// BeforeTargetItem|TargetItemCenter becomes BeforeItem|OnItem.
    /// </summary>
    public static DropPosition ToDropPosition(this RelativeInsertPosition position)
    {
        var output = DropPosition.None;
        if (position.HasFlag(RelativeInsertPosition.BeforeTargetItem))
            output |= DropPosition.BeforeItem;
        if (position.HasFlag(RelativeInsertPosition.AfterTargetItem))
            output |= DropPosition.AfterItem;
        if (position.HasFlag(RelativeInsertPosition.TargetItemCenter))
            output |= DropPosition.OnItem;
        return output;
    }

    public static RelativeInsertPosition ToRelativeInsertPosition(this DropPosition position)
    {
        var output = RelativeInsertPosition.None;
        if (position.HasFlag(DropPosition.BeforeItem))
            output |= RelativeInsertPosition.BeforeTargetItem;
        if (position.HasFlag(DropPosition.AfterItem))
            output |= RelativeInsertPosition.AfterTargetItem;
        if (position.HasFlag(DropPosition.OnItem))
            output |= RelativeInsertPosition.TargetItemCenter;
        return output;
    }

    public static DragDropInfo ToDragDropInfo(this IDropInfo dropInfo)
    {
        // A non-string sequence is the payload itself. Any other value, including a string or
        // null, is wrapped in a one-element array, so null data gives {null}.
        var dropData = (dropInfo.Data is string ? null : dropInfo.Data as IEnumerable) ?? new object[] { dropInfo.Data };
        // The first element alone decides the drag type in the branches below.
        object? dragData = dropData.Cast<object>().FirstOrDefault();
        var output = new DragDropInfo
        {
            DraggedFromIndex = dropInfo.DragInfo?.SourceIndex ?? -1,
            DraggedFromLastIndex = dropInfo.DragInfo?.SourceIndex ?? -1,
            DraggedFromCollection = dropInfo.DragInfo?.SourceCollection ?? ReadOnlyArray.Empty,
            DroppedOnto = dropInfo.TargetItem,
            DroppedIntoCollection = dropInfo.TargetCollection ?? ReadOnlyArray.Empty,
            DroppedAtIndex = dropInfo.InsertIndex,
            DropPosition = dropInfo.InsertPosition.ToDropPosition(),
            Point = dropInfo.DropPosition.ToOblaRoPoint(),
            IsCopyModifierActive = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)
        };

        // Data placed under "OblaRoData" replaces the outer DataObject as the whole payload.
        if (dragData is DataObject dataObject && dataObject.GetData("OblaRoData", false) is object oblaroData)
        {
            dragData = oblaroData;
            dropData = new object[] { dragData };
        }

        // The branches are tested in order, and only the first match sets Dragging and DragType.
        if (dragData is IColorViewModel)
        {
            output.Dragging = dropData.ToReadOnlyWhereOfType<IColorViewModel>();
            output.DragType = DragType.Color;
        }
        else if (dragData is ITreeRecordViewModel)
        {
            output.Dragging = dropData.ToReadOnlyWhereOfType<ITreeRecordViewModel>();
            output.DragType = DragType.RecordTreeNodes;
            SetTreeItemDraggedFromCollection(output);
        }
        else if (dragData is IFilesystemItemViewModel)
        {
            // Items whose Item lacks IHasPath or has a null path are left out of the path list.
            var strings = dropData.Cast<IFilesystemItemViewModel>()
                .Select(s => (s.Item as IHasPath)?.Path)
                .WhereNotNull()
                .ToArray();
            output.Dragging = new ReadOnlyArray<string>(strings, true);
            output.DragType = DragType.FilesystemPaths;
            SetTreeItemDraggedFromCollection(output);
        }
        else if (dragData is IFilesystemItem)
        {
            var strings = dropData.Cast<IFilesystemItem>()
                .Select(s => s.Path)
                .WhereNotNull()
                .ToArray();
            output.Dragging = new ReadOnlyArray<string>(strings, true);
            output.DragType = DragType.FilesystemPaths;
        }
        else if (dragData is IDataObject data)
        {
            // If the data holds no string[] file list, neither Dragging nor DragType is assigned.
            // A COMException falls back to the raw payload typed Unknown.
            try
            {
                if (data.GetData(DataFormats.FileDrop) is string[] paths)
                {
                    output.Dragging = new ReadOnlyArray<string>(paths, true);
                    output.DragType = DragType.FilesystemPaths;
                }
            }
            catch (System.Runtime.InteropServices.COMException) // Clipboard probably unavailable
            {
                output.Dragging = dropData.ToReadOnly<object>();
                output.DragType = DragType.Unknown;
            }
        }
        else
            output.Dragging = dropData.ToReadOnly<object>();

        if (output.DroppedOnto == null)
        {
            // The neighbour of the insertion gap can stand in for a missing target. For example,
            // InsertIndex 2 with BeforeItem takes Items[2], and with AfterItem takes Items[1]. An
            // index equal to Count cannot use BeforeItem, and index 0 cannot use AfterItem.
            if (dropInfo.VisualTarget is TreeListBox list &&
                dropInfo.InsertIndex >= 0 &&
                dropInfo.InsertIndex <= list.Items.Count)
            {   // We can sometimes find a better target...
                if (output.DropPosition.HasFlag(DropPosition.BeforeItem) &&
                   dropInfo.InsertIndex <= list.Items.Count - 1)
                {
                    output.DroppedOnto = list.Items[dropInfo.InsertIndex];
                    output.DropPosition = DropPosition.BeforeItem;
                }
                else if (output.DropPosition.HasFlag(DropPosition.AfterItem) &&
                        dropInfo.InsertIndex - 1 >= 0)
                {
                    output.DroppedOnto = list.Items[dropInfo.InsertIndex - 1];
                    output.DropPosition = DropPosition.AfterItem;
                }
            }
            // As a last resort the target element's DataContext is used, but only if it is an
            // IViewModel.
            if (output.DroppedOnto == null)
            {
                var viewModel = (dropInfo.VisualTarget as FrameworkElement)?.DataContext as IViewModel;
                output.DroppedOnto = viewModel;
            }
        }

        if (output.DroppedIntoCollection != null)
        {
            object[] children = output.DroppedIntoCollection.Cast<object>().ToArray();
            // DroppedAtIndex is replaced by the position of DroppedOnto in the target collection,
            // so the library's InsertIndex is no longer kept.
            output.DroppedAtIndex = children.IndexOf(output.DroppedOnto);
        }

        // For tree targets, the collection and index are replaced again by the node's place among
        // its parent's children.
        if (output.DroppedOnto is ITreeRecordViewModel || output.DroppedOnto is IFilesystemItemViewModel)
            SetTreeItemDroppedIntoCollection(output);
        return output;
    }

    /// <summary>
    /// Rewrites the source so that it refers to one parent's Children. This happens only when every
    /// dragged item is a tree node and all share one non-null parent.
    /// </summary>
    private static void SetTreeItemDraggedFromCollection(DragDropInfo dragDrop)
    {
        IReadOnlyArray<object> items = dragDrop.Dragging?.ToReadOnly<object>() ?? ReadOnlyArray<object>.Empty;
        IReadOnlyArray<ITreeNode> parents = items
            .ToReadOnlyWhereOfType<ITreeNode>()
            .SelectToReadOnly(i => i.Parent);
        
        // A count mismatch means some dragged item is not an ITreeNode.
        if (items.Count == 0 || items.Count != parents.Count)
            return;
        
        // Items under different parents stop here. For example, two siblings plus a child of one
        // sibling give two distinct parents.
        IReadOnlyArray<ITreeNode> same = parents.WhereNotNull().Distinct().ToReadOnly();
        if (same.Count != 1)
            return;

        ITreeNode parent = same[0];
        // DraggedFromIndex counts rows in the root's expanded descendants, so the node is found
        // there first.
        IReadOnlyArray<ITreeNode> allDescendants = parent.Root?.Children.ExpandedDescendants ?? ReadOnlyArray<ITreeNode>.Empty;
        int index = dragDrop.DraggedFromIndex;
        if (allDescendants.Count <= index)
            return;

        ITreeNode first = allDescendants[index];
        ITreeNode last = first;

        // If the source collection's row at that index is not the node, the view and the tree
        // disagree. Cancelling makes DragOver or Drop set the effects to None.
        if (dragDrop.DraggedFromCollection.Cast<object>().ElementAt(index) != first)
            throw new OperationCanceledException();

        if (items.Count > 1)
        {
            // Indexes not found (negative) are dropped. For example, rows 7, 3 and 5 give first =
            // row 3 and last = row 7.
            int[] indexes = items.Cast<object>()
                .Select(d => allDescendants.IndexOf(d))
                .OrderBy(i => i)
                .Where(i => i >= 0)
                .ToArray();

            if (indexes.Length > 0)
            {
                first = allDescendants[indexes.First()];
                last = allDescendants[indexes.Last()];
            }
        }

        // From here on, both indexes are positions within parent.Children rather than visible
        // rows.
        dragDrop.DraggedFromCollection = parent.Children;
        dragDrop.DraggedFromIndex = parent.Children.ReadOnly.IndexOf(first);
        dragDrop.DraggedFromLastIndex = parent.Children.ReadOnly.IndexOf(last);
    }

    private static void SetTreeItemDroppedIntoCollection(DragDropInfo dragDrop)
    {
        var node = dragDrop.DroppedOnto as ITreeNode;
        var parent = node?.Parent;
        // A node without a parent, such as a root, leaves the collection and index untouched.
        if (parent == null || node is null)
            return;

        int index = parent.Children.ReadOnly.IndexOf(node);
        dragDrop.DroppedAtIndex = index;
        dragDrop.DroppedIntoCollection = parent.Children;
    }
}
