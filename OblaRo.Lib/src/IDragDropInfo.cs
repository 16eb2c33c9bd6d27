using System.Collections;
using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// What is being dragged, where it came from and where it is dropped. Indexes are -1 when unknown.
/// </summary>
public interface IDragDropInfo
{
    IReadOnlyArray Dragging { get; set; }

    int DraggedFromIndex { get; set; }

    int DraggedFromLastIndex { get; set; }

    IEnumerable DraggedFromCollection { get; set; }

    int DroppedAtIndex { get; set; }

    IEnumerable DroppedIntoCollection { get; set; }

    DragType DragType { get; set; }

    object? DroppedOnto { get; set; }

    /// <summary>
    /// True when there is an operation, something dragged and a target.
    /// </summary>
    bool IsValidDrop { get; }

    bool IsCopyModifierActive { get; set; }

    DragDropOperation Operation { get; set; }

    DropPosition DropPosition { get; set; }

    string? Message { get; set; }

    Spatial.Point Point { get; set; }

    /// <summary>
    /// A copy, so that resolving a drop does not change the caller's info.
    /// </summary>
    DragDropInfo Clone(bool deepCopy = false);
}
