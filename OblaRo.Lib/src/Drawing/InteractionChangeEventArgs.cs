using System;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Provides information about a change to a <see cref="CanvasDrawing"/> as the result
    /// of an interactive operation
    /// </summary>
    public class InteractionChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Create a new instance of the <see cref="InteractionChangeEventArgs"/>
        /// </summary>
        /// <param name="change">The <see cref="Change"/> that requires delivery to the application</param>
        /// <param name="drawing">The <see cref="CanvasDrawing"/> that was changed</param>
        public InteractionChangeEventArgs(CanvasChange change, CanvasDrawing drawing)
        {
            this.Change = change;
            this.Drawing = drawing;
        }

        /// <summary>
        /// Gets the <see cref="CanvasDrawing"/> that was changed
        /// </summary>
        public CanvasDrawing Drawing { get; }

        /// <summary>
        /// Gets the <see cref="Change"/> that requires delivery to the application
        /// </summary>
        public CanvasChange Change { get; }
    }
}
