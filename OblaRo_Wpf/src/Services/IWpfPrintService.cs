using System.Threading.Tasks;
using System.Windows.Media;

using OblaRo.Printing;
using OblaRo.Threading;
using OblaRo.ViewModels.Printing;

namespace OblaRo.Services;

/// <summary>
/// A print service that draws print pages into WPF visuals, as the print preview shows them.
/// </summary>
public interface IWpfPrintService : IPrintService
{
    Task DrawPage(PrintJobPage page, IPrintPageViewModelBase pageModel, DrawingVisual visual, double pixelsPerDip, IExecutionStatus status);
}
