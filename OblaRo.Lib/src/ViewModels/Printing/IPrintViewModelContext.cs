using OblaRo.Printing;

namespace OblaRo.ViewModels.Printing;

/* A print context is similar to a Canvas Renderer, but it acts as an
 *    intermediate between the printer and the print job being printed
 */
public interface IPrintViewModelContext : ICanvasViewModelContext, IPrintContext
{
    /// <summary>
    /// Builds a preview model bound to this print context.
    /// </summary>
    IPrintPreviewViewModel CreatePreviewModel();
}
