/*
 * Defines the PublishContentType choices and an undo service. The service stores undo and redo
 * actions, can append to the last action, caps how many items it keeps and raises Changed.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Collections;

namespace OblaRo.Services
{
    public enum PublishContentType
    {
        None,
        MediaBarRecord,
        NativeFile,
        ViewerContent,
        ViewerContentAsLink,
        ViewerPaneContent,
        TranscriptSelectionAsVideo
    }

    public interface IUndoService : ICanUndo
    {
        event EventHandler Changed;

        void Clear();

        void AddAction(UndoRedoDelegates del);

        /// <summary>
        /// The action type filter is optional, and the bool reports whether the append took place.
        /// </summary>
        bool TryAppendToLastAction(Action addUndo, Action addRedo, UserActionType? onlyIfMatchingActionType = null);

        /// <summary>
        /// Same as above, but for asynchronous undo and redo steps.
        /// </summary>
        bool TryAppendToLastAction(Func<Task> addUndo, Func<Task> addRedo, UserActionType? onlyIfMatchingActionType = null);

        int MaxItems { get; set; }
    }
}
