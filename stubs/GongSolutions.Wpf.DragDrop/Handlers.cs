// Stand-in for GongSolutions.Wpf.DragDrop (not served by the package registry).
using System;
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>Where a drop lands relative to the target item.</summary>
    [Flags]
    public enum RelativeInsertPosition
    {
        None = 0,
        BeforeTargetItem = 1,
        AfterTargetItem = 2,
        TargetItemCenter = 4,
    }

    /// <summary>A drag started from a drag source.</summary>
    public interface IDragInfo
    {
        /// <summary>Gets or sets the data dragged; the drag source's handler sets it.</summary>
        object Data { get; set; }

        /// <summary>Gets or sets the effects the drag allows.</summary>
        DragDropEffects Effects { get; set; }

        /// <summary>Gets the items dragged: the selected items, or the item under the mouse.</summary>
        IEnumerable SourceItems { get; }

        /// <summary>Gets the collection the items are dragged from.</summary>
        IEnumerable SourceCollection { get; }

        /// <summary>Gets the index of the item under the mouse in the source collection.</summary>
        int SourceIndex { get; }
    }

    /// <summary>A drag over, or a drop on, a drop target.</summary>
    public interface IDropInfo
    {
        /// <summary>Gets the data dragged.</summary>
        object Data { get; }

        /// <summary>Gets the drag, when it started from a drag source of this application.</summary>
        IDragInfo DragInfo { get; }

        /// <summary>Gets the position of the mouse relative to the visual target.</summary>
        Point DropPosition { get; }

        /// <summary>Gets the element the drop target handler is set on.</summary>
        UIElement VisualTarget { get; }

        /// <summary>Gets the item under the mouse.</summary>
        object TargetItem { get; }

        /// <summary>Gets the collection of the items of the visual target.</summary>
        IEnumerable TargetCollection { get; }

        /// <summary>Gets the index in the target collection at which a drop inserts.</summary>
        int InsertIndex { get; }

        /// <summary>Gets where the mouse is relative to the target item.</summary>
        RelativeInsertPosition InsertPosition { get; }

        /// <summary>Gets or sets the effects of the drop; the drop target's handler sets them.</summary>
        DragDropEffects Effects { get; set; }

        /// <summary>Gets or sets the type of adorner that shows the drop (a <see cref="DropTargetAdorner"/>), or null for none.</summary>
        Type DropTargetAdorner { get; set; }

        /// <summary>Gets or sets the text that tells what the drop does.</summary>
        string EffectText { get; set; }
    }

    /// <summary>Handles the drags of a drag source.</summary>
    public interface IDragSource
    {
        bool CanStartDrag(IDragInfo dragInfo);

        /// <summary>Starts a drag: sets the drag's data and effects.</summary>
        void StartDrag(IDragInfo dragInfo);

        void Dropped(IDropInfo dropInfo);

        void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);

        void DragCancelled();

        /// <summary>Returns true when the exception, thrown during the drag, was handled.</summary>
        bool TryCatchOccurredException(Exception exception);
    }

    /// <summary>Handles drags over, and drops on, a drop target.</summary>
    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);

        /// <summary>Sets the effects (and adorner) a drop here would have.</summary>
        void DragOver(IDropInfo dropInfo);

        void DragLeave(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }
}
