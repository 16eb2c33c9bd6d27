/*
 * Declares five drag-drop operations, with None as the zero value.
 */
namespace OblaRo;

public enum DragDropOperation
{
    None,
    Copy,
    Link,
    Reparent,
    Reorder
}
