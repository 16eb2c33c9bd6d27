/*
 * Connects the GongSolutions WPF drag-and-drop callbacks to the application's own drag/drop
 * events. As a drag source, StartDrag builds the payload from the selected source items. As a drop
 * target, DragOver and Drop convert the library's IDropInfo into a DragDropInfo through
 * ToDragDropInfo and raise the base-class events. When a handler marks the event handled, SetInfo
 * writes the chosen effect, adorner type and message back to the library. For trees shown as a
 * flattened list, ToDragDropInfo rewrites indices and collections so they are relative to each
 * node's parent Children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Windows.Controls;
using IDataObject = System.Windows.IDataObject;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.Transient, typeof(IDragDropListener))]
    public class GongDragDropListener : DragDropListener, IDropTarget, IDragSource
    {
        /// <summary>
        /// True only while Drop raises its events; the finally block resets it even when a handler
        /// throws.
        /// </summary>
        private bool _isDropping = false;
        /// <summary>
        /// Set by DragOver around RaiseDragOver, so handlers can query IsDragging during that call
        /// only.
        /// </summary>
        private bool _isDragging = false;

        //---------------------------------------------------------------------

        public GongDragDropListener(Lazy<IOblaRoContext> oblaRoContext) 
            : base(oblaRoContext)
        {
        }

        //---------------------------------------------------------------------

        protected override bool IsDragging => _isDragging;

        /// <summary>
        /// Both overrides report the flags, so the base class and handlers can tell a hover pass
        /// from an actual drop.
        /// </summary>
        protected override bool IsDropping => _isDropping;

        //---------------------------------------------------------------------

        void IDragSource.StartDrag(IDragInfo dragInfo)
        {
            // Source items are copied into a typed list, and items that implement ISelectable but
            // are not selected are removed. Items that do not implement ISelectable are kept
            // because of the "?? true".
            var data = TypeUtilities
                .CreateDynamicallyTypedList(dragInfo.SourceItems)
                .Cast<object>()
                .Where(o => (o as ISelectable)?.IsSelected ?? true)
                .ToList();

            // With two or more items left, the whole list becomes the payload.
            if (data.Count > 1)
            {
                dragInfo.Data = data;
            }
            else
            {
                // If we're "dragging" a child's collection and not the child directly, we should drag the collection 
                var firstObject = data.FirstOrDefault();
                
                // A single item that is itself a non-string sequence is sent inside the list.
                // Strings are excluded because string is IEnumerable. With no items left,
                // firstObject is null, so Data ends up null.
                if (firstObject is IEnumerable && !(firstObject is string))
                {
                    dragInfo.Data = data;
                }
                else
                {
                    // For example, a single selected record is sent as the record itself, not as a
                    // one-element list.
                    dragInfo.Data = firstObject;
                }
            }

            // When nothing is left to drag, the drag offers no effects. Otherwise both copy and
            // move are offered, and the drop side narrows that down.
            dragInfo.Effects = (dragInfo.Data != null) ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
        }

        //---------------------------------------------------------------------

        bool IDragSource.CanStartDrag(IDragInfo dragInfo) => true;

        //---------------------------------------------------------------------

        void IDragSource.Dropped(IDropInfo dropInfo)
        {
        }

        //---------------------------------------------------------------------

        void IDragSource.DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
            // Uses reflection to clear the library's non-public static DragDropPreview property
            // when the operation ends. Any exception is swallowed, including the
            // NullReferenceException raised if GetProperty finds no such property.
            try
            {
                var type = typeof(GongSolutions.Wpf.DragDrop.DragDrop);
                var property = type.GetProperty("DragDropPreview", BindingFlags.Static | BindingFlags.NonPublic);
                property.SetValue(null, null);
            }
            catch
            {
            }
        }

        //---------------------------------------------------------------------

        void IDragSource.DragCancelled()
        {
        }

        //---------------------------------------------------------------------

        void IDropTarget.DragEnter(IDropInfo dropInfo)
        {
        }

        //---------------------------------------------------------------------

        void IDropTarget.DragLeave(IDropInfo dropInfo)
        {
        }

        //---------------------------------------------------------------------

        bool IDragSource.TryCatchOccurredException(Exception exception) => false;

        //---------------------------------------------------------------------

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            try
            {
                // Set before conversion, so IsDragging is already true if ToDragDropInfo or a
                // handler consults it.
                _isDragging = true;

                var dragDrop = dropInfo.ToDragDropInfo();
                var e = new DragDropEventArgs(dragDrop);

                // Handlers inspect and change dragDrop through e, for example its Operation,
                // DropPosition and Message.
                RaiseDragOver(e);

                // Only a handled event updates dropInfo; otherwise this method leaves its effects
                // untouched.
                if (e.IsHandled)
                {
                    SetInfo(dropInfo, dragDrop);
                }
            }
            catch (OperationCanceledException)
            {
                // ToDragDropInfo throws OperationCanceledException when the flattened-tree index
                // check fails, and this turns that case into a refused drop.
                dropInfo.Effects = DragDropEffects.None;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and not rethrown, so an exception in a handler does
                // not escape into the library's event handling.
                Log.Handle(ex);
            }
            finally
            {
                _isDragging = false;
            }
        }

        //---------------------------------------------------------------------

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            try
            {
                _isDropping = true;

                var dragDrop = dropInfo.ToDragDropInfo();
                var e = new DragDropEventArgs(dragDrop);

                // Dropping and Dropped receive the same event args, so changes made in the first
                // are visible to the second.
                RaiseDropping(e);
                RaiseDropped(e);

                // Unlike DragOver, the final effects are written only when the handlers also left
                // the drop marked as valid.
                if (e.IsHandled && dragDrop.IsValidDrop)
                {
                    SetInfo(dropInfo, dragDrop);
                }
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
        //---------------------------------------------------------------------

        private void SetInfo(IDropInfo dropInfo, IDragDropInfo dragDrop)
        {
            // Remove is reported to the library as Move. Any operation not listed here maps to
            // None.
            switch (dragDrop.Operation)
            {
                case DragDropOperation.Copy:
                    dropInfo.Effects = DragDropEffects.Copy;
                    break;

                case DragDropOperation.Link:
                    dropInfo.Effects = DragDropEffects.Link;
                    break;

                case DragDropOperation.Move:
                case DragDropOperation.Remove:
                    dropInfo.Effects = DragDropEffects.Move;
                    break;

                default:
                    dropInfo.Effects = DragDropEffects.None;
                    break;
            }

            // Over is tested first, so a position that has Over together with Before or After gets
            // the highlight adorner.
            if (dragDrop.DropPosition.HasFlag(DropPosition.Over))
            {
                dropInfo.DropTargetAdorner = typeof(DropTargetHighlightAdorner);
            }
            else if (dragDrop.DropPosition.HasFlag(DropPosition.After) || dragDrop.DropPosition.HasFlag(DropPosition.Before))
            {
                // These adorner types are the local subclasses declared below, not the library's
                // own classes.
                dropInfo.DropTargetAdorner = typeof(DropTargetInsertionAdorner);
            }
            else
            {
                // With no position flags set, no adorner is drawn.
                dropInfo.DropTargetAdorner = null;
            }

            dropInfo.EffectText = dragDrop.Message;
        }
    }

    /// <summary>
    /// Adorner that SetInfo selects for drops that land over a target item.
    /// </summary>
    public class DropTargetHighlightAdorner : GongSolutions.Wpf.DragDrop.DropTargetHighlightAdorner
    {
        public DropTargetHighlightAdorner(UIElement adornedElement, DropInfo dropInfo) 
            : base(adornedElement, dropInfo)
        {
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // ToDragDropInfo can throw OperationCanceledException here; it is swallowed so that
            // arranging still reaches the base implementation.
            try
            {
                var dragDrop = base.DropInfo.ToDragDropInfo();
                var droppedOnto = dragDrop.DroppedOnto as ITreeNode;
            }
            catch (OperationCanceledException)
            {
            }

            return base.ArrangeOverride(finalSize);
        }
    }

    /// <summary>
    /// Adorner that SetInfo selects for drops placed before or after an item, indented to match the
    /// target's tree depth.
    /// </summary>
    public class DropTargetInsertionAdorner : GongSolutions.Wpf.DragDrop.DropTargetInsertionAdorner
    {
        public DropTargetInsertionAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement, dropInfo)
        {
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            try
            {
                var dragDrop = base.DropInfo.ToDragDropInfo();
                var droppedOnto = dragDrop.DroppedOnto as ITreeNode;

                if (droppedOnto != null)
                {
                    // Indents by 19 per level, counting the node's own level plus one. For
                    // example, Level 0 gives a left margin of 19 and Level 2 gives 57.
                    Margin = new Thickness((droppedOnto.Level + 1) * 19, 0, 0, 0);
                }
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
        /// Maps each flag on its own, so combined positions keep every flag. No matching flags
        /// gives DropPosition.None.
        /// </summary>
        public static DropPosition ToDropPosition(this RelativeInsertPosition position)
        {
            var dropPosition = DropPosition.None;

            if (position.HasFlag(RelativeInsertPosition.BeforeTargetItem))
            {
                dropPosition |= DropPosition.Before;
            }

            if (position.HasFlag(RelativeInsertPosition.AfterTargetItem))
            {
                dropPosition |= DropPosition.After;
            }

            if (position.HasFlag(RelativeInsertPosition.TargetItemCenter))
            {
                dropPosition |= DropPosition.Over;
            }

            return dropPosition;
        }

        /// <summary>
        /// Inverse of ToDropPosition, using the same three flag pairs.
        /// </summary>
        public static RelativeInsertPosition ToRelativeInsertPosition(this DropPosition position)
        {
            var insertPosition = RelativeInsertPosition.None;

            if (position.HasFlag(DropPosition.Before))
            {
                insertPosition |= RelativeInsertPosition.BeforeTargetItem;
            }

            if (position.HasFlag(DropPosition.After))
            {
                insertPosition |= RelativeInsertPosition.AfterTargetItem;
            }

            if (position.HasFlag(DropPosition.Over))
            {
                insertPosition |= RelativeInsertPosition.TargetItemCenter;
            }

            return insertPosition;
        }

        //---------------------------------------------------------------------

        public static DragDropInfo ToDragDropInfo(this IDropInfo dropInfo)
        {
            // Normalises the payload to a sequence. A string or any non-enumerable value is
            // wrapped in a one-element array, and null data becomes an array holding null.
            var dragging = (dropInfo.Data is string ? null : dropInfo.Data as IEnumerable) ?? new object[] { dropInfo.Data };
            var firstDragged = dragging.Cast<object>().FirstOrDefault();

            // Without DragInfo, both source indices are -1 and the source collection is empty.
            // DraggedFromLastIndex starts equal to the first index and is widened only for tree
            // items. The Ctrl state is read at the moment of conversion.
            var result = new DragDropInfo
            {
                DraggedFromIndex = dropInfo.DragInfo?.SourceIndex ?? -1,
                DraggedFromLastIndex = dropInfo.DragInfo?.SourceIndex ?? -1,
                DraggedFromCollection = dropInfo.DragInfo?.SourceCollection ?? ReadOnlyArray.Empty,
                DroppedOnto = dropInfo.TargetItem,
                DroppedAtIndex = dropInfo.InsertIndex,
                DroppedIntoCollection = dropInfo.TargetCollection ?? ReadOnlyArray.Empty,
                DropPosition = dropInfo.InsertPosition.ToDropPosition(),
                IsCopyModifierActive = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
            };

            // The first dragged item alone chooses the branch and the DragType.
            switch (firstDragged)
            {
                case IColorViewModel _:
                    result.Dragging = dragging.Cast<IColorViewModel>().ToReadOnlyWhereOfType<IColorViewModel>();
                    result.DragType = DragType.ColorViewModelType;
                    break;
                
                case ITreeRecordViewModel _:
                    result.Dragging = dragging.Cast<ITreeRecordViewModel>().ToReadOnlyWhereOfType<ITreeRecordViewModel>();
                    result.DragType = DragType.TreeRecordViewModelType;
                    SetTreeItemDraggedFromCollection(result);
                    break;
                
                // View models without an Item are skipped, and the remaining paths are sent as
                // file names. Their tree source indices are then rewritten.
                case IFilesystemItemViewModel _:
                    {
                        var filenames = dragging
                            .Cast<IFilesystemItemViewModel>()
                            .Where(s => s.Item != null)
                            .SelectToArray(s => s.Item.Path);
                    
                        result.Dragging = new ReadOnlyArray<string>(filenames, true);
                        result.DragType = DragType.FileNameType;
                        SetTreeItemDraggedFromCollection(result);
                        break;
                    }
                
                case IFilesystemItem _:
                    {
                        var filenames = dragging.Cast<IFilesystemItem>().SelectToArray(s => s.Path);

                        result.Dragging = new ReadOnlyArray<string>(filenames, true);
                        result.DragType = DragType.FileNameType;
                        break;
                    }
                
                // Data from another program usually arrives as an IDataObject. When it holds no
                // FileDrop string array, Dragging and DragType keep the values set by the
                // initializer.
                case IDataObject data:
                    try
                    {
                        if (data.GetData(DataFormats.FileDrop) is string[] filenames)
                        {
                            result.Dragging = new ReadOnlyArray<string>(filenames, true);
                            result.DragType = DragType.FileNameType;
                        }
                    }
                    catch (COMException)
                    {
                        // If reading FileDrop fails with a COMException, the raw objects are
                        // passed on as a data-format drag.
                        result.Dragging = dragging.ToReadOnly();
                        result.DragType = DragType.DataFormatType;
                    }

                    break;
                
                default:
                    // Unrecognised payloads are passed through, and DragType is not set.
                    result.Dragging = dragging.ToReadOnly();
                    break;
            }

            // When the library reports no target item, a target is derived from the TreeListBox
            // and the insert index.
            if (result.DroppedOnto == null)
            {
                var droppedOnto = (dropInfo.VisualTarget as TreeListBox);

                if (droppedOnto != null && 
                    dropInfo.InsertIndex >= 0 && dropInfo.InsertIndex <= droppedOnto.Items.Count)
                {
                    // With After, the item at InsertIndex becomes the target. For example,
                    // InsertIndex 3 selects Items[3] and narrows the position to After alone.
                    if (result.DropPosition.HasFlag(DropPosition.After) && dropInfo.InsertIndex <= droppedOnto.Items.Count - 1)
                    {
                        result.DroppedOnto = droppedOnto.Items[dropInfo.InsertIndex];
                        result.DropPosition = DropPosition.After;
                    }
                    else if (result.DropPosition.HasFlag(DropPosition.Before) && dropInfo.InsertIndex - 1 >= 0)
                    {
                        // With Before, the item just above the insert point is used. For example,
                        // InsertIndex 3 selects Items[2] and narrows the position to Before.
                        result.DroppedOnto = droppedOnto.Items[dropInfo.InsertIndex - 1];
                        result.DropPosition = DropPosition.Before;
                    }
                }

                if (result.DroppedOnto == null)
                {
                    // As a last resort, the target is the visual target's DataContext if it is an
                    // IViewModel; otherwise DroppedOnto stays null.
                    var effectiveDropTarget = (dropInfo.VisualTarget as FrameworkElement)?.DataContext as IViewModel;
                    result.DroppedOnto = effectiveDropTarget;
                }
            }

            if (result.DroppedIntoCollection != null)
            {
                var parentCollection = result.DroppedIntoCollection.ToArray<object>();
                
                // The drop index is recomputed as the target's position inside the drop
                // collection, replacing the library's InsertIndex.
                result.DroppedAtIndex = parentCollection.IndexOf(result.DroppedOnto);
            }

            // For tree targets, the collection and index are rewritten once more, relative to the
            // target's parent.
            switch (result.DroppedOnto)
            {
                case ITreeRecordViewModel _:
                case IFilesystemItemViewModel _:
                    SetTreeItemDroppedIntoCollection(result);
                    break;
            }

            return result;
        }

        //---------------------------------------------------------------------

        private static void SetTreeItemDraggedFromCollection(DragDropInfo dragDrop)
        {
            // A null Dragging is treated as an empty selection.
            var dragged = dragDrop.Dragging?.ToReadOnly<object>() ?? ReadOnlyArray<object>.Empty;
            
            var parents = dragged
                .ToReadOnlyWhereOfType<ITreeNode>()
                .SelectToReadOnly(i => i.Parent);

            // Stops unless every dragged item is an ITreeNode and there is at least one, so a
            // mixed selection keeps the library's values.
            if (dragged.Count == 0 || dragged.Count != parents.Count)
            {
                // Dropping invalid TreeItemViewModel, or the collection is empty
                return;
            }

            // Note: Invalid drops are already handled by GongSolutions.WPF.DragDrop, so we're only going to get "moves within"
            // for each drag.
            var distinctParents = parents.WhereNotNull().Distinct().ToReadOnly();

            // Parents that are null are removed before Distinct. Items from several parents, or
            // only top-level items, leave the values unchanged.
            if (distinctParents.Count != 1)
            {
                // Dragging items from separate records OR from the top-level source 
                return;
            }

            var parent = distinctParents[0];
            // The library's DraggedFromIndex points into this flattened list of expanded
            // descendants below the root, not into the parent's Children.
            var allDescendants = ((ITreeNode)parent.Root)?.Children.ExpandedDescendants ?? ReadOnlyArray<ITreeNode>.Empty;

            // An index past the end of the flattened list leaves the values unchanged.
            if (dragDrop.DraggedFromIndex >= allDescendants.Count)
            {
                return;
            }

            // Verify that the item we're dragging is the same as what GongSolutions thought it was dragging
            var firstDraggedFlattenedItem = allDescendants[dragDrop.DraggedFromIndex];
            var lastDraggedFlattenedItem = firstDraggedFlattenedItem;

            var draggedItemFromFlatteningSource = dragDrop.DraggedFromCollection.Cast<object>().ElementAt(dragDrop.DraggedFromIndex);

            // If the library's source collection holds a different object at that index, the
            // flattened view and the library disagree. The resulting OperationCanceledException
            // makes DragOver and Drop refuse the drop.
            if (draggedItemFromFlatteningSource != firstDraggedFlattenedItem)
            {
                throw new OperationCanceledException();
            }

            // Workaround #1: If we're dragging multiple items, we should use the indices of the original multi-selection rather than the range covered. 
            if (dragged.Count > 1)
            {
                // The flattened positions of the selected items are sorted, and items not found
                // are dropped. For example, positions 7, 2 and 5 give first = allDescendants[2]
                // and last = allDescendants[7].
                var indices = dragged
                    .Cast<object>()
                    .Select(d => allDescendants.IndexOf(d))
                    .OrderBy(i => i)
                    .Where(i => i >= 0)
                    .ToArray();

                if (indices.Length > 0)
                {
                    firstDraggedFlattenedItem = allDescendants[indices.First()];
                    lastDraggedFlattenedItem = allDescendants[indices.Last()];
                }
            }

            // GongSolutions references this relative to the TreeListBoxItem's parent altered to represent indices in its hierarchy 
            dragDrop.DraggedFromCollection = parent.Children;

            // In the altered hierarchy, this node will have the same index in its collection
            dragDrop.DraggedFromIndex = parent.Children.IndexOf(firstDraggedFlattenedItem);
            // Both indices are now positions within the common parent's Children, matching the
            // replaced DraggedFromCollection.
            dragDrop.DraggedFromLastIndex = parent.Children.IndexOf(lastDraggedFlattenedItem);
        }

        //---------------------------------------------------------------------

        private static void SetTreeItemDroppedIntoCollection(DragDropInfo dragDrop)
        {
            // Targets that are not tree nodes, or that have no parent, keep the collection and
            // index already computed.
            var droppedOnto = dragDrop.DroppedOnto as ITreeNode;
            var parent = droppedOnto?.Parent;

            if (parent == null)
            {
                return;
            }

            var indexInCollection = parent.Children.IndexOf(droppedOnto);

            // The items are represented in a "flattened" state outside of individual collections,
            // so we're going to need a weird workaround to make sure their index is correct
            dragDrop.DroppedAtIndex = indexInCollection;
            // The drop index and collection now refer to the target's position among its siblings.
            dragDrop.DroppedIntoCollection = parent.Children;
        }
    }                         
}
