namespace OblaRo;

public interface ICanUndo
{
    /// <summary>
    /// Undo and Redo are asynchronous; check CanUndo or CanRedo before calling.
    /// </summary>
    Task Undo();

    Task Redo();

    /// <summary>
    /// Whether an undo operation is available
    /// </summary>
    bool CanUndo { get; }

    /// <summary>
    /// Whether a redo operation is available
    /// </summary>
    bool CanRedo { get; }

    /// <summary>
    /// The text description of this object in the chain of edits (eg,
    /// "Move Note" rather than "Undo Move Note" or "Redo Move Note")
    /// </summary>
    string? UndoCaption { get; }

    /// <summary>
    /// The caption describing the edit that Redo would apply.
    /// </summary>
    string? RedoCaption { get; }
}
