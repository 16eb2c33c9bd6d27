/*
 * Carries a DragDropInfo to handlers, with a settable IsHandled flag.
 */
namespace OblaRo;

public class DragDropEventArgs : EventArgs
{
  public DragDropEventArgs(DragDropInfo dragDrop) => DragDrop = dragDrop;

  public DragDropInfo DragDrop { get; }

  public bool IsHandled { get; set; }
}
