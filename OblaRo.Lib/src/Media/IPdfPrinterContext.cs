using OblaRo.ViewModels;

namespace OblaRo.Media
{
    /// <summary>
    /// The canvas context in which pages are laid out for printing to PDF.
    /// </summary>
    public interface IPdfPrinterContext : ICanvasViewModelContext
    {
    }
}
