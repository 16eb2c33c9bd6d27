using OblaRo.Services;

namespace OblaRo.Printing;

/// <summary>
/// Renders the canvases of print pages.
/// </summary>
public interface IPrintCanvasRenderer : ICanvasRenderer
{
}
