/*
 * Writes an optimized PDF, given either two paths or a parameters object.
 */
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IPdfOptimizer
{
    Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status);
    Task Optimize(PdfOptimizerParameters options, IExecutionStatus status);
}
