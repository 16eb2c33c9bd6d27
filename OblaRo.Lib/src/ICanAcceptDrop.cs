namespace OblaRo;

/// <summary>
/// Defines an object that can accept a drag and drop operation
/// </summary>
public interface ICanAcceptDrop
{
    /// <summary>
    /// Checks whether a drop is possible before AcceptDrop is called.
    /// </summary>
    bool TryGetDragDropInfo(DragDropInfo dragDrop);

    Task AcceptDrop(IDragDropInfo dragDrop);
}
