/*
 * Builds the page list for a print session, reporting progress through an IExecutionStatus, and
 * exposes the print service and dispatcher.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Threading;
using OblaRo.Services;

namespace OblaRo.Printing;

public interface IPrintContext : ICanvasContext, IHasDispatcher
{
    IReadOnlyArray<PrintJobPage> GetPageInfo(IPrintSession session, IExecutionStatus status);
    WorkOperation GetPageInfoOp { get; }
    IPrintService PrintService { get; }
}
