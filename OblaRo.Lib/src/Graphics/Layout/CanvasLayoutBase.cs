using System;
using OblaRo.Drawing;
using OblaRo.Services;

namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Provides a base class implementation for all layouts used in graphics that are based on a <see cref="ICanvasContext"/>.
    /// </summary>
    public class CanvasLayoutBase : Layout<CanvasLayoutBase>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CanvasLayoutBase"/> class; not supported without a canvas context.
        /// </summary>
        public CanvasLayoutBase()
            => throw new NotSupportedException();

        /// <summary>
        /// Initializes a new instance of the <see cref="CanvasLayoutBase"/> class.
        /// </summary>
        /// <param name="canvasContext">The canvas context.</param>
        protected CanvasLayoutBase(ICanvasContext canvasContext)
            => CanvasContext = canvasContext;

        /// <inheritdoc />
        public override ILayoutTransform GetTransform(ILayoutTransform parentTransform)
            => throw new NotSupportedException();

        /// <summary>
        /// Gets the context associated with the underlying canvas for which painting is being performed.
        /// </summary>
        /// <value>
        /// The canvas context.
        /// </value>
        protected ICanvasContext CanvasContext { get; }
    }
}
