using OblaRo.Drawing;
using OblaRo.Threading;
using OblaRo.Services;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Draws a collection of instructions to an <see cref="IRenderTarget" />
    /// </summary>
    public abstract class Renderer : IRenderer
    {
        /// <summary>
        /// Shared by all renderers; the increment is not atomic, so two renderers built at the same
        /// moment on different threads can get the same id.
        /// </summary>
        private static int _currentRendererId = 0;

        /// <summary>
        /// Gets the next renderer identifier.
        /// </summary>
        /// <value>
        /// The next renderer identifier.
        /// </value>
        public static int NextRendererId => ++_currentRendererId;

        /// <summary>
        /// Initializes a new instance of the <see cref="Renderer" /> class.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        protected Renderer(IRenderTarget target, IDispatcher dispatcher)
        {
            // Takes the next id once, at construction, so a renderer's id never changes; the first
            // renderer gets 1.
            RendererId = NextRendererId;
            Dispatcher = dispatcher;
            Target = target;
        }

        /// <summary>
        /// Gets the renderer unique identifier.
        /// </summary>
        /// <value>
        /// The renderer unique identifier.
        /// </value>
        public int RendererId { get; }

        /// <summary>
        /// Gets the dispatcher.
        /// </summary>
        public IDispatcher Dispatcher { get; }

        /// <summary>
        /// Gets the target.
        /// </summary>
        public IRenderTarget Target { get; }

        /// <summary>
        /// Gets the target.
        /// </summary>
        IRenderTarget IRenderer.Target => Target;

        /// <summary>
        /// Renders the specified canvas.
        /// </summary>
        /// <param name="canvas">The canvas.</param>
        public abstract void Render(ICanvas canvas);

        /// <summary>Renders the drawing.</summary>
        /// <param name="drawing">The drawing model.</param>
        public abstract void Render(IDrawing drawing, ICanvasContext canvasContext);
    }
}
