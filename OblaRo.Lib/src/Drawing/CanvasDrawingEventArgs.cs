/*
 * Event argument types that carry the CanvasDrawing an event concerns. Two subclasses add the
 * parent drawing it was added to or removed from.
 */
using System;

namespace OblaRo.Drawing
{
    #region Internal Types
    public class CanvasDrawingAddedEventArgs : CanvasDrawingEventArgs
    {
        public CanvasDrawingAddedEventArgs(CanvasDrawing drawing, CanvasDrawing addedTo) : base(drawing)
        {
            AddedToParent = addedTo;
        }

        /// <summary>
        /// Parent drawing that received Drawing, stored as passed to the constructor with no null
        /// check.
        /// </summary>
        public CanvasDrawing AddedToParent { get; }
    }


    public class CanvasDrawingRemovedEventArgs : CanvasDrawingEventArgs
    {
        public CanvasDrawingRemovedEventArgs(CanvasDrawing drawing, CanvasDrawing removedFrom) : base(drawing)
        {
            RemovedFromParent = removedFrom;
        }

        /// <summary>
        /// Parent drawing that Drawing left, stored as passed to the constructor with no null
        /// check.
        /// </summary>
        public CanvasDrawing RemovedFromParent { get; }
    }


    public class CanvasDrawingEventArgs : EventArgs
    {
        public CanvasDrawingEventArgs(CanvasDrawing drawing)
        {
            this.Drawing = drawing;
        }

        public CanvasDrawing Drawing { get; }
    }
    #endregion
}
