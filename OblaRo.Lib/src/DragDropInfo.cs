/*
 * Holds the state of one drag-and-drop: the dragged items with their source collection and
 * indexes, the drop target with its collection and index, and the operation, position, message and
 * point. Indexes start at -1 and collections start as an empty array rather than null.
 */
using System.Collections;
using OblaRo.Collections;

namespace OblaRo;

public class DragDropInfo : ConstructibleObject<DragDropInfo>, IDragDropInfo
{
  // ReSharper disable once RedundantDefaultMemberInitializer
  public IReadOnlyArray Dragging { get; set; } = ReadOnlyArray.Empty;
  public int DraggedFromIndex { get; set; } = -1;
  public int DraggedFromLastIndex { get; set; } = -1;
  public IEnumerable DraggedFromCollection { get; set; } = ReadOnlyArray.Empty;

  public int DroppedAtIndex { get; set; } = -1;
  public IEnumerable DroppedIntoCollection { get; set; } = ReadOnlyArray.Empty;

  public DragDropInfo() { }

  /// <summary>
  /// Plain assignment, so the destination shares the same collections and objects rather than
  /// copies of them.
  /// </summary>
  public override void CopyTo(DragDropInfo destination, bool deepCopy = false)
  {
    destination.DragType = DragType;
    destination.Dragging = Dragging;
    destination.DraggedFromIndex = DraggedFromIndex;
    destination.DraggedFromLastIndex = DraggedFromLastIndex;
    destination.DraggedFromCollection = DraggedFromCollection;
    destination.DroppedOnto = DroppedOnto;
    destination.DroppedAtIndex = DroppedAtIndex;
    destination.DroppedIntoCollection = DroppedIntoCollection;
    destination.Operation = Operation;
    destination.DropPosition = DropPosition;
    destination.Message = Message;
    destination.Point = Point;
  }

  public DragType DragType { get; set; }
  public object? DroppedOnto { get; set; } = null;
  /// <summary>
  /// Valid only when an operation other than None is set and both Dragging and DroppedOnto are
  /// non-null.
  /// </summary>
  public bool IsValidDrop => Operation != DragDropOperation.None && Dragging != null && DroppedOnto != null;

  public bool IsCopyModifierActive { get; set; } = false;

  public DragDropOperation Operation { get; set; } = DragDropOperation.None;
  public DropPosition DropPosition { get; set; }
  public string? Message { get; set; }

  public Spatial.Point Point { get; set; }
}
