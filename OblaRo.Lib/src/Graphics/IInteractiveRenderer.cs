namespace OblaRo.Graphics
{
    /// <summary>
    /// A renderer that renders on its own: while its render loop runs it raises Rendering at its
    /// frame rate, and the owner renders the canvas in the handler.
    /// </summary>
    public interface IInteractiveRenderer : IRenderer
    {
        /// <summary>
        /// Raised once a frame while the render loop runs.
        /// </summary>
        event EventHandler? Rendering;

        bool IsRenderLoopRunning { get; }

        /// <summary>
        /// Frames per second.
        /// </summary>
        float FrameRate { get; set; }

        void StartRenderLoop();

        void StopRenderLoop();
    }
}
