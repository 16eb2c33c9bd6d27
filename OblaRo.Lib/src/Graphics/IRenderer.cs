using OblaRo.Drawing;
using OblaRo.Threading;
using OblaRo.Services;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Renders drawings onto a single render target, on the thread owned by its dispatcher.
    /// </summary>
    public interface IRenderer : IHasDispatcher
    {
        /// <summary>
        /// Gets the target that the renderer draws to.
        /// </summary>
        public IRenderTarget Target { get; }

        public int RendererId { get; }

        public void Render(ICanvas canvas);

        public void Render(IDrawing drawing, ICanvasContext canvasContext);
    }
}
